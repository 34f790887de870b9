// The example's host: it plays the part of BepInEx and the game. It loads the plug-in as BepInEx does,
// builds a level out of the game's stand-ins, runs frames of 0.1 s of game time and carries out the
// typed commands listed in Help.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using JalvoLia;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public sealed class Host : IDisposable
{
    /// <summary>
    /// Game time added per frame; wait rounds its seconds to whole frames, and most commands that
    /// change state run one frame after acting.
    /// </summary>
    const float FrameSeconds = 0.1f;
    const string Help = """
        help                         lists these commands
        key NAME                     presses that key (e.g. F8) for one frame
        click TEXT                   clicks the button with that text in the next frame
        slider N VALUE               moves the N-th slider drawn to VALUE in the next frame
        wait SECONDS                 runs frames of 0.1 s for that long
        screen                       prints what the last frame drew, and any big message showing
        objects                      lists the scene's objects
        level [N]                    loads a new level with N extraction points (2 unless said)
        room N host|client           joins a room of N players (2 to 12) as the master or a client
        leave                        leaves the room
        put V red|blue [ACTOR]       ACTOR's avatar carries valuable V into that team's zone and lets go
        press N                      a player presses extraction point N's button
        extract N [shop|tax]         extraction point N completes
        sound gnome|anim|headgrabber|boombox|other
        hurt ATTACKER|enemy VICTIM   the grabbable object last held by ATTACKER, or the enemy, hits VICTIM
        recv EVENT FROM ARGS...      a Money Rush event arrives from actor FROM:
                                     Start RED BLUE SECONDS | Score KEY TEAM VALUE ACTOR |
                                     Clock SECONDS RED BLUE REDITEMS BLUEITEMS | End WINNER | Stop |
                                     TeamRequest TEAM | TeamUpdate ACTOR TEAM
        quit                         unloads the plug-in and ends
        """;

    /// <summary>
    /// Holds the Plugin; LoadLevel spares it, and destroying it in quit is what unloads the
    /// plug-in.
    /// </summary>
    readonly GameObject _manager;
    /// <summary>
    /// Points and valuables are kept in creation order, so command numbers are 1-based positions:
    /// point 1 is the one at x = 0, and valuable 1 is the one worth 1000.
    /// </summary>
    readonly List<ExtractionPoint> _points = new();
    readonly List<PhysGrabObject> _valuables = new();
    /// <summary>
    /// Rebuilt by SpawnAvatars whenever a level loads or a room is joined or left.
    /// </summary>
    readonly List<PlayerAvatar> _avatars = new();
    ValuableBoombox _boombox;
    EnemyGnome _gnome;
    EnemyHeadGrabberAnim _headGrabber;
    Sound _otherSound;
    /// <summary>
    /// _heldHurt sits on the grabbable object and has no enemy host; _enemyHurt is a child of the
    /// enemy, with enemyHost set.
    /// </summary>
    HurtCollider _heldHurt, _enemyHurt;

    /// <summary>
    /// Raised for a bad command or argument; Execute prints its message and goes on, while any
    /// other exception leaves Execute.
    /// </summary>
    sealed class Refusal(string message) : Exception(message);

    /// <summary>Loads the plug-in as BepInEx does, on a manager object that levels leave alone.</summary>
    public Host()
    {
        _manager = new GameObject("BepInEx_Manager");
        _manager.AddComponent<Plugin>();
        // A level with two extraction points exists from the start, so commands work before any
        // level command.
        LoadLevel(2);
    }

    /// <summary>Carries out one command; false once the plug-in is unloaded.</summary>
    public bool Execute(string line)
    {
        // Empty entries are dropped, so runs of spaces do not make extra words.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return true;
        // The words after the command, rejoined with single spaces; click uses this as the button
        // text and extract reads its shop or tax suffix from it.
        var rest = string.Join(' ', words[1..]);
        try
        {
            // Matching on the name and the word count together means a wrong count falls through
            // to the unknown-command message.
            switch (words[0], words.Length)
            {
                case ("help", _): Console.WriteLine(Help); break;
                case ("key", 2):
                    // Enum.TryParse is case-sensitive, so f8 is refused; None is refused as well.
                    Engine.PressKey(Enum.TryParse<KeyCode>(words[1], out var key) && key != KeyCode.None ? key : throw new Refusal("Unknown key " + words[1] + "."));
                    Frame();
                    break;
                case ("click", > 1):
                    Engine.Click(rest);
                    Frame();
                    // The click counts only if the frame drew a button with that text; otherwise
                    // it is reported.
                    if (!Engine.ClickWasDrawn) Console.WriteLine($"No button \"{rest}\" was drawn.");
                    break;
                case ("slider", 3): Engine.SetSlider(Int(words[1]), Number(words[2])); Frame(); break;
                // Frames run while more than half a frame remains, so the time rounds to whole
                // frames and float drift cannot add one: wait 1 runs 10 frames, wait 0.04 runs
                // none and wait 0.06 runs one.
                case ("wait", 2): for (var left = Number(words[1]); left > FrameSeconds / 2; left -= FrameSeconds) Frame(); break;
                case ("screen", 1): Screen(); break;
                case ("objects", 1):
                    foreach (var item in Engine.AllObjects)
                        Console.WriteLine($"{item.name} {item.transform.position} {(item.activeInHierarchy ? "active" : "inactive")}");
                    break;
                // level alone gives two points; level 0 gives none and a haul goal of 0.
                case ("level", <= 2): LoadLevel(words.Length == 2 ? Int(words[1]) : 2); break;
                case ("room", 3) when words[2] is "host" or "client":
                    var players = Int(words[1]);
                    if (players is < 2 or > 12) throw new Refusal("A room holds 2 to 12 players.");
                    // host joins with actor number 1 and client with 2, which LocalActor then
                    // reads back.
                    PhotonNetwork.JoinRoom(players, words[2] == "host" ? 1 : 2);
                    // The avatars are rebuilt so there is one per player in the new room.
                    SpawnAvatars();
                    Console.WriteLine($"In a room of {players} as actor {PhotonNetwork.LocalPlayer.ActorNumber} ({words[2]}).");
                    break;
                // After leaving, SpawnAvatars falls back to the single offline avatar of actor 1.
                case ("leave", 1): PhotonNetwork.LeaveRoom(); SpawnAvatars(); break;
                // Without ACTOR, the local player carries the valuable, which is actor 1 offline.
                case ("put", 3 or 4) when words[2] is "red" or "blue": Put(Int(words[1]), words[2], words.Length == 4 ? Int(words[3]) : LocalActor); break;
                case ("press", 2):
                    var pressed = Point(words[1]);
                    pressed.ButtonPress();
                    Console.WriteLine($"Extraction point {words[1]}: {pressed.currentState}");
                    break;
                case ("extract", 2 or 3):
                    var point = Point(words[1]);
                    // Both flags come from the last word: extract 2 tax gives rest "2 tax", so
                    // taxReturn is set and isShop cleared, while extract 2 clears both.
                    point.isShop = rest.EndsWith(" shop");
                    point.taxReturn = rest.EndsWith(" tax");
                    // StateSet is private, so it is reached by reflection; the frame after it lets
                    // Update see Complete and run StateComplete.
                    AccessTools.Method(typeof(ExtractionPoint), "StateSet").Invoke(point, [ExtractionPoint.State.Complete]);
                    Frame();
                    break;
                case ("sound", 2): PlaySound(words[1]); break;
                case ("hurt", 3): Hurt(words[1], Int(words[2])); break;
                // FROM is words[2] and the event's arguments start at words[3]; the frame after
                // lets the plug-in act on the event.
                case ("recv", >= 3): Receive(words[1], Int(words[2]), words[3..]); Frame(); break;
                case ("quit", 1):
                    // Destroying the manager takes the Plugin with it, and the following frame
                    // lets that destruction play out before the report.
                    Object.DestroyImmediate(_manager);
                    Frame();
                    Console.WriteLine("Plug-in unloaded.");
                    return false;
                default: Console.WriteLine($"Unknown command \"{line.Trim()}\"; help lists the commands."); break;
            }
        }
        catch (Refusal refusal) { Console.WriteLine(refusal.Message); }
        return true;
    }

    /// <summary>Unloads the plug-in if it is still loaded, then clears the world and leaves any room.</summary>
    public void Dispose()
    {
        // A destroyed GameObject tests false, so quit runs only while the plug-in is still loaded.
        if (_manager) Execute("quit");
        // Everything still left is destroyed before the room is left, the manager included if quit
        // has not already removed it.
        foreach (var item in Engine.AllObjects) Object.DestroyImmediate(item);
        PhotonNetwork.LeaveRoom();
    }

    static void Frame() => Engine.Step(FrameSeconds);

    /// <summary>
    /// Offline there is one avatar, and it counts as actor 1.
    /// </summary>
    static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 1;

    /// <summary>
    /// The invariant culture makes 1.5 parse the same on every machine; Int refuses it, while
    /// Number accepts it.
    /// </summary>
    static int Int(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : throw new Refusal($"\"{text}\" is not a whole number.");

    static float Number(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new Refusal($"\"{text}\" is not a number.");

    /// <summary>
    /// Numbers are 1-based: extract 0 asks for index -1, so ElementAtOrDefault gives null and the
    /// command is refused, as it is for a destroyed point.
    /// </summary>
    ExtractionPoint Point(string number) => _points.ElementAtOrDefault(Int(number) - 1) is { } point && point ? point : throw new Refusal($"No extraction point {number}.");

    /// <summary>
    /// An avatar without a view counts as actor 1, since offline avatars have none.
    /// </summary>
    PlayerAvatar Avatar(int actor) =>
        _avatars.FirstOrDefault(avatar => avatar && (avatar.photonView ? avatar.photonView.OwnerActorNr : 1) == actor) ?? throw new Refusal($"No avatar for actor {actor}.");

    static void Screen()
    {
        foreach (var text in Engine.LastFrame) Console.WriteLine(text);
        // Printed only while SemiFunc still reports the message as showing.
        if (SemiFunc.BigMessageShowing is { } message) Console.WriteLine("big message: " + message);
    }

    /// <summary>
    /// The level: a floor whose top is at y = 0, the extraction points 30 apart, the truck, the avatars,
    /// five valuables worth 1000 to 5000, a boombox, a gnome, a head grabber, an enemy with its attack,
    /// a grabbable object that hurts, and a sound that nothing registers. Then the round starts.
    /// </summary>
    void LoadLevel(int extractionPoints)
    {
        // Only root objects are destroyed, because children go with their parents; the manager is
        // kept so the plug-in survives the reload.
        foreach (var item in Engine.AllObjects.Where(item => item.transform.parent is null && item != _manager)) Object.DestroyImmediate(item);
        _points.Clear();
        _valuables.Clear();
        // A box 1 unit thick, centred at y = -0.5, so its top is at y = 0.
        Spawn("Floor", new Vector3(0, -0.5f, 0)).AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
        // The directors come first; GameDirector must exist before SpawnAvatars so that its
        // PlayerList gets filled.
        Spawn("GameDirector", Vector3.zero).AddComponent<GameDirector>();
        Spawn("InputManager", Vector3.zero).AddComponent<InputManager>();
        var round = Spawn("RoundDirector", Vector3.zero).AddComponent<RoundDirector>();
        // Point N stands at x = (N - 1) * 30, z = 20: with three points, x is 0, 30 and 60.
        for (var number = 1; number <= extractionPoints; number++)
            _points.Add(Spawn("ExtractionPoint " + number, new Vector3((number - 1) * 30f, 0, 20f)).AddComponent<ExtractionPoint>());
        // The round director's private list takes the points' GameObjects and is set by
        // reflection.
        AccessTools.Field(typeof(RoundDirector), "extractionPointList").SetValue(round, _points.Select(static point => point.gameObject).ToList());
        var truck = Primitive("Truck", new Vector3(0, 1, -15));
        truck.AddComponent<StartRoom>();
        SpawnAvatars();
        // Valuable N lies at x = 3N, z = -5 and is worth N * 1000; its view ID of 100 + N stays
        // clear of the avatars' actor * 1000 + 1.
        for (var number = 1; number <= 5; number++)
        {
            var valuable = Primitive("Valuable " + number, new Vector3(number * 3f, 0.25f, -5f));
            valuable.transform.localScale = Vector3.one * 0.5f;
            valuable.AddComponent<PhotonView>().ViewID = 100 + number;
            valuable.AddComponent<ValuableObject>().dollarValueOriginal = number * 1000;
            // Primitive has already added the Rigidbody, which PhysGrabObject's Awake picks up as
            // rb.
            _valuables.Add(valuable.AddComponent<PhysGrabObject>());
        }
        var boombox = Spawn("Boombox", new Vector3(-5, 0.3f, 5));
        _boombox = boombox.AddComponent<ValuableBoombox>();
        _boombox.soundBoomboxMusic = MakeSound(boombox, "BoomboxMusic");
        // Enemies are built inactive, so that their Awake sees their sounds, as in a loaded prefab.
        var gnome = Spawn("Gnome", new Vector3(10, 0, 10));
        // Deactivated before AddComponent, so Awake waits until the sounds are assigned.
        gnome.SetActive(false);
        _gnome = gnome.AddComponent<EnemyGnome>();
        (_gnome.soundHurt, _gnome.soundDeath) = (MakeSound(gnome, "GnomeHurt"), MakeSound(gnome, "GnomeDeath"));
        // The animator is a child of the inactive gnome, so its Awake waits as well.
        var gnomeAnim = Spawn("GnomeAnim", gnome.transform.position, gnome);
        _gnome.enemyGnomeAnim = gnomeAnim.AddComponent<EnemyGnomeAnim>();
        (_gnome.enemyGnomeAnim.soundNotice, _gnome.enemyGnomeAnim.soundPickaxeTell) = (MakeSound(gnomeAnim, "GnomeNotice"), MakeSound(gnomeAnim, "GnomePickaxeTell"));
        // Activation runs both Awake methods with every sound in place.
        gnome.SetActive(true);
        var headGrabber = Spawn("HeadGrabber", new Vector3(20, 0, 10));
        headGrabber.SetActive(false);
        _headGrabber = headGrabber.AddComponent<EnemyHeadGrabberAnim>();
        (_headGrabber.soundNotice, _headGrabber.soundNoticeGlobal, _headGrabber.soundAttackSwipe) =
            (MakeSound(headGrabber, "HeadGrabberNotice"), MakeSound(headGrabber, "HeadGrabberNoticeGlobal"), MakeSound(headGrabber, "HeadGrabberAttackSwipe"));
        headGrabber.SetActive(true);
        _otherSound = MakeSound(Spawn("Ambience", new Vector3(0, 3, 0)), "Ambience");
        var enemy = Spawn("Enemy", new Vector3(-10, 0, 10));
        // The attack collider is a child of the enemy, and its enemyHost is the enemy component.
        _enemyHurt = Spawn("EnemyAttack", enemy.transform.position, enemy).AddComponent<HurtCollider>();
        _enemyHurt.enemyHost = enemy.AddComponent<Enemy>();
        var held = Primitive("Grabbable", new Vector3(-3, 0.25f, -5));
        held.AddComponent<PhysGrabObject>();
        // This collider has no enemy host; Hurt uses it for hits by the object a player last held.
        _heldHurt = held.AddComponent<HurtCollider>();
        // Started only once everything is built; the haul goal is 1000 per point, so 2000 for two
        // points.
        round.StartRoundLogic(extractionPoints * 1000);
        // One frame lets the new objects start, so the boombox begins its music.
        Frame();
    }

    /// <summary>One avatar offline; in a room one per player, each with a view owned by its actor.</summary>
    void SpawnAvatars()
    {
        // Avatars that are already destroyed, as after a level load, test false and are skipped.
        foreach (var avatar in _avatars) if (avatar) Object.DestroyImmediate(avatar.gameObject);
        _avatars.Clear();
        // In a room there is one avatar per player in the player list; offline there is one, for
        // actor 1.
        foreach (var actor in PhotonNetwork.InRoom ? PhotonNetwork.PlayerList.Select(static player => player.ActorNumber) : [1])
        {
            // Avatars stand 2 apart along x: actor 3's is at x = 6.
            var body = Spawn("Avatar " + actor, new Vector3(actor * 2f, 1f, -10f));
            var avatar = body.AddComponent<PlayerAvatar>();
            if (PhotonNetwork.InRoom)
            {
                // Only in a room does an avatar get a view; it is owned by its actor and has ID
                // actor * 1000 + 1, so 2001 for actor 2.
                avatar.photonView = body.AddComponent<PhotonView>();
                (avatar.photonView.OwnerActorNr, avatar.photonView.ViewID) = (actor, actor * 1000 + 1);
            }
            // The local actor's avatar becomes PlayerAvatar.instance, which
            // SemiFunc.PlayerAvatarLocal returns.
            if (actor == LocalActor) PlayerAvatar.instance = avatar;
            _avatars.Add(avatar);
        }
        // GameDirector gets its own copy of the list.
        if (GameDirector.instance) GameDirector.instance.PlayerList = _avatars.ToList();
    }

    static GameObject Spawn(string name, Vector3 position, GameObject parent = null)
    {
        var item = new GameObject(name);
        // The local position is not kept on parenting, and the world position is set afterwards,
        // so the position given is always in world space.
        if (parent) item.transform.SetParent(parent.transform, false);
        item.transform.position = position;
        return item;
    }

    static GameObject Primitive(string name, Vector3 position)
    {
        var item = GameObject.CreatePrimitive(PrimitiveType.Cube);
        item.name = name;
        item.transform.position = position;
        // Each cube gets a Rigidbody, so the physics objects built on it find one.
        item.AddComponent<Rigidbody>();
        return item;
    }

    /// <summary>A sound with a one-second clip of its own, played through its own source.</summary>
    static Sound MakeSound(GameObject owner, string clipName) => new()
    {
        Sounds = [AudioClip.Create(clipName, 44100, 1, 44100, false)],
        Source = Spawn("Sound " + clipName, owner.transform.position, owner).AddComponent<AudioSource>()
    };

    void Put(int number, string team, int actor)
    {
        // Valuables are 1-based; a missing or destroyed valuable is refused.
        var grab = _valuables.ElementAtOrDefault(number - 1) is { } found && found ? found : throw new Refusal($"No valuable {number}.");
        var zoneName = team == "red" ? "MoneyRush_Red_Extraction" : "MoneyRush_Blue_Extraction";
        // The host does not build the team zones; it finds them by name, so put is refused until
        // they exist.
        var zone = Engine.AllObjects.FirstOrDefault(item => item.name == zoneName) ?? throw new Refusal($"No {team} zone.");
        // Grabbing through the avatar records it as the last grabber; the valuable is then moved
        // 0.5 above the zone, stopped and released.
        grab.Grab(Avatar(actor));
        grab.transform.position = zone.transform.position + Vector3.up * 0.5f;
        grab.rb.linearVelocity = Vector3.zero;
        grab.Release();
        Console.WriteLine($"Valuable {number} lies still in the {team} zone.");
    }

    void PlaySound(string name)
    {
        // Each sound plays at its owner's position, except the ambience, which plays at its own
        // source.
        var (sound, source) = name switch
        {
            "gnome" => (_gnome.soundHurt, _gnome.transform),
            "anim" => (_gnome.enemyGnomeAnim.soundNotice, _gnome.enemyGnomeAnim.transform),
            "headgrabber" => (_headGrabber.soundAttackSwipe, _headGrabber.transform),
            "boombox" => (_boombox.soundBoomboxMusic, _boombox.transform),
            "other" => (_otherSound, _otherSound.Source.transform),
            _ => throw new Refusal($"No sound \"{name}\".")
        };
        sound.Play(source.position);
    }

    void Hurt(string attacker, int victimActor)
    {
        var victim = Avatar(victimActor);
        var collider = _enemyHurt;
        if (attacker != "enemy")
        {
            // For a player attacker, grabbing and releasing the object makes that actor the last
            // to hold it, and the hit then goes through its collider.
            var grab = _heldHurt.GetComponent<PhysGrabObject>();
            grab.Grab(Avatar(Int(attacker)));
            grab.Release();
            collider = _heldHurt;
        }
        // PlayerHurt is private, so it is invoked by reflection; the victim's health is read
        // afterwards.
        AccessTools.Method(typeof(HurtCollider), "PlayerHurt").Invoke(collider, [victim]);
        Console.WriteLine($"Player {victimActor} health: {victim.health}");
    }

    /// <summary>Builds the payload the way the plug-in's sender lays it out; Start's bases are the first two extraction points.</summary>
    void Receive(string name, int from, string[] args)
    {
        // The argument count for each event, or -1 for an unknown name; both lead to the same
        // refusal.
        var needed = name switch { "Start" => 3, "Score" => 4, "Clock" => 5, "End" or "TeamRequest" => 1, "TeamUpdate" => 2, "Stop" => 0, _ => -1 };
        if (needed < 0 || args.Length != needed) throw new Refusal($"recv {name} takes {(needed < 0 ? "a known event" : needed + " arguments")}; help lists them.");
        object payload;
        if (name == "Start")
        {
            if (_points.Count < 2) throw new Refusal("Start needs two extraction points.");
            var (red, blue) = (_points[0].transform.position, _points[1].transform.position);
            // Eleven items: the red and blue actor lists, the red and then the blue base position
            // as x, y, z, the seconds, false and the sender; recv Start 2 1 2 60 gives [1], [2]
            // and 60 s.
            payload = new object[] { Actors(args[0]), Actors(args[1]), red.x, red.y, red.z, blue.x, blue.y, blue.z, Int(args[2]), false, from };
        }
        else payload = name == "Stop" ? null : args.Select(Int).Cast<object>().Concat(name == "Score" ? [1] : []).ToArray();
        NetworkedEvent.Receive("JalvoLia.MoneyRush." + name, from, payload);
    }

    /// <summary>
    /// Comma-separated actor numbers; empty entries are dropped, so 1,,3 gives [1, 3].
    /// </summary>
    static int[] Actors(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Int).ToArray();
}
