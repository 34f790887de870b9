using HarmonyLib;

namespace JalvoLia.MoneyRush;

[HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.StartRoundLogic))]
static class MoneyRushRoundStartPatch {
    /// <summary>
    /// A Postfix, so the mode chosen for the next level starts once the game has begun the round.
    /// </summary>
    static void Postfix() => MoneyRushSession.Instance?.OnRoundInitialized();
}

[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.ButtonPress))]
static class MoneyRushExtractionButtonLockPatch {
    /// <summary>
    /// Returning false skips the press: players cannot press the original extraction points during a
    /// match, while the session's own presses at its start go through.
    /// </summary>
    static bool Prefix() => !MoneyRushSession.IsActive || MoneyRushSession.AllowMoneyRushButtonPress;
}

[HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
static class MoneyRushFriendlyFirePatch {
    /// <summary>
    /// The attacker is the avatar that last held the object the collider belongs to; returning false
    /// skips the hurt.
    /// </summary>
    static bool Prefix(HurtCollider __instance, PlayerAvatar _player) {
        var session = MoneyRushSession.Instance;
        if (session == null) return true;
        var grab = __instance.GetComponentInParent<PhysGrabObject>();
        var attacker = grab ? MoneyRushSession.LastGrabberField?.GetValue(grab) as PlayerAvatar : null;
        return session.SameTeamDamageAllowed(attacker, _player, __instance.enemyHost);
    }
}
