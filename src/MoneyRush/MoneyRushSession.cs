/*
 * Runs a two-team contest on a level in which red and blue teams score the dollar value of
 * valuables they settle inside their own zone, until a timer or a score goal ends the match. The
 * authoritative peer computes the start data, deposits and clock, applies each result locally,
 * then broadcasts it as a networked event; that peer is the master client, or the lone player
 * outside a room. Other peers only apply what the master sends through OnNetworkEvent. ApplyStart
 * resets per-match state and builds zones, the truck replica, markers and solo bots; ApplyEnd and
 * ApplyStop tear them down again. Outside a room, a solo test fills the teams with
 * negative-numbered simulated bots. OnGUI draws the live scoreboard and the results panel from the
 * same shared counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace JalvoLia.MoneyRush;

/// <summary>
/// Only one live instance is tracked: Awake stores it in _instance, and OnDestroy clears it only if
/// it still points at this object.
/// </summary>
internal sealed class MoneyRushSession : MonoBehaviour
{
    /// <summary>
    /// These codes are never sent over the network; each lambda in Awake tags incoming data with
    /// one so OnNetworkEvent can branch on it.
    /// </summary>
    private const int StartEvent = 1, ScoreEvent = 2, ClockEvent = 3, EndEvent = 4, StopEvent = 5, TeamRequestEvent = 6, TeamUpdateEvent = 7;
    /// <summary>
    /// Reflection handles to non-public game members. Every use in this class null-checks them, so
    /// a member that cannot be found makes that feature fall back to a default instead of throwing.
    /// </summary>
    private static readonly FieldInfo ExtractionCurrentField = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
    private static readonly FieldInfo ExtractionListField = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
    private static readonly FieldInfo ExtractionActiveField = AccessTools.Field(typeof(RoundDirector), "extractionPointActive");
    private static readonly MethodInfo ExtractionStateSetMethod = AccessTools.Method(typeof(ExtractionPoint), "StateSet");
    private static readonly FieldInfo ValuableValueField = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    internal static readonly FieldInfo LastGrabberField = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
    /// <summary>
    /// ReceiverGroup.All delivers events to the sender too, which is why OnNetworkEvent drops
    /// events the local player raised after already applying them.
    /// </summary>
    private static readonly RaiseEventOptions AllPeers = new() { Receivers = ReceiverGroup.All, CachingOption = EventCaching.DoNotCache };
    private static readonly SendOptions Reliable = SendOptions.SendReliable;

    private NetworkedEvent _startNetworkEvent = null!, _scoreNetworkEvent = null!, _clockNetworkEvent = null!,
        _endNetworkEvent = null!, _stopNetworkEvent = null!, _teamRequestEvent = null!, _teamUpdateEvent = null!;
    private static MoneyRushSession? _instance;
    /// <summary>
    /// Actor number to team for the current match; solo-test bots use negative keys.
    /// _teamSelections below survives ApplyStart and ApplyStop, so chosen sides carry over between
    /// matches.
    /// </summary>
    private readonly Dictionary<int, MoneyRushTeam> _teams = new();
    private readonly Dictionary<int, MoneyRushTeam> _teamSelections = new();
    private readonly Dictionary<int, int> _playerValues = new();
    private readonly Dictionary<int, int> _playerItems = new();
    /// <summary>
    /// IDs already scored, which makes ApplyScore idempotent when the same deposit reaches it
    /// twice. Entries are only cleared at start or stop.
    /// </summary>
    private readonly HashSet<int> _depositedIds = new();
    /// <summary>
    /// Time a valuable first met every deposit condition in TryDeposit; the deposit counts only
    /// once it has stayed qualifying for 0.45 s.
    /// </summary>
    private readonly Dictionary<int, float> _settledSince = new();
    private readonly Dictionary<int, GameObject> _teamMarkers = new();
    private readonly List<GameObject> _zones = new();
    private readonly List<ExtractionPoint> _activeExtractionPoints = new();
    private readonly Dictionary<int, Transform> _soloBots = new();
    private readonly Dictionary<int, float> _botNextDelivery = new();
    private GameObject _blueTruckReplica;
    private int _redScore, _blueScore, _redItems, _blueItems, _timeLeft;
    /// <summary>
    /// _deadline and the two refresh times are in Time.unscaledTime seconds, so they keep running
    /// even when the game's time scale changes.
    /// </summary>
    private float _deadline, _nextClockSync, _nextMarkerRefresh;
    private Vector3 _redPosition, _bluePosition;
    private bool _active, _finished, _soloTest;
    /// <summary>
    /// True only while ActivateOriginalExtractionPoints is calling ButtonPress, and exposed through
    /// AllowMoneyRushButtonPress so other code can check it during those calls.
    /// </summary>
    private static bool _allowMoneyRushButtonPress;
    private bool _startOnNextLevel;
    /// <summary>
    /// _winner uses 0 for a tie, 1 for red and 2 for blue. _nextSimulatedDepositId counts up from
    /// int.MinValue to give each bot delivery its own deposit ID.
    /// </summary>
    private int _winner, _localActorId = 1, _nextSimulatedDepositId = int.MinValue;
    private MoneyRushTeam _soloSelectedTeam = MoneyRushTeam.Red;
    private string _status = "Money Rush listo. El anfitrión inicia desde F8.";

    internal static MoneyRushSession? Instance => _instance;
    internal static bool IsActive => _instance != null && _instance._active;
    internal string Status => _status;
    internal int TimeLeft => _timeLeft;
    internal int RedScore => _redScore;
    internal int BlueScore => _blueScore;
    internal bool IsSoloTest => _soloTest;
    internal bool StartOnNextLevel => _startOnNextLevel;
    /// <summary>
    /// Offline play counts as authority, so the same host-only paths run for a solo player.
    /// </summary>
    internal static bool HasAuthority => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    internal static bool AllowMoneyRushButtonPress => _allowMoneyRushButtonPress;

    /// <summary>
    /// Registers seven named events; each handler forwards the data to OnNetworkEvent together with
    /// its local code.
    /// </summary>
    private void Awake()
    {
        _instance = this;

        _startNetworkEvent = new NetworkedEvent("JalvoLia.MoneyRush.Start", e => OnNetworkEvent(StartEvent, e));
        _scoreNetworkEvent = new NetworkedEvent("JalvoLia.MoneyRush.Score", e => OnNetworkEvent(ScoreEvent, e));
        _clockNetworkEvent = new NetworkedEvent("JalvoLia.MoneyRush.Clock", e => OnNetworkEvent(ClockEvent, e));
        _endNetworkEvent = new NetworkedEvent("JalvoLia.MoneyRush.End", e => OnNetworkEvent(EndEvent, e));
        _stopNetworkEvent = new NetworkedEvent("JalvoLia.MoneyRush.Stop", e => OnNetworkEvent(StopEvent, e));
        _teamRequestEvent = new NetworkedEvent("JalvoLia.MoneyRush.TeamRequest", e => OnNetworkEvent(TeamRequestEvent, e));
        _teamUpdateEvent = new NetworkedEvent("JalvoLia.MoneyRush.TeamUpdate", e => OnNetworkEvent(TeamUpdateEvent, e));
    }

    /// <summary>
    /// Validation runs in a fixed order, and each failure only sets _status and returns, leaving
    /// the match state untouched.
    /// </summary>
    internal void StartMatch()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            _status = "Money Rush: solo el anfitrión puede iniciar en una sala multijugador.";
            return;
        }

        // Sorting by actor number makes team filling deterministic for a given set of players.
        var actors = PhotonNetwork.PlayerList.OrderBy(static player => player.ActorNumber).ToArray();
        if (actors.Length < 2)
        {
            _status = "Money Rush necesita al menos 2 jugadores.";
            return;
        }
        // Capacity is clamped to 1–6 per team. For example, 5 players with capacity 2 fail the
        // next check because 5 > 4.
        var teamCapacity = Mathf.Clamp(Plugin.MoneyRushPlayersPerTeam.Value, 1, 6);

        if (actors.Length > teamCapacity * 2)
        {
            _status = $"Hay {actors.Length} jugadores; aumenta PlayersPerTeam en el archivo .cfg (actual: {teamCapacity}).";
            return;
        }
        // Refuses to start if the game's own extraction is already running.
        if (RoundDirector.instance != null && ExtractionActiveField?.GetValue(RoundDirector.instance) is true)
        {
            _status = "Inicia Money Rush antes de activar la extracción original.";
            return;
        }

        var anchors = FindTwoExtractionAnchors();
        if (anchors.Count < 2)
        {
            _status = "Este mapa necesita dos puntos de extracción originales.";
            return;
        }

        var red = new List<int>();
        var blue = new List<int>();

        // First pass places only players with an explicit selection; if any side overflows its
        // capacity, the whole start is aborted.
        foreach (var player in actors)
        {
            if (!_teamSelections.TryGetValue(player.ActorNumber, out var selection))
                continue;

            var target = selection == MoneyRushTeam.Red ? red : blue;
            if (target.Count >= teamCapacity)
            {
                _status = "Un equipo supera la capacidad; cambia de bando o sube PlayersPerTeam.";
                return;
            }
            target.Add(player.ActorNumber);
        }

        // Second pass gives unassigned players to the smaller side. With red=[A], blue=[] and
        // capacity 2: B finds red 1 > blue 0 and goes blue; C finds 1 <= 1 and goes red, giving 2
        // vs 1.
        foreach (var actor in actors)
        {
            if (red.Contains(actor.ActorNumber) || blue.Contains(actor.ActorNumber))
                continue;
            if (red.Count <= blue.Count && red.Count < teamCapacity)
                red.Add(actor.ActorNumber);
            else if (blue.Count < teamCapacity)
                blue.Add(actor.ActorNumber);
            else
                red.Add(actor.ActorNumber);
        }

        // Explicit selections can leave the sides lopsided. For example, capacity 3 with three red
        // picks and one auto player ends 3 vs 1, and the start is refused.
        if (Math.Abs(red.Count - blue.Count) > 1)
        {
            _status = "No se pudieron equilibrar los equipos con la configuración actual.";
            return;
        }

        // Config offsets are parsed as "x,y,z"; empty or malformed text yields zero.
        var redOffset = ParseOffset(Plugin.MoneyRushRedOffset.Value, Vector3.zero);
        var blueOffset = ParseOffset(Plugin.MoneyRushBlueOffset.Value, Vector3.zero);
        // The first anchor becomes the red base and the second the blue base.
        // FindTwoExtractionAnchors puts the round's current extraction point first when it is in
        // the list.
        _redPosition = FindGround(anchors[0].transform, redOffset);
        _bluePosition = FindGround(anchors[1].transform, blueOffset);
        // Bases must end up at least 5 m apart after ground snapping.
        if (Vector3.Distance(_redPosition, _bluePosition) < 5f)
        {
            _status = "Las dos extracciones están demasiado cerca para los dos equipos.";
            return;
        }
        // Minutes are clamped to 1–60 and converted to seconds, so 10 becomes 600.
        var duration = Mathf.Clamp(Plugin.MoneyRushDurationMinutes.Value, 1, 60) * 60;
        // Payload layout read by index in ApplyStart: 0 red actors, 1 blue actors, 2–4 red base,
        // 5–7 blue base, 8 duration in seconds, 9 solo flag, 10 starter's actor number.
        object[] data =
        [
            red.ToArray(), blue.ToArray(),
            _redPosition.x, _redPosition.y, _redPosition.z,
            _bluePosition.x, _bluePosition.y, _bluePosition.z,
            duration, false, PhotonNetwork.LocalPlayer.ActorNumber
        ];
        // Applied locally first, then broadcast; the host's own copy of the event is discarded by
        // OnNetworkEvent.
        ApplyStart(data);
        _startNetworkEvent.RaiseEvent(data, AllPeers, Reliable);
    }

    /// <summary>
    /// Three paths. Offline, the choice is stored only for the solo test. The master applies it and
    /// broadcasts a TeamUpdate. Any other client sends a request to the master and sees its
    /// selection only after the master's TeamUpdate comes back.
    /// </summary>
    internal void ChooseTeam(MoneyRushTeam team)
    {
        if (team != MoneyRushTeam.Red && team != MoneyRushTeam.Blue) return;
        if (_active)
        {
            _status = "No puedes cambiar de equipo durante la partida.";
            return;
        }
        if (!PhotonNetwork.InRoom)
        {
            _soloSelectedTeam = team;
            _status = $"Equipo de prueba elegido: {(team == MoneyRushTeam.Red ? "Rojo" : "Azul")}.";
            return;
        }
        if (PhotonNetwork.LocalPlayer is null) return;

        var actor = PhotonNetwork.LocalPlayer.ActorNumber;
        if (PhotonNetwork.IsMasterClient)
        {
            ApplyTeamSelection(actor, team);
            _teamUpdateEvent.RaiseEvent(new object[] { actor, (int)team }, AllPeers, Reliable);
        }
        else
        {
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            _teamRequestEvent.RaiseEvent(new object[] { (int)team }, options, Reliable);
        }
    }

    /// <summary>
    /// Shows "Automático" when no selection has been recorded for the local player in a room.
    /// </summary>
    internal string LocalTeamSelectionText => PhotonNetwork.InRoom
        ? (PhotonNetwork.LocalPlayer is not null && _teamSelections.TryGetValue(PhotonNetwork.LocalPlayer.ActorNumber, out var team) ? (team == MoneyRushTeam.Red ? "Rojo" : "Azul") : "Automático")
        : (_soloSelectedTeam == MoneyRushTeam.Red ? "Rojo" : "Azul");

    /// <summary>
    /// Ignores any value other than Red or Blue, so None can never be stored as a selection.
    /// </summary>
    private void ApplyTeamSelection(int actor, MoneyRushTeam team)
    {
        if (team == MoneyRushTeam.Red || team == MoneyRushTeam.Blue)
            _teamSelections[actor] = team;
    }

    /// <summary>
    /// The flag is consumed once by StartSelectedModeWhenReady after the next round initializes.
    /// </summary>
    internal void SelectModeForNextLevel(bool enabled)
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            _status = "Solo el anfitrión puede elegir el modo de la próxima partida.";
            return;
        }
        _startOnNextLevel = enabled;
        _status = enabled
            ? "Money Rush elegido para el próximo nivel con dos extracciones originales."
            : "Modo normal elegido para el próximo nivel.";
    }

    internal void OnRoundInitialized()
    {
        // Acts only when a next-level start is armed, no match is running, the run is currently on
        // a level, and this peer has authority.
        if (!_startOnNextLevel || _active || !SemiFunc.RunIsLevel()) return;
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        StartCoroutine(StartSelectedModeWhenReady());
    }

    private IEnumerator StartSelectedModeWhenReady()
    {
        // Waits briefly before looking up extraction points. The flag and _active are checked
        // again because either may have changed during the wait.
        yield return new WaitForSecondsRealtime(0.25f);
        if (!_startOnNextLevel || _active) yield break;

        var candidates = FindTwoExtractionAnchors();
        if (candidates.Count < 2)
        {
            // The flag is cleared on failure as well as success, so one arming triggers at most
            // one attempt.
            _startOnNextLevel = false;
            _status = $"Money Rush no se inició: el mapa cargado tiene {candidates.Count} extracciones originales; necesita al menos 2.";
            Plugin.Log.LogWarning(_status);
            yield break;
        }

        _startOnNextLevel = false;
        // StartMatch can still refuse, for example when fewer than two players are in the room; it
        // reports the reason through _status.
        if (PhotonNetwork.InRoom)
            StartMatch();
        else
            StartSoloTest(3);
    }

    /// <summary>
    /// Offline counterpart of StartMatch: it builds the same payload with the solo flag set, adds
    /// bots in place of other players, and never broadcasts.
    /// </summary>
    internal void StartSoloTest(int botCount)
    {
        if (PhotonNetwork.InRoom)
        {
            _status = "Sal de la sala para iniciar la prueba en solitario.";
            return;
        }
        var localAvatar = PlayerAvatar.instance ?? SemiFunc.PlayerAvatarLocal();
        if (!localAvatar)
        {
            _status = "Entra en una partida y espera a que cargue el mapa.";
            return;
        }
        if (RoundDirector.instance != null && ExtractionActiveField?.GetValue(RoundDirector.instance) is true)
        {
            _status = "Inicia la prueba antes de activar la extracción original.";
            return;
        }
        var anchors = FindTwoExtractionAnchors();
        if (anchors.Count < 2)
        {
            _status = "Este mapa necesita dos puntos de extracción originales para la prueba.";
            return;
        }
        // Rejects points that are already close on their raw positions; the same check repeats
        // after ground snapping further down.
        if (Vector3.Distance(anchors[0].transform.position, anchors[1].transform.position) < 5f)
        {
            _status = "Las dos extracciones están demasiado cerca para separar los equipos.";
            return;
        }
        // The local player's actor ID comes from its view owner, or 1 when the avatar has no view.
        _localActorId = localAvatar.photonView ? localAvatar.photonView.OwnerActorNr : 1;
        botCount = Mathf.Clamp(botCount, 1, 6);
        var red = _soloSelectedTeam == MoneyRushTeam.Red ? new List<int> { _localActorId } : new();
        var blue = _soloSelectedTeam == MoneyRushTeam.Blue ? new List<int> { _localActorId } : new();
        // Bots get IDs -1, -2, … and each joins the side that is not larger. With the local player
        // on red and 3 bots: -1 goes blue, -2 goes red (1 <= 1), -3 goes blue, ending red [local,
        // -2] and blue [-1, -3].
        for (var index = 1; index <= botCount; index++)
        {
            var actor = -index;
            if (red.Count <= blue.Count) red.Add(actor);
            else blue.Add(actor);
        }
        var redOffset = ParseOffset(Plugin.MoneyRushRedOffset.Value, Vector3.zero);
        var blueOffset = ParseOffset(Plugin.MoneyRushBlueOffset.Value, Vector3.zero);
        var redPosition = FindGround(anchors[0].transform, redOffset);
        var bluePosition = FindGround(anchors[1].transform, blueOffset);
        if (Vector3.Distance(redPosition, bluePosition) < 5f)
        {
            _status = "Las dos extracciones están demasiado cerca para separar los equipos.";
            return;
        }
        var duration = Mathf.Clamp(Plugin.MoneyRushDurationMinutes.Value, 1, 60) * 60;
        // Uses the same index layout as StartMatch with the solo flag true; the position fields
        // are floats and the duration is an int, matching the casts in ApplyStart.
        ApplyStart([red.ToArray(), blue.ToArray(),
            redPosition.x, redPosition.y, redPosition.z,
            bluePosition.x, bluePosition.y, bluePosition.z,
            duration, true, _localActorId]);
    }

    /// <summary>
    /// Returns every distinct extraction point from the round's list that is active in a loaded
    /// scene, not just two. The round's current point is moved to the front, and callers use the
    /// first two entries.
    /// </summary>
    private static List<ExtractionPoint> FindTwoExtractionAnchors()
    {
        var anchors = new List<ExtractionPoint>();
        var roundDirector = RoundDirector.instance;
        if (roundDirector != null && ExtractionListField?.GetValue(roundDirector) is IEnumerable values)
        {
            foreach (var value in values)
            {
                var gameObject = value as GameObject;
                var point = gameObject ? gameObject.GetComponent<ExtractionPoint>() : null;
                if (point && point.gameObject.scene.IsValid() && point.gameObject.activeInHierarchy && !anchors.Contains(point))
                    anchors.Add(point);
            }
        }

        var current = roundDirector != null ? ExtractionCurrentField?.GetValue(roundDirector) as ExtractionPoint : null;
        if (current && anchors.Contains(current))
        {
            anchors.Remove(current);
            anchors.Insert(0, current);
        }
        return anchors;
    }

    /// <summary>
    /// For example, "1.5,0,-2" gives (1.5, 0, -2), while "1;2;3" or a two-part string returns the
    /// fallback. Invariant culture keeps '.' as the decimal point whatever the system locale is.
    /// </summary>
    private static Vector3 ParseOffset(string? text, Vector3 fallback)
    {
        var parts = (text ?? string.Empty).Split(',');
        if (parts.Length != 3) return fallback;
        const NumberStyles numberStyles = NumberStyles.Float;
        var culture = CultureInfo.InvariantCulture;
        return float.TryParse(parts[0], numberStyles, culture, out var x) &&
               float.TryParse(parts[1], numberStyles, culture, out var y) &&
               float.TryParse(parts[2], numberStyles, culture, out var z)
            ? new Vector3(x, y, z) : fallback;
    }

    /// <summary>
    /// The offset is rotated into the anchor's facing. A ray from 35 m above, reaching 90 m down,
    /// snaps the point to the ground and keeps the offset's y as height above it. Layer 2, Unity's
    /// Ignore Raycast layer, and trigger colliders are skipped; on a miss the unsnapped point is
    /// returned.
    /// </summary>
    private static Vector3 FindGround(Transform anchor, Vector3 localOffset)
    {
        var position = anchor.position + anchor.TransformDirection(localOffset);
        if (Physics.Raycast(position + Vector3.up * 35f, Vector3.down, out var hit, 90f,
                ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            position.y = hit.point.y + localOffset.y;
        }
        return position;
    }

    /// <summary>
    /// Does nothing when no match is running and no results are shown. In a room, the stop event is
    /// raised before the local teardown.
    /// </summary>
    internal void StopMatch()
    {
        if (!_active && !_finished) return;
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            _status = "Solo el anfitrión puede detener Money Rush.";
            return;
        }
        if (PhotonNetwork.InRoom) _stopNetworkEvent.RaiseEvent(null, AllPeers, Reliable);
        ApplyStop();
    }

    /// <summary>
    /// Team requests are handled first because they come from non-master clients. Every other event
    /// is accepted only from the master client, and never from the local player, who applied it
    /// before sending.
    /// </summary>
    private void OnNetworkEvent(int messageType, EventData eventData)
    {
        if (messageType == TeamRequestEvent)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || _active) return;
            if (eventData.CustomData is not object[] request || request.Length == 0) return;
            // The request payload is expected to hold the team as an int at index 0.
            var requestedTeam = (MoneyRushTeam)(int)request[0];
            if (requestedTeam != MoneyRushTeam.Red && requestedTeam != MoneyRushTeam.Blue) return;
            ApplyTeamSelection(eventData.Sender, requestedTeam);
            _teamUpdateEvent.RaiseEvent(new object[] { eventData.Sender, (int)requestedTeam }, AllPeers, Reliable);
            return;
        }

        // The sender check is skipped when no master client is known.
        if (PhotonNetwork.MasterClient is not null && eventData.Sender != PhotonNetwork.MasterClient.ActorNumber)
            return;
        if (PhotonNetwork.LocalPlayer is not null && eventData.Sender == PhotonNetwork.LocalPlayer.ActorNumber)
            return;

        switch (messageType)
        {
            case StartEvent: if (eventData.CustomData is object[] start) ApplyStart(start); break;
            case ScoreEvent: if (eventData.CustomData is object[] score) ApplyScore((int)score[0], (int)score[1], (int)score[2], (int)score[3], (int)score[4]); break;
            // Clock events also carry both teams' totals and item counts, so a client's scoreboard
            // is overwritten with the host's values each second.
            case ClockEvent:
                if (eventData.CustomData is object[] clock)
                {
                    _timeLeft = (int)clock[0]; _redScore = (int)clock[1]; _blueScore = (int)clock[2];
                    _redItems = (int)clock[3]; _blueItems = (int)clock[4];
                }
                break;
            case EndEvent: if (eventData.CustomData is object[] end) ApplyEnd((int)end[0]); break;
            case StopEvent: ApplyStop(); break;
            case TeamUpdateEvent: if (eventData.CustomData is object[] teamUpdate) ApplyTeamSelection((int)teamUpdate[0], (MoneyRushTeam)(int)teamUpdate[1]); break;
        }
    }

    /// <summary>
    /// Runs on every peer with the same payload. It rebuilds all per-match state from scratch but
    /// keeps _teamSelections.
    /// </summary>
    private void ApplyStart(object[] data)
    {
        ClearWorldObjects();
        _activeExtractionPoints.Clear();
        // Each peer picks its own two extraction points from its local RoundDirector.
        _activeExtractionPoints.AddRange(FindTwoExtractionAnchors().Take(2));
        _teams.Clear(); _playerValues.Clear(); _playerItems.Clear(); _depositedIds.Clear(); _settledSince.Clear();
        // The solo flag is honoured only when this peer is not in a room.
        _soloTest = data.Length > 9 && (bool)data[9] && !PhotonNetwork.InRoom;
        _localActorId = data.Length > 10 ? (int)data[10] : 1;
        _nextSimulatedDepositId = int.MinValue;
        _redScore = _blueScore = _redItems = _blueItems = 0;
        // Negative actor IDs are kept only in a solo test, so bot IDs never become team members on
        // networked peers.
        foreach (var actor in (int[])data[0]) if (actor > 0 || _soloTest) _teams[actor] = MoneyRushTeam.Red;
        foreach (var actor in (int[])data[1]) if (actor > 0 || _soloTest) _teams[actor] = MoneyRushTeam.Blue;
        _redPosition = new Vector3((float)data[2], (float)data[3], (float)data[4]);
        _bluePosition = new Vector3((float)data[5], (float)data[6], (float)data[7]);
        _timeLeft = (int)data[8];
        // The deadline uses unscaled time, so a 600 s match ends 600 real seconds later even if
        // the time scale changes.
        _deadline = Time.unscaledTime + _timeLeft;
        // The first clock broadcast goes out one second after the start.
        _nextClockSync = Time.unscaledTime + 1f;
        _active = true; _finished = false; _winner = 0;
        _status = _soloTest ? "Prueba local: entrega objetos reales; los bots suman botín simulado para probar el marcador." : "Money Rush en marcha. Lleva cada objeto a la zona de tu equipo.";

        // Each zone receives its own base position and the opposing one.
        _zones.Add(MoneyRushExtractionZone.Create(MoneyRushTeam.Red, _redPosition, _bluePosition));
        _zones.Add(MoneyRushExtractionZone.Create(MoneyRushTeam.Blue, _bluePosition, _redPosition));
        // Activation and the teleport only take effect on the authoritative peer; the called
        // methods return early elsewhere.
        ActivateOriginalExtractionPoints();
        CreateBlueTruckReplica();
        if (_soloTest && !PhotonNetwork.InRoom) CreateSoloBots();
        RefreshTeamMarkers();
        StartCoroutine(TeleportTeamsWhenAvatarsAreReady());
    }

    /// <summary>
    /// Polls every 0.1 s for up to 4 s until every real player's avatar can be found, then
    /// teleports anyway; any avatar still missing is logged and skipped.
    /// </summary>
    private IEnumerator TeleportTeamsWhenAvatarsAreReady()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) yield break;
        var timeout = Time.unscaledTime + 4f;
        while (Time.unscaledTime < timeout)
        {
            var allReady = true;
            foreach (var actor in _teams.Keys.Where(static actor => actor > 0))
            {
                if (!FindAvatar(actor)) { allReady = false; break; }
            }
            if (allReady) break;
            yield return new WaitForSecondsRealtime(0.1f);
        }
        TeleportTeamsToBases();
    }

    /// <summary>
    /// Lines each team up 5 m beyond its base, on the side away from the other base, spaced 2.2 m
    /// apart across that direction. Three members get lateral offsets of -2.2, 0 and 2.2.
    /// </summary>
    private void TeleportTeamsToBases()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        foreach (var team in new[] { MoneyRushTeam.Red, MoneyRushTeam.Blue })
        {
            var members = _teams.Where(pair => pair.Value == team).Select(pair => pair.Key).OrderBy(actor => actor).ToArray();
            var anchor = team == MoneyRushTeam.Red ? _redPosition : _bluePosition;
            var away = (team == MoneyRushTeam.Red ? _redPosition - _bluePosition : _bluePosition - _redPosition).normalized;
            // Falls back to world forward when the two bases coincide and the direction cannot be
            // normalized.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            var side = Vector3.Cross(Vector3.up, away).normalized;

            for (var index = 0; index < members.Length; index++)
            {
                var avatar = FindAvatar(members[index]);
                if (!avatar)
                {
                    Plugin.Log.LogWarning($"Money Rush no encontró el avatar del jugador {members[index]} para teletransportarlo.");
                    continue;
                }

                var lateral = (index - (members.Length - 1) * 0.5f) * 2.2f;
                var position = anchor + away * 5f + side * lateral;
                // Snaps the spot to the ground from 12 m above, searching 24 m down, and places
                // the avatar 1.1 m above the hit.
                if (Physics.Raycast(position + Vector3.up * 12f, Vector3.down, out var hit, 24f,
                        ~(1 << 2), QueryTriggerInteraction.Ignore))
                {
                    position.y = hit.point.y + 1.1f;
                }
                // Each avatar faces away from its base, toward the open area beyond it.
                var rotation = Quaternion.LookRotation((position - anchor).normalized, Vector3.up);
                avatar.Spawn(position, rotation, true);
                Plugin.Log.LogInfo($"Money Rush teletransportó al jugador {members[index]} a la base {team}.");
            }
        }
    }

    /// <summary>
    /// Copies the first StartRoom found in a loaded scene, skipping objects whose name starts with
    /// "MoneyRush_" so an earlier replica is never copied.
    /// </summary>
    private void CreateBlueTruckReplica()
    {
        var source = Resources.FindObjectsOfTypeAll<StartRoom>()
            .FirstOrDefault(static room => room && room.gameObject.scene.IsValid() &&
                                            !room.gameObject.name.StartsWith("MoneyRush_"));
        if (!source)
        {
            CreateFallbackBlueTruck();
            Plugin.Log.LogWarning("No se encontró el StartRoom original; se creó un carro azul visual de respaldo en la segunda extracción.");
            return;
        }

        var root = new GameObject("MoneyRush_BlueTruckReplica");
        // The root stays inactive until the copy's scripts, colliders and physics are switched
        // off, so the copy only appears as a static visual at the blue base.
        root.SetActive(false);
        root.transform.SetPositionAndRotation(_bluePosition, source.transform.rotation);

        var visual = UnityEngine.Object.Instantiate(source.gameObject, root.transform);
        visual.name = "MoneyRush_BlueTruckVisual";
        visual.SetActive(true);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        // The root has unit scale, so using the source's world scale reproduces its on-screen
        // size.
        visual.transform.localScale = source.transform.lossyScale;

        foreach (var behaviour in visual.GetComponentsInChildren<Behaviour>(true))
            behaviour.enabled = false;
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        foreach (var rigidbody in visual.GetComponentsInChildren<Rigidbody>(true))
        {
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
        }

        root.SetActive(true);
        _blueTruckReplica = root;
    }

    private void CreateFallbackBlueTruck()
    {
        var root = new GameObject("MoneyRush_BlueTruckReplica");
        root.transform.SetPositionAndRotation(_bluePosition, Quaternion.identity);

        CreateTruckPart(root.transform, "BlueTruck_Cargo", new Vector3(0f, 1.15f, -0.65f), new Vector3(2.1f, 1.8f, 3.1f));
        CreateTruckPart(root.transform, "BlueTruck_Cab", new Vector3(0f, 0.85f, 1.35f), new Vector3(1.9f, 1.35f, 1.5f));

        foreach (var collider in root.GetComponentsInChildren<Collider>())
            UnityEngine.Object.Destroy(collider);
        _blueTruckReplica = root;
    }

    /// <summary>
    /// The part keeps its default material if neither shader is found.
    /// </summary>
    private static void CreateTruckPart(Transform parent, string name, Vector3 localPosition, Vector3 localScale)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        var renderer = part.GetComponent<Renderer>();
        if (!renderer) return;
        var shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
        if (!shader) return;
        renderer.material = new Material(shader);
        renderer.material.color = new Color(0.08f, 0.25f, 0.9f);
    }

    /// <summary>
    /// The static flag is raised only around the ButtonPress calls, and the finally block lowers it
    /// even if a call throws.
    /// </summary>
    private void ActivateOriginalExtractionPoints()
    {
        if (!HasAuthority) return;
        _allowMoneyRushButtonPress = true;
        try
        {
            foreach (var point in _activeExtractionPoints)
                if (point) point.ButtonPress();
            Plugin.Log.LogInfo("Money Rush activó los dos puntos de extracción originales.");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError("No se pudieron activar ambos puntos de extracción: " + exception);
        }
        finally
        {
            _allowMoneyRushButtonPress = false;
        }
    }

    /// <summary>
    /// Returns each chosen point to the enum value named "Idle", parsed from the first parameter
    /// type of StateSet. The list is cleared whether or not that succeeds.
    /// </summary>
    private void ResetOriginalExtractionPoints()
    {
        if (!HasAuthority || ExtractionStateSetMethod is null) return;
        try
        {
            var idleState = Enum.Parse(ExtractionStateSetMethod.GetParameters()[0].ParameterType, "Idle");
            foreach (var point in _activeExtractionPoints)
            {
                if (!point) continue;
                ExtractionStateSetMethod.Invoke(point, [idleState]);
            }
        }
        catch (Exception exception) { Plugin.Log.LogWarning("No se pudieron restablecer las extracciones originales: " + exception.Message); }
        _activeExtractionPoints.Clear();
    }

    /// <summary>
    /// In a solo test the local avatar maps to _localActorId whatever its view reports; otherwise
    /// the team comes from the avatar view's owner. Unknown avatars get None.
    /// </summary>
    internal MoneyRushTeam TeamOf(PlayerAvatar avatar)
    {
        if (_soloTest && !PhotonNetwork.InRoom && avatar &&
            avatar == (PlayerAvatar.instance ?? SemiFunc.PlayerAvatarLocal()))
        {
            return _teams.TryGetValue(_localActorId, out var localTeam)
                ? localTeam : MoneyRushTeam.None;
        }
        return avatar && avatar.photonView && _teams.TryGetValue(avatar.photonView.OwnerActorNr, out var team)
            ? team : MoneyRushTeam.None;
    }

    /// <summary>
    /// Returns true, meaning damage is allowed, when no match is running, friendly fire is on,
    /// either player is missing, or an enemy caused the damage. Otherwise damage is blocked only
    /// when the attacker has a team and the victim is on that same team.
    /// </summary>
    internal bool SameTeamDamageAllowed(PlayerAvatar? attacker, PlayerAvatar? victim, Enemy? enemySource)
    {
        if (!_active || Plugin.MoneyRushFriendlyFire.Value || !attacker || !victim || enemySource)
            return true;
        var attackerTeam = TeamOf(attacker);
        return attackerTeam == MoneyRushTeam.None || attackerTeam != TeamOf(victim);
    }

    internal void TryDeposit(MoneyRushTeam zoneTeam, ValuableObject valuable)
    {
        // Only the authoritative peer scores deposits, and only for an ungrabbed valuable with a
        // rigidbody moving no faster than 0.75.
        if (!_active || !HasAuthority || !valuable || !valuable.gameObject.activeInHierarchy) return;
        var grab = valuable.GetComponent<PhysGrabObject>();
        var view = valuable.GetComponent<PhotonView>();
        if (!grab || grab.grabbed || !grab.rb || grab.rb.linearVelocity.magnitude > .75f) return;

        // The view ID keeps the key the same on all peers; objects without one fall back to their
        // local instance ID.
        var networkId = view && view.ViewID != 0 ? view.ViewID : valuable.GetInstanceID();
        if (_depositedIds.Contains(networkId)) return;

        PlayerAvatar grabber;
        int actor;
        // In a solo test every real deposit is credited to the local player.
        if (_soloTest && !PhotonNetwork.InRoom)
        {
            grabber = PlayerAvatar.instance ?? SemiFunc.PlayerAvatarLocal();
            actor = _localActorId;
        }
        else
        {
            grabber = LastGrabberField?.GetValue(grab) as PlayerAvatar;
            if (!grabber || !grabber.photonView) return;
            actor = grabber.photonView.OwnerActorNr;
        }
        if (!grabber) return;
        var team = _teams.TryGetValue(actor, out var assignedTeam) ? assignedTeam : MoneyRushTeam.None;
        // A valuable counts only in the zone of the team whose player last handled it.
        if (team == MoneyRushTeam.None || team != zoneTeam) return;
        // A positive MaxObjects caps deliveries per team; zero or less means no cap.
        if (Plugin.MoneyRushMaxObjects.Value > 0 &&
            ((zoneTeam == MoneyRushTeam.Red && _redItems >= Plugin.MoneyRushMaxObjects.Value) ||
             (zoneTeam == MoneyRushTeam.Blue && _blueItems >= Plugin.MoneyRushMaxObjects.Value)))
        {
            return;
        }

        // The first qualifying call only records the time. With a first call at t=10.0, a call at
        // 10.3 is rejected and one at 10.5 scores.
        if (!_settledSince.TryGetValue(networkId, out var since))
        {
            _settledSince[networkId] = Time.unscaledTime;
            return;
        }
        if (Time.unscaledTime - since < 0.45f) return;

        valuable.DollarValueSetLogic();
        var rawValue = ValuableValueField != null ? (float)ValuableValueField.GetValue(valuable) : 0f;
        // The reflected dollar value is rounded and floored at 0, so 1234.6 scores 1235.
        var value = Mathf.Max(0, Mathf.RoundToInt(rawValue));
        // Payload order matches ApplyScore's parameters, with one item per deposit.
        object[] data = [networkId, (int)zoneTeam, value, actor, 1];
        // The score is applied and broadcast before the object is destroyed.
        ApplyScore(networkId, (int)zoneTeam, value, actor, 1);
        if (PhotonNetwork.InRoom) _scoreNetworkEvent.RaiseEvent(data, AllPeers, Reliable);
        grab.DestroyPhysGrabObject();

        // The goal check uses the total that already includes this deposit; a positive goal ends
        // the match as soon as it is reached.
        var goal = Plugin.MoneyRushWinGoal.Value;
        if (goal > 0)
        {
            var teamScore = zoneTeam == MoneyRushTeam.Red ? _redScore : _blueScore;
            if (teamScore >= goal) FinishMatch(zoneTeam == MoneyRushTeam.Red ? 1 : 2);
        }
    }

    /// <summary>
    /// A repeated ID adds nothing. A team value other than Red or Blue still credits the player's
    /// personal totals.
    /// </summary>
    private void ApplyScore(int networkId, int teamNumber, int value, int actor, int itemCount)
    {
        if (!_depositedIds.Add(networkId)) return;
        var team = (MoneyRushTeam)teamNumber;
        if (team == MoneyRushTeam.Red) { _redScore += value; _redItems += itemCount; }
        else if (team == MoneyRushTeam.Blue) { _blueScore += value; _blueItems += itemCount; }
        _playerValues.TryGetValue(actor, out var playerValue);
        _playerItems.TryGetValue(actor, out var playerItems);
        _playerValues[actor] = playerValue + value;
        _playerItems[actor] = playerItems + itemCount;
    }

    /// <summary>
    /// Every peer refreshes markers once a second; only the authoritative peer advances the clock,
    /// broadcasts it and ends the match.
    /// </summary>
    private void Update()
    {
        if (!_active) return;

        if (Time.unscaledTime >= _nextMarkerRefresh)
        {
            _nextMarkerRefresh = Time.unscaledTime + 1f;
            RefreshTeamMarkers();
        }

        if (_soloTest && !PhotonNetwork.InRoom) UpdateSoloBots();
        if (!HasAuthority) return;
        // Rounds up, so 0.2 s remaining shows as 1, and the value cannot go below 0.
        _timeLeft = Mathf.Max(0, Mathf.CeilToInt(_deadline - Time.unscaledTime));
        if (Time.unscaledTime >= _nextClockSync)
        {
            _nextClockSync = Time.unscaledTime + 1f;
            _clockNetworkEvent.RaiseEvent(new object[] { _timeLeft, _redScore, _blueScore, _redItems, _blueItems }, AllPeers, Reliable);
        }
        // Winner code is 0 for equal scores, otherwise 1 or 2 for whichever side is ahead.
        if (_timeLeft <= 0) FinishMatch(_redScore == _blueScore ? 0 : (_redScore > _blueScore ? 1 : 2));
    }

    /// <summary>
    /// The guard stops the timer and a goal-reaching deposit from ending the same match twice.
    /// </summary>
    private void FinishMatch(int winner)
    {
        if (!_active || _finished) return;
        if (PhotonNetwork.InRoom) _endNetworkEvent.RaiseEvent(new object[] { winner }, AllPeers, Reliable);
        ApplyEnd(winner);
    }

    /// <summary>
    /// Teams, scores and markers are kept so the results panel can list them; the truck replica and
    /// markers stay until the next start, a stop, or destruction. Any winner code other than 0 or 1
    /// shows the blue message.
    /// </summary>
    private void ApplyEnd(int winner)
    {
        ResetOriginalExtractionPoints();
        _active = false; _finished = true; _winner = winner;
        _status = winner switch { 1 => "Money Rush: gana el Equipo Rojo.", 0 => "Money Rush: empate.", _ => "Money Rush: gana el Equipo Azul." };
        ClearZones();
        ClearSoloBots();
    }

    /// <summary>
    /// Clears teams and deposit tracking; with _finished false, the results panel is no longer
    /// drawn.
    /// </summary>
    private void ApplyStop()
    {
        ResetOriginalExtractionPoints();
        _active = false; _finished = false; _winner = 0; _status = "Money Rush detenido."; _soloTest = false;
        ClearWorldObjects();
        _teams.Clear(); _depositedIds.Clear(); _settledSince.Clear();
    }

    /// <summary>
    /// Creates one marker per tracked actor whose avatar can be found; actors without one are
    /// retried on the next refresh.
    /// </summary>
    private void RefreshTeamMarkers()
    {
        foreach (var tracked in _teams)
        {
            var avatar = FindAvatar(tracked.Key);
            if (!avatar || _teamMarkers.ContainsKey(tracked.Key)) continue;
            var marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            marker.name = $"MoneyRush_{tracked.Value}_TeamMarker";
            // The marker hangs above the avatar's head and follows it as a child.
            marker.transform.SetParent(avatar.transform, false);
            marker.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            marker.transform.localScale = new Vector3(.68f, .025f, .68f);
            var collider = marker.GetComponent<Collider>(); if (collider) UnityEngine.Object.Destroy(collider);
            // Layer 2, Ignore Raycast, keeps the marker out of the ground raycasts used when
            // placing players.
            marker.layer = 2;
            var renderer = marker.GetComponent<Renderer>();
            if (renderer)
            {
                var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
                if (shader) renderer.material = new Material(shader);
                renderer.material.color = tracked.Value == MoneyRushTeam.Red ? new Color(1f, .12f, .12f) : new Color(.12f, .42f, 1f);
            }
            _teamMarkers[tracked.Key] = marker;
        }
    }

    /// <summary>
    /// Lookup order: the local avatar in a solo test, then the game's player list, then any
    /// PlayerAvatar in a loaded scene, including inactive ones. The scene check filters out assets
    /// that FindObjectsOfTypeAll also returns.
    /// </summary>
    private static PlayerAvatar? FindAvatar(int actor)
    {
        if (!PhotonNetwork.InRoom && Instance != null && Instance._soloTest && actor == Instance._localActorId)
            return PlayerAvatar.instance ?? SemiFunc.PlayerAvatarLocal();

        if (GameDirector.instance != null)
        {
            foreach (var avatar in GameDirector.instance.PlayerList)
                if (AvatarBelongsToActor(avatar, actor)) return avatar;
        }

        foreach (var avatar in Resources.FindObjectsOfTypeAll<PlayerAvatar>())
            if (avatar && avatar.gameObject.scene.IsValid() && AvatarBelongsToActor(avatar, actor))
                return avatar;
        return null;
    }

    /// <summary>
    /// Fills in a missing photonView from the component so later lookups can use the field
    /// directly.
    /// </summary>
    private static bool AvatarBelongsToActor(PlayerAvatar avatar, int actor)
    {
        if (!avatar) return false;
        var view = avatar.photonView;
        if (!view)
        {
            view = avatar.GetComponent<PhotonView>();
            if (view) avatar.photonView = view;
        }
        return view && view.OwnerActorNr == actor;
    }

    private static string PlayerName(int actor)
    {
        // In a solo test the local player reads "Tú" and bots read "Bot N"; in a room the nickname
        // is used when the actor is still present.
        if (Instance != null && Instance._soloTest)
            return actor == Instance._localActorId ? "Tú" : actor < 0 ? $"Bot {Math.Abs(actor)}" : $"Jugador {actor}";
        var player = PhotonNetwork.PlayerList.FirstOrDefault(candidate => candidate.ActorNumber == actor);
        return player is null ? $"Jugador {actor}" : player.NickName;
    }

    private void ClearZones()
    {
        foreach (var zone in _zones) if (zone) UnityEngine.Object.Destroy(zone);
        _zones.Clear();
    }

    private void ClearWorldObjects()
    {
        ClearZones();
        if (_blueTruckReplica) UnityEngine.Object.Destroy(_blueTruckReplica);
        _blueTruckReplica = null;
        foreach (var marker in _teamMarkers.Values) if (marker) UnityEngine.Object.Destroy(marker);
        _teamMarkers.Clear();
        ClearSoloBots();
    }

    /// <summary>
    /// Creates one capsule per negative team key. Every bot starts within 2 m of the red base
    /// whatever its team, uses a trigger collider and a kinematic body, and schedules its first
    /// delivery 8–16 s ahead.
    /// </summary>
    private void CreateSoloBots()
    {
        if (PhotonNetwork.InRoom || !_soloTest) return;
        foreach (var tracked in _teams)
        {
            if (tracked.Key >= 0) continue;
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = $"MoneyRush_TestBot_{Math.Abs(tracked.Key)}";
            var offset = UnityEngine.Random.insideUnitCircle * 2f;
            body.transform.position = new Vector3(_redPosition.x + offset.x, _redPosition.y + .9f, _redPosition.z + offset.y);
            body.transform.localScale = new Vector3(.55f, .9f, .55f);
            var collider = body.GetComponent<Collider>(); if (collider) collider.isTrigger = true;
            var rb = body.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
            var renderer = body.GetComponent<Renderer>();
            if (renderer)
            {
                var shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
                if (shader) renderer.material = new Material(shader);
                renderer.material.color = tracked.Value == MoneyRushTeam.Red ? new Color(1f, .15f, .15f) : new Color(.15f, .45f, 1f);
            }
            var labelObject = new GameObject("TeamLabel");
            var label = labelObject.AddComponent<TextMesh>();
            label.transform.SetParent(body.transform, false);
            label.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            label.text = tracked.Value == MoneyRushTeam.Red ? "BOT RED" : "BOT BLUE";
            label.characterSize = .12f; label.fontSize = 32; label.anchor = TextAnchor.MiddleCenter; label.alignment = TextAlignment.Center;
            label.color = tracked.Value == MoneyRushTeam.Red ? Color.red : Color.cyan;
            _soloBots[tracked.Key] = body.transform;
            _botNextDelivery[tracked.Key] = Time.unscaledTime + UnityEngine.Random.Range(8f, 16f);
        }
    }

    private void UpdateSoloBots()
    {
        // Iterates a copy because a delivery reaching the goal calls FinishMatch, which clears
        // _soloBots mid-loop; the bots left in the copy are then skipped.
        foreach (var pair in _soloBots.ToArray())
        {
            var body = pair.Value; if (!body || !_soloBots.ContainsKey(pair.Key)) continue;
            // Bots patrol until their delivery time passes, then head to their own team's base.
            var team = _teams[pair.Key];
            var target = team == MoneyRushTeam.Red ? _redPosition : _bluePosition;
            var nextDelivery = _botNextDelivery[pair.Key];
            var returningToBase = Time.unscaledTime >= nextDelivery;
            // While patrolling, bots circle 5 m around the red base at 0.55 rad/s, one lap about
            // every 11.4 s; each bot is offset by 2.1 rad per index so they spread out.
            var waypoint = returningToBase
                ? target + Vector3.up * .9f
                : _redPosition + new Vector3(
                    Mathf.Cos(Time.unscaledTime * .55f + Math.Abs(pair.Key) * 2.1f) * 5f,
                    .9f,
                    Mathf.Sin(Time.unscaledTime * .55f + Math.Abs(pair.Key) * 2.1f) * 5f);
            // Returning bots move at 2.4 units/s and patrolling bots at 1.2, scaled by the frame's
            // scaled deltaTime.
            body.position = Vector3.MoveTowards(body.position, waypoint, (returningToBase ? 2.4f : 1.2f) * Time.deltaTime);
            var direction = waypoint - body.position; direction.y = 0f;
            if (direction.sqrMagnitude > .01f) body.rotation = Quaternion.LookRotation(direction);
            // A delivery scores when the bot comes within 2 m of its base's hover point.
            if (returningToBase && Vector3.Distance(body.position, target + Vector3.up * .9f) < 2f)
            {
                // The integer Range excludes its upper bound, so each delivery is worth 350–1800.
                var simulatedValue = UnityEngine.Random.Range(350, 1801);
                // Each simulated delivery takes a fresh ID, so the duplicate check in ApplyScore
                // never rejects it.
                ApplyScore(_nextSimulatedDepositId++, (int)team, simulatedValue, pair.Key, 1);
                _botNextDelivery[pair.Key] = Time.unscaledTime + UnityEngine.Random.Range(12f, 24f);
                var goal = Plugin.MoneyRushWinGoal.Value;
                if (goal > 0 && (team == MoneyRushTeam.Red ? _redScore : _blueScore) >= goal)
                    FinishMatch(team == MoneyRushTeam.Red ? 1 : 2);
            }
        }
    }

    /// <summary>
    /// Destroys the bot objects and clears both bot dictionaries together, so their keys stay in
    /// step.
    /// </summary>
    private void ClearSoloBots()
    {
        foreach (var bot in _soloBots.Values) if (bot) UnityEngine.Object.Destroy(bot.gameObject);
        _soloBots.Clear(); _botNextDelivery.Clear();
    }

    /// <summary>
    /// A top scoreboard is drawn while the match runs, and a centred results panel after it
    /// finishes.
    /// </summary>
    private void OnGUI()
    {
        if (_active)
        {
            var difference = Math.Abs(_redScore - _blueScore);
            var leader = _redScore == _blueScore ? "Empate provisional" : _redScore > _blueScore ? "Ventaja Roja" : "Ventaja Azul";
            GUI.Box(new Rect((Screen.width - 560f) * .5f, 10f, 560f, 82f),
                "ROJO: $" + _redScore.ToString("N0", CultureInfo.InvariantCulture) +
                "   VS   AZUL: $" + _blueScore.ToString("N0", CultureInfo.InvariantCulture) +
                (_soloTest ? " | PRUEBA LOCAL" : string.Empty) +
                $"\nTiempo: {TimeSpan.FromSeconds(_timeLeft):mm\\:ss} | Objetos: {_redItems} vs {_blueItems}" +
                $" | Diferencia: ${difference.ToString("N0", CultureInfo.InvariantCulture)} | {leader}");
        }

        if (!_finished) return;
        // The pulse moves between 0.78 and 1.0, tinting the panel toward the winning team's
        // colour; a tie stays white.
        var pulse = .78f + Mathf.PingPong(Time.unscaledTime * .6f, .22f);
        GUI.color = _winner == 1 ? new Color(1f, pulse, pulse) : _winner == 2 ? new Color(pulse, pulse, 1f) : Color.white;
        GUI.Box(new Rect((Screen.width - 520f) * .5f, (Screen.height - 370f) * .5f, 520f, 370f), "MONEY RUSH - RESULTADOS");
        GUILayout.BeginArea(new Rect((Screen.width - 500f) * .5f, (Screen.height - 335f) * .5f, 500f, 335f));
        GUILayout.Space(40f);
        GUILayout.Label(_winner == 0 ? "EMPATE" : _winner == 1 ? "GANA EQUIPO ROJO" : "GANA EQUIPO AZUL");
        GUILayout.Label("Rojo: $" + _redScore.ToString("N0", CultureInfo.InvariantCulture) + $" ({_redItems} objetos)");
        GUILayout.Label("Azul: $" + _blueScore.ToString("N0", CultureInfo.InvariantCulture) + $" ({_blueItems} objetos)");
        GUILayout.Label("Diferencia: $" + Math.Abs(_redScore - _blueScore).ToString("N0", CultureInfo.InvariantCulture));
        GUILayout.Space(10f);
        GUILayout.Label("Estadísticas individuales:");
        // Rows are ordered by actor ID, so solo bots with negative IDs are listed before players.
        foreach (var actor in _teams.Keys.OrderBy(static actor => actor))
        {
            _playerValues.TryGetValue(actor, out var value);
            _playerItems.TryGetValue(actor, out var items);
            GUILayout.Label($"{PlayerName(actor)}: ${value.ToString("N0", CultureInfo.InvariantCulture)} | {items} objetos");
        }
        GUILayout.EndArea();
        GUI.color = Color.white;
    }

    /// <summary>
    /// Removes every object this session created, and clears the static instance only if it still
    /// refers to this object.
    /// </summary>
    private void OnDestroy()
    {
        ClearWorldObjects();
        if (_instance == this) _instance = null;
    }
}
