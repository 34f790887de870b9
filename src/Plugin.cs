/*
 * Adds a birthday-party layer to the game as a BepInEx plugin. Plugin.Awake binds the Money Rush
 * settings, synthesizes a fallback horn, starts two coroutines that load audio files from the
 * plugin folder, applies the Harmony patches in the assembly, and attaches the F8 menu and a
 * MoneyRushSession component. The patches route game events into Plugin's static helpers: boombox
 * Start swaps its music, a finished extraction triggers Celebrate, and enemy Awake hooks record
 * Sound objects in a shared dictionary. A prefix on Sound.Play then checks that dictionary and
 * plays the birthday clip in place of any recorded sound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JalvoLia.MoneyRush;
using UnityEngine;
using UnityEngine.Networking;

namespace JalvoLia;

/// <summary>
/// IMGUI window toggled with F8. Its settings live in Plugin's config entries, and its match and
/// team actions go to MoneyRushSession.Instance, which can be null until that component exists.
/// </summary>
internal sealed class BirthdayMenu : MonoBehaviour
{
    /// <summary>
    /// Number of simulated opponents for the solo test; the slider clamps it to 1..6 each time the
    /// window is drawn.
    /// </summary>
    static int _soloBotCount = 3;
    static bool _isOpen;
    /// <summary>
    /// Window position and size. OnGUI stores the rect returned by GUI.Window, so a dragged window
    /// keeps its new place.
    /// </summary>
    static Rect _windowRect = new(40, 40, 420, 860);
    static string _statusMessage = "Pulsa F8 para abrir o cerrar este menú.";

    /// <summary>
    /// Cursor state captured when the menu opens and used to restore it on close.
    /// </summary>
    CursorLockMode _prevLockMode;
    bool _prevCursorVisible;

    /// <summary>
    /// These styles copy GUI.skin.label, so the getters below create them on first use inside the
    /// drawing code.
    /// </summary>
    static GUIStyle _headerLabel;
    static GUIStyle _statusLabel;
    static GUIStyle _tipLabel;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F8)) ToggleMenu();
        if (!_isOpen) return;
        // Bloquea el apuntado mientras el cursor esta libre para usar el GUI.
        if (InputManager.instance != null)
            InputManager.instance.DisableAiming(0.2f);
        // While the menu is open, the free cursor is reapplied every frame, not just once on open.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    void ToggleMenu()
    {
        _isOpen = !_isOpen;
        if (_isOpen)
        {
            // Recuerda el estado de captura del cursor (el juego lo deja bloqueado
            // para apuntar) y lo libera del todo para poder pulsar la ventana.
            _prevLockMode = Cursor.lockState;
            _prevCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            // A saved lock mode of None is restored as Locked. For example, opening the menu while
            // the cursor was free and then closing it leaves the cursor locked, not free.
            Cursor.lockState = _prevLockMode == CursorLockMode.None ? CursorLockMode.Locked : _prevLockMode;
            Cursor.visible = _prevCursorVisible;
        }
    }

    void OnGUI()
    {
        if (!_isOpen) return;

        GUI.backgroundColor = new Color(0.12f, 0.12f, 0.16f, 0.95f);
        // The returned rect includes any drag this frame. The constant id lets IMGUI recognise the
        // same window across frames.
        _windowRect = GUI.Window(987654, _windowRect, DrawWindow, "Cumple Taltavio Repo - Fiesta (F8)");
    }

    void DrawWindow(int windowId)
    {
        // The drag area is the top 24 pixels, minus a 30 pixel strip on the right that leaves room
        // for the close button drawn further down at width minus 25.
        GUI.DragWindow(new Rect(0, 0, _windowRect.width - 30, 24));
        GUILayout.Label("Team vs Team: Money Rush", HeaderLabelStyle);
        GUILayout.Label("Duración: " + Plugin.MoneyRushDurationMinutes.Value + " min | equipos equilibrados", TipLabelStyle);
        // The slider value is rounded and clamped, then written straight into the config entry on
        // every draw. For example, a slider at 14.6 stores 15.
        Plugin.MoneyRushDurationMinutes.Value = Mathf.Clamp(Mathf.RoundToInt(GUILayout.HorizontalSlider(Plugin.MoneyRushDurationMinutes.Value, 1, 60)), 1, 60);
        var selectedSession = MoneyRushSession.Instance;
        // Comparing with true makes a missing session read as "Normal".
        GUILayout.Label("Modo para el proximo nivel: " + (selectedSession?.StartOnNextLevel == true ? "MONEY RUSH (2 extracciones)" : "Normal"), TipLabelStyle);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Elegir Money Rush antes de empezar", GUILayout.Height(32)))
        {
            selectedSession?.SelectModeForNextLevel(true);
            // With no session yet, the call above is skipped and a loading message is shown
            // instead.
            SetStatus(selectedSession != null ? selectedSession.Status : "El sistema Money Rush todavia esta cargando.");
        }
        if (GUILayout.Button("Elegir modo normal", GUILayout.Height(32)))
        {
            selectedSession?.SelectModeForNextLevel(false);
            SetStatus(selectedSession != null ? selectedSession.Status : "El sistema Money Rush todavia esta cargando.");
        }
        GUILayout.EndHorizontal();
        GUILayout.Label("El anfitrion activa el modo automaticamente al cargar el siguiente nivel.", TipLabelStyle);
        GUILayout.Label("Bots de prueba: " + _soloBotCount, TipLabelStyle);
        _soloBotCount = Mathf.Clamp(Mathf.RoundToInt(GUILayout.HorizontalSlider(_soloBotCount, 1, 6)), 1, 6);
        GUILayout.Label("Bando elegido: " + (MoneyRushSession.Instance?.LocalTeamSelectionText ?? "sin elegir"), TipLabelStyle);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Elegir Equipo Rojo", GUILayout.Height(28)))
            MoneyRushSession.Instance?.ChooseTeam(MoneyRushTeam.Red);
        if (GUILayout.Button("Elegir Equipo Azul", GUILayout.Height(28)))
            MoneyRushSession.Instance?.ChooseTeam(MoneyRushTeam.Blue);
        GUILayout.EndHorizontal();
        // The test uses the current bot count. The outcome is read back from the session's Status
        // right after the call.
        if (GUILayout.Button("Probar Money Rush en solitario", GUILayout.Height(32))) {
            var soloSession = MoneyRushSession.Instance;
            if (soloSession == null)
                SetStatus("El sistema Money Rush todavía está cargando.");
            else {
                soloSession.StartSoloTest(_soloBotCount);
                SetStatus(soloSession.Status);
            }
        }
        GUILayout.Label("Prueba local: bots suman valores simulados; tú puedes depositar objetos reales.", TipLabelStyle);
        // Whether a match can start is decided inside MoneyRushSession; the menu only shows the
        // Status the session reports.
        if (GUILayout.Button("Iniciar Money Rush (solo anfitrión)", GUILayout.Height(32))) {
            var session = MoneyRushSession.Instance;
            if (session == null)
                SetStatus("El sistema Money Rush todavía está cargando.");
            else {
                session.StartMatch();
                SetStatus(session.Status);
            }
        }
        if (GUILayout.Button("Detener Money Rush", GUILayout.Height(26))) {
            var stopSession = MoneyRushSession.Instance;
            if (stopSession != null) stopSession.StopMatch();
            SetStatus(stopSession != null ? stopSession.Status : "Money Rush detenido.");
        }
        var activeSession = MoneyRushSession.Instance;
        if (activeSession != null)
            GUILayout.Label(activeSession.Status, StatusLabelStyle);

        GUILayout.Space(8);
        // The close button goes through ToggleMenu so the cursor is restored. The early return
        // stops the rest of the window from being laid out this frame.
        if (GUI.Button(new Rect(_windowRect.width - 25, 2, 22, 20), "X")) { ToggleMenu(); return; }
        GUILayout.Space(25);

        GUILayout.Label("Objetos y celebración", HeaderLabelStyle);
        GUILayout.Space(8);
        GUILayout.Space(5);
        // The yellow tint covers only the celebration button; it is reset to white further down.
        GUI.backgroundColor = new Color(1f, 0.85f, 0.2f);
        if (GUILayout.Button("Lanzar celebración y confeti", GUILayout.Height(32)))
        {
            // Falls back to SemiFunc.PlayerAvatarLocal, and to the world origin when no avatar is
            // found.
            var avatar = PlayerAvatar.instance ?? SemiFunc.PlayerAvatarLocal();
            Plugin.Celebrate(avatar ? avatar.transform.position : Vector3.zero);
            SetStatus("¡Celebración lanzada!");
        }

        GUILayout.Space(9);
        GUI.backgroundColor = Color.white;
        GUILayout.Label("Estado: " + _statusMessage, StatusLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label("Pulsa F8 en cualquier momento para cerrar.", TipLabelStyle);
    }

    void SetStatus(string message) => _statusMessage = message;

    static GUIStyle HeaderLabelStyle
    {
        get
        {
            if (_headerLabel == null)
            {
                _headerLabel = new GUIStyle(GUI.skin.label);
                _headerLabel.fontStyle = FontStyle.Bold;
                _headerLabel.fontSize = 13;
                _headerLabel.alignment = TextAnchor.MiddleCenter;
            }
            return _headerLabel;
        }
    }

    static GUIStyle StatusLabelStyle
    {
        get
        {
            if (_statusLabel == null)
            {
                _statusLabel = new GUIStyle(GUI.skin.label);
                _statusLabel.fontSize = 11;
                _statusLabel.wordWrap = true;
            }
            return _statusLabel;
        }
    }

    static GUIStyle TipLabelStyle
    {
        get
        {
            if (_tipLabel == null)
            {
                _tipLabel = new GUIStyle(GUI.skin.label);
                _tipLabel.fontSize = 10;
                _tipLabel.fontStyle = FontStyle.Italic;
                _tipLabel.alignment = TextAnchor.MiddleCenter;
            }
            return _tipLabel;
        }
    }

}

/// <summary>
/// A prefix on Start swaps the music before the boombox's own Start runs. Boomboxes that started
/// before the clip finished loading are handled by LoadBoomboxBirthdayAudio.
/// </summary>
[HarmonyPatch(typeof(ValuableBoombox), "Start")]
static class BoomboxBirthdayMusicPatch {
    static void Prefix(ValuableBoombox __instance) => Plugin.ReplaceBoomboxMusic(__instance);
}

[HarmonyPatch(typeof(ExtractionPoint), "StateComplete")]
static class ExtractionCelebrationPatch {
    /// <summary>
    /// Reads the extraction flags before the original StateComplete runs and passes the result to
    /// Postfix through __state. Only a first-frame, non-shop, non-tax-return completion leads to a
    /// celebration.
    /// </summary>
    static void Prefix(ExtractionPoint __instance, out bool __state, ref bool ___stateStart, ref bool ___isShop, ref bool ___taxReturn) {
        __state = ___stateStart && !___isShop && !___taxReturn;
    }

    static void Postfix(ExtractionPoint __instance, bool __state) {
        if (__state) Plugin.Celebrate(__instance.transform.position);
    }
}

[HarmonyPatch(typeof(EnemyGnome), "Awake")]
static class GnomeSoundRegistrationPatch {
    /// <summary>
    /// Runs after Awake so the enemy's Sound fields and transform are in place when they are
    /// recorded.
    /// </summary>
    static void Postfix(EnemyGnome __instance) => Plugin.RegisterGnomeSounds(__instance);
}

[HarmonyPatch(typeof(EnemyGnomeAnim), "Awake")]
static class GnomeAnimationSoundRegistrationPatch {
    static void Postfix(EnemyGnomeAnim __instance) => Plugin.RegisterGnomeAnimSounds(__instance);
}

[HarmonyPatch(typeof(EnemyHeadGrabberAnim), "Awake")]
static class HeadGrabberSoundRegistrationPatch {
    static void Postfix(EnemyHeadGrabberAnim __instance) => Plugin.RegisterHeadGrabberSounds(__instance);
}

[HarmonyPatch]
static class ReplaceRegisteredMonsterSoundsPatch {
    /// <summary>
    /// Selects every public or non-public Sound.Play overload whose first parameter is a Vector3 or
    /// a Transform, so positional and attached plays are both intercepted.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        foreach (var method in typeof(Sound).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) {
            if (method.Name != "Play") continue;
            var parameters = method.GetParameters();
            if (parameters.Length == 0) continue;
            var first = parameters[0].ParameterType;
            if (first == typeof(Vector3) || first == typeof(Transform)) yield return method;
        }
    }

    /// <summary>
    /// Returning false skips the original Play. This happens only when the sound was registered and
    /// the birthday clip was played instead; other sounds play normally.
    /// </summary>
    static bool Prefix(Sound __instance) => !Plugin.TryReplaceMonsterSound(__instance);
}

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "taltavio.jalvolia";
    public const string PluginName = "Cumple Taltavio Repo";
    public const string PluginVersion = "1.0.43";
    const string BirthdayAudioFile = "JalvoLia_PartySound.mp3";
    const string BoomboxBirthdayAudioFile = "JalvoLia_BoomboxBirthday.ogg";
    /// <summary>
    /// Assigned in Awake before any patch or coroutine can log.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static AudioClip BirthdayAudio;
    internal static AudioClip BoomboxBirthdayAudio;
    /// <summary>
    /// These entries are null until Awake binds them, so the menu and the session depend on Awake
    /// running first.
    /// </summary>
    internal static ConfigEntry<int> MoneyRushDurationMinutes;
    internal static ConfigEntry<int> MoneyRushPlayersPerTeam;
    internal static ConfigEntry<int> MoneyRushWinGoal;
    internal static ConfigEntry<int> MoneyRushMaxObjects;
    internal static ConfigEntry<bool> MoneyRushFriendlyFire;
    internal static ConfigEntry<string> MoneyRushRedOffset;
    internal static ConfigEntry<string> MoneyRushBlueOffset;
    internal static string PluginPath = string.Empty;
    static AudioClip _fallbackHorn;
    /// <summary>
    /// Maps a registered Sound instance to the transform where the replacement clip plays.
    /// Registering the same Sound again overwrites its entry; OnDestroy clears the whole map.
    /// </summary>
    static readonly Dictionary<Sound, Transform> MonsterSounds = new();
    Harmony _harmony;

    void Awake()
    {
        Log = Logger;
        // The AcceptableValueRange keeps each setting inside its bounds; for example, the duration
        // stays between 1 and 60 minutes.
        MoneyRushDurationMinutes = Config.Bind("Money Rush", "DurationMinutes", 15, new ConfigDescription("Duración de la partida en minutos.", new AcceptableValueRange<int>(1, 60)));
        MoneyRushPlayersPerTeam = Config.Bind("Money Rush", "PlayersPerTeam", 3, new ConfigDescription("Capacidad máxima por equipo (hasta 6 jugadores por sala).", new AcceptableValueRange<int>(1, 6)));
        MoneyRushWinGoal = Config.Bind("Money Rush", "WinningMoneyGoal", 0, new ConfigDescription("Meta opcional en dólares; 0 desactiva la victoria anticipada.", new AcceptableValueRange<int>(0, 1000000)));
        MoneyRushMaxObjects = Config.Bind("Money Rush", "MaxDepositedObjectsPerTeam", 0, new ConfigDescription("Límite opcional de objetos puntuables por equipo; 0 es ilimitado.", new AcceptableValueRange<int>(0, 100)));
        MoneyRushFriendlyFire = Config.Bind("Money Rush", "FriendlyFire", false, "Permite que los objetos controlados por jugadores dañen a compañeros de equipo.");
        MoneyRushRedOffset = Config.Bind("Money Rush", "RedExtractionOffset", "0,0,0", "Desplazamiento local X,Y,Z desde la extracción original asignada al Equipo Rojo.");
        MoneyRushBlueOffset = Config.Bind("Money Rush", "BlueExtractionOffset", "0,0,0", "Desplazamiento local X,Y,Z desde la extracción original asignada al Equipo Azul.");
        PluginPath = Info.Location;
        // The horn is built synchronously, so a clip exists while the MP3 is still loading, or if
        // it is missing or fails.
        _fallbackHorn = CreatePartyHorn();
        StartCoroutine(LoadBirthdayAudio());
        StartCoroutine(LoadBoomboxBirthdayAudio());
        _harmony = new Harmony(PluginGuid);
        // PatchAll applies every HarmonyPatch class in this assembly, including the ones declared
        // above.
        _harmony.PatchAll();
        gameObject.AddComponent<BirthdayMenu>();
        gameObject.AddComponent<MoneyRushSession>();
        Log.LogInfo($"{PluginName} {PluginVersion} cargado: confeti, audio festivo, Team vs Team: Money Rush.");
    }

    IEnumerator LoadBirthdayAudio()
    {
        // Looks next to the plugin DLL, falling back to the BepInEx plugins folder when the
        // directory cannot be determined.
        var path = Path.Combine(Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath, BirthdayAudioFile);
        if (!File.Exists(path))
        {
            Log.LogWarning("No se encontró JalvoLia_PartySound.mp3; se usará el matasuegras sintetizado.");
            yield break;
        }

        // The local path is turned into a file URI for UnityWebRequest. The using declaration
        // disposes the request when the coroutine ends.
        using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Log.LogWarning($"No se pudo cargar el MP3 ({request.error}); se usará el matasuegras sintetizado.");
            yield break;
        }

        // BirthdayAudio is set only on success; otherwise PlayBirthdayAudio keeps using the
        // synthesized horn.
        BirthdayAudio = DownloadHandlerAudioClip.GetContent(request);
        Log.LogInfo("Audio de cumpleaños cargado.");
    }

    IEnumerator LoadBoomboxBirthdayAudio()
    {
        var path = Path.Combine(Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath, BoomboxBirthdayAudioFile);
        if (!File.Exists(path))
        {
            Log.LogWarning("No se encontró JalvoLia_BoomboxBirthday.ogg; el Boombox conservará su música original.");
            yield break;
        }

        using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Log.LogWarning($"No se pudo cargar la música del Boombox ({request.error}); se conservará la original.");
            yield break;
        }

        BoomboxBirthdayAudio = DownloadHandlerAudioClip.GetContent(request);
        BoomboxBirthdayAudio.name = "JalvoLia_BoomboxBirthday";
        var replacedBoomboxInstances = 0;
        // FindObjectsOfTypeAll also returns prefabs and assets. The valid-scene check limits the
        // swap to instances that live in a loaded scene.
        foreach (var boombox in Resources.FindObjectsOfTypeAll<ValuableBoombox>())
            if (boombox && boombox.gameObject.scene.IsValid()) {
                ReplaceBoomboxMusic(boombox);
                replacedBoomboxInstances++;
            }
        Log.LogInfo($"Música de cumpleaños del Boombox cargada; instancias actualizadas: {replacedBoomboxInstances}.");
    }

    internal static void ReplaceBoomboxMusic(ValuableBoombox boombox) {
        // Does nothing until the OGG has loaded, so boomboxes created earlier keep their own music
        // until the coroutine revisits them.
        if (!boombox || !BoomboxBirthdayAudio || boombox.soundBoomboxMusic == null) return;
        var sound = boombox.soundBoomboxMusic;
        sound.Sounds = new[] { BoomboxBirthdayAudio };
        // The private field is looked up by name; if it is absent, the null-conditional skips the
        // write.
        AccessTools.Field(typeof(ValuableBoombox), "audioClipMusicMain")?.SetValue(boombox, sound.Sounds);
        // Obliga a Sound a volver a leer la información del clip.
        AccessTools.Field(typeof(Sound), "AudioInfoFetched")?.SetValue(sound, false);
        // Stops whatever is playing and swaps the clip on the existing source.
        if (sound.Source) { sound.Source.Stop(); sound.Source.clip = BoomboxBirthdayAudio; }
    }

    internal static void Celebrate(Vector3 position)
    {
        SpawnConfetti(position);
        PlayBirthdayAudio(position, false);
        ShowBirthdayMessage();
    }

    internal static bool TryReplaceMonsterSound(Sound sound)
    {
        // Returns false for a null sound, an unregistered sound, or one whose transform has been
        // destroyed, so the caller's original Play goes ahead.
        if (sound == null || !MonsterSounds.TryGetValue(sound, out var location) || !location) return false;
        PlayBirthdayAudio(location.position, true);
        return true;
    }

    internal static void RegisterGnomeSounds(EnemyGnome gnome)
    {
        RegisterSound(gnome.soundHurt, gnome.transform);
        RegisterSound(gnome.soundDeath, gnome.transform);
        // May register the animation sounds a second time if the anim's own Awake patch also runs;
        // the dictionary simply overwrites the entries.
        if (gnome.enemyGnomeAnim) RegisterGnomeAnimSounds(gnome.enemyGnomeAnim);
    }

    internal static void RegisterGnomeAnimSounds(EnemyGnomeAnim anim)
    {
        RegisterSound(anim.soundNotice, anim.transform);
        RegisterSound(anim.soundPickaxeTell, anim.transform);
    }

    internal static void RegisterHeadGrabberSounds(EnemyHeadGrabberAnim anim)
    {
        RegisterSound(anim.soundNotice, anim.transform);
        RegisterSound(anim.soundNoticeGlobal, anim.transform);
        RegisterSound(anim.soundAttackSwipe, anim.transform);
    }

    static void RegisterSound(Sound sound, Transform location)
    {
        // Null sounds and destroyed transforms are ignored; the indexer replaces any earlier
        // mapping.
        if (sound != null && location) MonsterSounds[sound] = location;
    }

    static void SpawnConfetti(Vector3 position)
    {
        var go = new GameObject("JalvoLia_Confetti");
        // Starts 1.6 units above the given position.
        go.transform.position = position + Vector3.up * 1.6f;
        var ps = go.AddComponent<ParticleSystem>();

        var main = ps.main;
        main.duration = 1.4f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(3.2f, 6.0f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(5.0f, 13.0f);
        main.startSize3D = true;
        main.startSizeX = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
        main.startSizeY = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
        main.startSizeZ = new ParticleSystem.MinMaxCurve(0.015f, 0.035f);
        main.startRotation3D = true;
        // Random start angles from 0 up to about 2π radians, a full turn on each axis.
        main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        main.gravityModifier = 0.9f;
        main.maxParticles = 900;

        var gradient = new Gradient();
        gradient.SetKeys(
            new[] {
                new GradientColorKey(new Color(1f,0.08f,0.24f), 0f),
                new GradientColorKey(new Color(1f,0.62f,0.04f), .2f),
                new GradientColorKey(new Color(1f,0.95f,0.16f), .4f),
                new GradientColorKey(new Color(0.12f,0.9f,0.54f), .6f),
                new GradientColorKey(new Color(0.08f,0.65f,1f), .8f),
                new GradientColorKey(new Color(0.68f,0.16f,1f), 1f)
            },
            new[] { new GradientAlphaKey(1,0), new GradientAlphaKey(1,.78f), new GradientAlphaKey(0,1) }
        );
        // Tonos aleatorios tomados del arcoíris.
        main.startColor = new ParticleSystem.MinMaxGradient(gradient) { mode = ParticleSystemGradientMode.RandomColor };

        var emission = ps.emission;
        // A single burst of 700 particles at time zero, within the 900 particle cap.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 700) });

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 58f;
        shape.radius = 0.8f;

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        // If the shader is not found, the renderer keeps its default material.
        var shader = Shader.Find("Particles/Standard Unlit");
        if (shader != null)
            renderer.material = new Material(shader);

        ps.Play();
        // Eight seconds covers the 1.4 second duration plus the 6 second maximum lifetime, 7.4
        // seconds in total.
        Destroy(go, 8f);
    }

    static void PlayBirthdayAudio(Vector3 position, bool monsterSound)
    {
        var clip = BirthdayAudio != null ? BirthdayAudio : _fallbackHorn;
        if (!clip) return;
        var source = new GameObject(monsterSound ? "JalvoLia_MonsterBirthdaySound" : "JalvoLia_BirthdaySound") { transform = { position = position } };
        var audio = source.AddComponent<AudioSource>();
        audio.clip = clip;
        // Monster replacements are fully 3D, so they sound from the enemy's position. Celebrations
        // are 2D and play at full volume everywhere.
        audio.spatialBlend = monsterSound ? 1f : 0f;
        audio.volume = monsterSound ? 0.82f : 1f;
        audio.pitch = monsterSound ? UnityEngine.Random.Range(1.12f, 1.42f) : 1f;
        audio.Play();
        // Lifetime is the clip length divided by pitch plus a 0.4 second margin. For example, a 2
        // second clip at pitch 1.25 lasts 1.6 seconds, so the object is destroyed after 2.0
        // seconds.
        Destroy(source, (clip.length / audio.pitch) + 0.4f);
    }

    static void ShowBirthdayMessage()
    {
        // A failure to show the banner is logged at debug level and does not stop the rest of the
        // celebration.
        try { SemiFunc.UIBigMessage("¡FELIZ CUMPLEAÑOS!", "", 24f, new Color(1f, 0.35f, 0.72f), Color.yellow); }
        catch (Exception ex) { Log.LogDebug($"No se pudo mostrar el mensaje de cumpleaños: {ex.Message}"); }
    }

    static AudioClip CreatePartyHorn()
    {
        const int sampleRate = 44100;
        const int length = 37485; // 0.85 segundos: suficiente para el clímax sin alargar la celebración.
        var samples = new float[length];
        double[] notes = { 392.0, 493.88, 587.33 }; // acorde alegre tipo matasuegras
        // Each sample sums three notes, each with two overtones, shaped by an attack ramp, a
        // release ramp and vibrato.
        for (var i = 0; i < length; i++)
        {
            var t = i / (double)sampleRate;
            // Rises from 0 to 1 over the first 1/35 second, about 29 milliseconds.
            var attack = Math.Min(1d, t * 35d);
            // Falls to 0 over the last 1/8 second. For example, at t = 0.8 the gain is 0.05 × 8 =
            // 0.4.
            var release = Math.Min(1d, (0.85f - t) * 8d);
            // Shifts the pitch by ±1.2% six times per second.
            var vibrato = 1d + 0.012d * Math.Sin(t * 2d * Math.PI * 6d);
            double value = 0d;
            foreach (var baseFrequency in notes)
            {
                var frequency = baseFrequency * vibrato;
                value += Math.Sin(Math.PI * 2d * frequency * t);
                // The second and third partials are slightly detuned from exact multiples.
                value += 0.28d * Math.Sin(Math.PI * 2d * frequency * 2.02d * t);
                value += 0.12d * Math.Sin(Math.PI * 2d * frequency * 3.01d * t);
            }
            // Each note peaks at 1 + 0.28 + 0.12 = 1.4. Dividing by three notes and scaling by
            // 0.23 keeps the peak near 0.32, well below full scale.
            samples[i] = (float)(value / notes.Length * 0.23d * attack * release);
        }
        // A mono clip that is not streamed, filled all at once by SetData.
        var clip = AudioClip.Create("JalvoLia_PartyHornFallback", length, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    void OnDestroy()
    {
        // Removes only the patches applied under this plugin's Harmony id.
        _harmony?.UnpatchSelf();
        _harmony = null;
        // The loaded and synthesized clips are destroyed and their statics cleared, so later calls
        // skip playback instead of touching destroyed clips.
        if (BirthdayAudio) Destroy(BirthdayAudio);
        if (BoomboxBirthdayAudio) Destroy(BoomboxBirthdayAudio);
        if (_fallbackHorn) Destroy(_fallbackHorn);
        MonsterSounds.Clear();
        BirthdayAudio = null;
        BoomboxBirthdayAudio = null;
        _fallbackHorn = null;
    }
}
