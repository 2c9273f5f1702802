/*
 * Halves the Weak local player's shovel hits by setting shovelHitForce to zero on every second
 * swing. The prefix passes the original force to the postfix through __state, and the postfix
 * always restores it.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace HandicappedCompany.Patches;

/// <summary>
/// Applies the Weak handicap's reduced shovel damage (hit effect only every second swing).
/// </summary>
[HarmonyPatch(typeof(Shovel))]
internal static class ShovelPatch
{
    /// <summary>
    /// Reads the shovel's private previousPlayerHeldBy field to tell who made the swing.
    /// </summary>
    private static readonly AccessTools.FieldRef<Shovel, PlayerControllerB> PreviousPlayerHeldByRef =
        AccessTools.FieldRefAccess<Shovel, PlayerControllerB>("previousPlayerHeldBy");

    [HarmonyPatch("HitShovel")]
    [HarmonyPrefix]
    private static void HitShovelPrefix(Shovel __instance, bool cancel, out int __state)
    {
        // Captured before any early return so the postfix can always restore the force.
        __state = __instance.shovelHitForce;

        var state = HandicapState.Instance;
        if (cancel || !state.IsActive(HandicapType.Weak))
            return;

        if (!HandicapState.IsLocalPlayer(PreviousPlayerHeldByRef(__instance)))
            return;

        // Other code can read this flag while the swing is in progress; the postfix clears it.
        state.IsWeakLocalShovelSwinging = true;
        state.WeakShovelSwingCount++;

        // Swing 1 hits normally, swing 2 has zero force, swing 3 hits normally, and so on.
        if (state.WeakShovelSwingCount % 2 == 0)
            __instance.shovelHitForce = 0;
    }

    [HarmonyPatch("HitShovel")]
    [HarmonyPostfix]
    private static void HitShovelPostfix(Shovel __instance, int __state)
    {
        // Restored after every call, including cancelled ones.
        __instance.shovelHitForce = __state;
        HandicapState.Instance.IsWeakLocalShovelSwinging = false;
    }
}
