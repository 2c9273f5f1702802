/*
 * Harmony patches that apply handicap effects to the HUD, the player settings and interactions,
 * all by reading HandicapState.Instance. A prefix that returns false skips the game's method, and
 * the postfixes apply the handicap again after the game's own update has run. Illiterate hides the
 * HUD every frame. Deaf and Mute overwrite settings once the game has applied them and block
 * saving. Depression randomly cancels the local player's interactions.
 */
using HarmonyLib;
using UnityEngine;

namespace HandicappedCompany.Patches
{
    [HarmonyPatch(typeof(HUDManager))]
    internal static class HUDManagerPatch
    {
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        static void UpdatePostfix(HUDManager __instance)
        {
            HandicapState state = HandicapState.Instance;
            // The HUD is hidden again on every frame, so anything that reveals it is undone on the
            // next update.
            if (state.IsActive(HandicapType.Illiterate) && state.IlliterateActive)
            {
                __instance.HideHUD(true);
            }
        }

        [HarmonyPatch("UpdateHealthUI")]
        [HarmonyPrefix]
        static bool UpdateHealthUIPrefix()
        {
            HandicapState state = HandicapState.Instance;
            // Health UI updates are skipped only while both Illiterate conditions hold.
            return !state.IsActive(HandicapType.Illiterate) || !state.IlliterateActive;
        }

        [HarmonyPatch("PingHUDElement")]
        [HarmonyPrefix]
        static bool PingHUDElementPrefix()
        {
            HandicapState state = HandicapState.Instance;
            return !state.IsActive(HandicapType.Illiterate) || !state.IlliterateActive;
        }

        // Visor scanner (radar ping): blocked while BrokenVisor.
        [HarmonyPatch("PingScan_performed")]
        [HarmonyPrefix]
        static bool PingScanPerformedPrefix()
        {
            HandicapState state = HandicapState.Instance;
            if (state.IsActive(HandicapType.BrokenVisor))
            {
                state.ShowCooldownTip("Handicapped Company", "Your visor scanner is broken!", 6f);
                // Returning false skips the scan, and the tip can show at most once every six
                // seconds.
                return false;
            }
            return true;
        }

        // Visor: looks worse than it really is — halve the health value used for the crack
        // overlay and cap it at 35, without changing the actual player health.
        [HarmonyPatch("SetCracksOnVisor")]
        [HarmonyPrefix]
        static void SetCracksOnVisorPrefix(ref float health)
        {
            if (HandicapState.Instance.IsActive(HandicapType.BrokenVisor))
            {
                // For example, 100 health draws cracks as if at 35, and 40 health draws them as if
                // at 20.
                health = Mathf.Min(health * 0.5f, 35f);
            }
        }
    }

    [HarmonyPatch(typeof(IngamePlayerSettings))]
    internal static class IngamePlayerSettingsPatch
    {
        [HarmonyPatch("SaveSettingsToPrefs")]
        [HarmonyPrefix]
        static bool SaveSettingsToPrefsPrefix()
        {
            // Blocking the save keeps the forced volume and mic values out of prefs, so
            // ResetHandicap can reload the user's real ones.
            if (HandicapState.Instance.IsSettingsLocked)
            {
                HUDManager.Instance?.DisplayTip("Handicapped Company", "You cannot save settings while Deaf or Mute!", false, false, "LC_Tip1");
                return false;
            }

            return true;
        }

        [HarmonyPatch("ChangeGamma")]
        [HarmonyPostfix]
        static void ChangeGammaPostfix()
        {
            // Runs after the game applies the user's gamma, so the Blind value is put back
            // straight away.
            if (HandicapState.Instance.IsActive(HandicapType.Blind))
            {
                HandicapState.Instance.ApplyBlindGammaOverride();
            }
        }

        [HarmonyPatch("UpdateGameToMatchSettings")]
        [HarmonyPostfix]
        static void UpdateGameToMatchSettingsPostfix(IngamePlayerSettings __instance)
        {
            HandicapState state = HandicapState.Instance;

            if (state.IsActive(HandicapType.Blind))
            {
                state.ApplyBlindGammaOverride();
            }

            if (state.IsActive(HandicapType.Deaf))
            {
                // The postfix runs after the game has applied the settings, so these forced values
                // win; only one of Deaf or Mute can be active at a time.
                __instance.ChangeMasterVolume(0);
            }
            else if (state.IsActive(HandicapType.Mute))
            {
                // The mic setting is changed only in memory, because the save patch blocks writing
                // it.
                __instance.settings.micEnabled = false;
                if (StartOfRound.Instance != null && StartOfRound.Instance.voiceChatModule != null)
                {
                    StartOfRound.Instance.voiceChatModule.IsMuted = true;
                }
            }
        }
    }

    // Depression: refuse interactions with a random chance (local player only).
    [HarmonyPatch(typeof(InteractTrigger))]
    internal static class InteractTriggerPatch
    {
        /// <summary>
        /// Each interaction attempt is refused with this chance, rolled on its own.
        /// </summary>
        private const double DepressionRefuseChance = 0.35;

        // InteractTriggerPatch — refuse interactions while Depression is active.
        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        static bool InteractPrefix(Transform playerTransform)
        {
            HandicapState state = HandicapState.Instance;
            if (!state.IsActive(HandicapType.Depression))
            {
                return true;
            }

            GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || localPlayer.isPlayerDead)
            {
                return true;
            }

            // Interactions by other players pass through unchanged.
            if (playerTransform != localPlayer.thisPlayerBody)
            {
                return true;
            }

            // For example, a roll of 0.2 refuses the attempt and 0.5 lets it through, so about a
            // third of attempts fail.
            if (state.Rng.NextDouble() < DepressionRefuseChance)
            {
                return false;
            }

            return true;
        }
    }
}
