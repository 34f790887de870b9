// Stand-in for the game's own types that the plug-in uses (global namespace, as the game names them).
// Each does what the plug-in and the host need of it and no more; a method that a Harmony patch
// targets is not inlined, so the patch always takes effect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    internal List<GameObject> extractionPointList = new();
    internal ExtractionPoint extractionPointCurrent;
    internal bool extractionPointActive;
    public int haulGoal;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The round start that the game runs when a level begins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoundLogic(int value) => haulGoal = value;
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Complete }

    public State currentState;
    public bool isShop, taxReturn;
    bool stateStart;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonPress()
    {
        StateSet(State.Active);
        if (!RoundDirector.instance) return;
        RoundDirector.instance.extractionPointActive = true;
        RoundDirector.instance.extractionPointCurrent = this;
    }

    /// <summary>Back at Idle, no extraction point is active any more.</summary>
    void StateSet(State state)
    {
        currentState = state;
        stateStart = true;
        if (state == State.Idle && RoundDirector.instance) RoundDirector.instance.extractionPointActive = false;
    }

    void Update()
    {
        if (currentState == State.Complete) StateComplete();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateComplete() => stateStart = false;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    float dollarValueCurrent;
    bool dollarValueSet;

    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public Rigidbody rb;
    PlayerAvatar lastPlayerGrabbing;

    void Awake() => rb = GetComponent<Rigidbody>();

    public void Grab(PlayerAvatar player) => (grabbed, lastPlayerGrabbing) = (true, player);
    public void Release() => grabbed = false;
    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public int health = 100;

    void OnDestroy() { if (instance == this) instance = null; }

    public void Spawn(Vector3 position, Quaternion rotation, bool fromMoneyRush) => transform.SetPositionAndRotation(position, rotation);
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    float disableAimingTimer;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void DisableAiming(float time) => disableAimingTimer = time;
}

public static class SemiFunc
{
    static string _bigMessage;
    static float _bigMessageUntil;

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static bool RunIsLevel() => RoundDirector.instance;

    /// <summary>The big message shows for three seconds.</summary>
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash)
    {
        Console.WriteLine("big message: " + message);
        (_bigMessage, _bigMessageUntil) = (message, Time.unscaledTime + 3f);
    }

    public static string BigMessageShowing => Time.unscaledTime < _bigMessageUntil ? _bigMessage : null;
}

public class StartRoom : MonoBehaviour { }

[Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public AudioSource Source;
    bool AudioInfoFetched;

    /// <summary>Plays one of its clips at that position through its AudioSource.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(Vector3 position)
    {
        if (Sounds == null || Sounds.Length == 0 || !Source) return;
        AudioInfoFetched = true;
        Source.transform.position = position;
        Source.clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        Source.Play();
    }
}

public class ValuableBoombox : MonoBehaviour
{
    public Sound soundBoomboxMusic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => soundBoomboxMusic.Play(transform.position);
}

public class Enemy : MonoBehaviour { }

public class EnemyGnome : MonoBehaviour
{
    public Sound soundHurt, soundDeath;
    public EnemyGnomeAnim enemyGnomeAnim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}

public class EnemyGnomeAnim : MonoBehaviour
{
    public Sound soundNotice, soundPickaxeTell;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}

public class EnemyHeadGrabberAnim : MonoBehaviour
{
    public Sound soundNotice, soundNoticeGlobal, soundAttackSwipe;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}

public class HurtCollider : MonoBehaviour
{
    public Enemy enemyHost;
    public int playerDamage = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayerHurt(PlayerAvatar _player) => _player.health -= playerDamage;
}
