/*
 * Rolls at most one handicap per round when a client receives a new level, applies its side
 * effects, and clears it when the game ends, the round manager is destroyed, or the local player
 * dies or starts spectating. All handlers share HandicapState.Instance. The roll sets
 * HandicapRolledThisRound so repeat calls in the same round do nothing, and it saves the result
 * keyed by seed and level so a reconnect can reapply it. ActivateHandicap is the single place
 * where a chosen HandicapType becomes game effects. Mute is re-enforced every frame from
 * StartOfRound.Update, and an Illiterate round leaves a flag that later reveals the HUD.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;

namespace HandicappedCompany.Patches;

/// <summary>
/// Handles handicap rolling on new levels and round/lifecycle events.
/// </summary>
[HarmonyPatch]
internal static class RoundLifecyclePatch
{
    /// <summary>
    /// Used as the header of every tip this class shows.
    /// </summary>
    private const string Title = "Handicapped Company";

    /// <summary>
    /// Runs on each client after the level RPC, so every player rolls their own handicap locally
    /// with the shared state's Rng.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewLevelClientRpc))]
    [HarmonyPostfix]
    private static void OnNewLevelGenerated(RoundManager __instance, int randomSeed, int levelID)
    {
        var state = HandicapState.Instance;
        // After a roll or a safe-level skip in this round, later calls return without touching the
        // state.
        if (state.HandicapRolledThisRound)
            return;

        // Clears any leftover handicap and its rejoin record so the new roll starts from None.
        state.ResetHandicap(clearSavedRejoin: true);

        // Prefers the level table entry for levelID and falls back to the round manager's current
        // level when the table is missing or the index is out of range, for example levelID -1.
        // The result may be null, and then the safe-level check below is skipped and rolling goes
        // ahead.
        var level = StartOfRound.Instance != null && StartOfRound.Instance.levels != null
                    && levelID >= 0 && levelID < StartOfRound.Instance.levels.Length
            ? StartOfRound.Instance.levels[levelID]
            : __instance != null ? __instance.currentLevel : null;

        // Levels that spawn no enemies or scrap, and the company building, never get a handicap.
        if (level != null && (!level.spawnEnemiesAndScrap || level.sceneName == "CompanyBuilding"))
        {
            // Marking the round as rolled stops later calls in this round from re-checking the
            // level. No rejoin entry is saved, so a reconnect finds nothing to restore.
            state.HandicapRolledThisRound = true;
            state.Log?.LogInfo($"Skipping handicap on Company/safe level: {level.PlanetName}");
            return;
        }
        // Runs before AvailableHandicaps and the config entries below are read.
        state.ReloadConfig(true);

        // Works on a copy so the removals below leave the state's own list unchanged.
        var available = new List<HandicapType>(state.AvailableHandicaps);

        // Counts as solo when StartOfRound is missing or reports zero or fewer connected players.
        bool isSolo = StartOfRound.Instance == null || StartOfRound.Instance.connectedPlayersAmount <= 0;
        // Treated as mic off when the settings object is missing.
        bool micEnabled = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.settings.micEnabled;

        // Mute is dropped if either rule blocks it. For example, a solo player whose config
        // disallows Mute when solo loses Mute even with the mic on.
        if ((isSolo && !state.AllowMuteWhenSoloConfig.Value) ||
            (!micEnabled && !state.AllowMuteWhileMutedConfig.Value))
        {
            available.Remove(HandicapType.Mute);
        }
        // Talkative depends on the mic, so it is dropped when the mic is off unless the config
        // allows it.
        if (!micEnabled && !state.AllowTalkativeWhileMutedConfig.Value)
        {
            available.Remove(HandicapType.Talkative);
        }
        // Introvert and Extrovert both depend on other players, so they are removed together.
        if (isSolo && !state.AllowVertsWhenSoloConfig.Value)
        {
            available.Remove(HandicapType.Introvert);
            available.Remove(HandicapType.Extrovert);
        }

        // Set before the chance roll so a failed roll also counts as this round's result.
        state.HandicapRolledThisRound = true;

        // Next(0, 100) gives 0 to 99, so a chance of 25 passes on 0 to 24 (25 percent odds). A
        // chance of 0 never passes and 100 always does.
        int chance = Mathf.Clamp(state.HandicapChanceConfig.Value, 0, 100);

        // Failed chance roll — no handicap this round
        if (available.Count == 0 || state.Rng.Next(0, 100) >= chance)
        {
            // Saving None lets a rejoin in this round see that the roll already happened and not
            // roll again.
            state.SaveRejoinHandicap(randomSeed, levelID, HandicapType.None);
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip(Title, "You're not handicapped!\nYou got lucky, at least for now...");
            return;
        }

        // Uniform pick among the handicaps that survived the filters.
        var selected = available[state.Rng.Next(0, available.Count)];
        // Saved before activation so the rejoin record exists even if activation has no effect.
        state.SaveRejoinHandicap(randomSeed, levelID, selected);
        ActivateHandicap(__instance, selected, isRejoinRestore: false);
    }

    /// <summary>
    /// Applies the activation side effects for a handicap. Shared by normal round start
    /// and MidMatchReconnect restore path (isRejoinRestore=true suppresses launch-only delays/chat).
    /// </summary>
    internal static void ActivateHandicap(RoundManager roundManager, HandicapType handicap, bool isRejoinRestore)
    {
        var state = HandicapState.Instance;
        var localPlayer = GameNetworkManager.Instance?.localPlayerController;

        // Set first so coroutines, per-frame patches and IsActive checks see the new handicap.
        state.ActiveHandicap = handicap;

        switch (handicap)
        {
            case HandicapType.Blind:
                state.ApplyBlindGammaOverride();
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Blind!\nYou can still see, but barely... Good luck!", true);
                break;

            case HandicapType.Deaf:
                // Drops master volume to zero through the game's own settings object.
                IngamePlayerSettings.Instance?.ChangeMasterVolume(0);
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Deaf!\nI would put sound here, but you can't hear it.", true);
                break;

            case HandicapType.Mute:
                if (IngamePlayerSettings.Instance != null)
                {
                    // The setting is turned off and pushed to the game, and the voice module is
                    // also muted directly. OnStartOfRoundUpdate keeps re-applying the mute every
                    // frame.
                    IngamePlayerSettings.Instance.settings.micEnabled = false;
                    IngamePlayerSettings.Instance.UpdateGameToMatchSettings();
                }
                if (StartOfRound.Instance != null && StartOfRound.Instance.voiceChatModule != null)
                    StartOfRound.Instance.voiceChatModule.IsMuted = true;
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Mute!\nYou watch on in silence.", true);
                break;

            case HandicapType.NoLegs:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title,
                        "You have No Legs!\nYou can only move by jumping.\nWeight affects you less, but two-handed items stop you from jumping.",
                        true);
                break;

            case HandicapType.Illiterate:
                // The tip shows at once, and the coroutine raises IlliterateActive four seconds
                // later. Without a round manager to run the coroutine, the flag is raised
                // immediately.
                if (roundManager != null)
                    roundManager.StartCoroutine(EnableIlliterateDelayed());
                else
                    state.IlliterateActive = true;
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Illiterate!\nYou can't see UI or use the Terminal.\nSay goodbye to this tip!", true);
                break;

            case HandicapType.Introvert:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're an Introvert!\nStay away from people or you'll go insane and take damage!", true);
                break;

            case HandicapType.Extrovert:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're an Extrovert!\nStay near people or you'll go insane and take damage!", true);
                break;

            case HandicapType.Weighty:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Weighty!\nYou're carrying a lot of extra weight.", true);
                break;

            case HandicapType.Weak:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Weak!\nYou can't pick up two-handed items, and your shovel deals less damage.", true);
                break;

            case HandicapType.Paranoid:
                // The timer is reset before the next hallucination is scheduled, so the schedule
                // starts from zero.
                state.HallucinationTimer = 0f;
                state.ScheduleNextHallucination();
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Paranoid!\nFear damages you, and you'll hear things that aren't there...", true);
                break;

            case HandicapType.Hyperactive:
                // Stands the player up at once because this handicap forbids crouching.
                if (localPlayer != null) localPlayer.Crouch(false);
                // The delayed grace-period tip is shown only on a fresh round and never on a
                // rejoin restore.
                if (!isRejoinRestore && roundManager != null)
                    roundManager.StartCoroutine(ShowHyperactiveGraceTip());
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Hyperactive!\nYou can't crouch and must keep moving once the ship lands!", true);
                break;

            case HandicapType.Talkative:
                // Sets the starting speed on every activation, so a restore also begins from this
                // value.
                state.TalkativeCurrentSpeed = HandicapState.VanillaMovementSpeed;
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Talkative!\nTalking controls your movement speed — stay loud to move!", true);
                break;

            case HandicapType.Drunk:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Drunk!\nTry walking in a straight line.", true);
                break;

            case HandicapType.Butterfingers:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You have Butterfingers!\nJumping, getting scared, or taking damage might make you drop your item!", true);
                break;

            case HandicapType.Narcoleptic:
                // The overlay is created before the first episode is scheduled.
                NarcolepsyOverlay.EnsureCreated();
                state.ScheduleNextNarcolepsyEpisode();
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You're Narcoleptic!\nYou'll randomly fall asleep for a few seconds. Taking damage wakes you up.", true);
                break;

            case HandicapType.BrokenVisor:
                if (HUDManager.Instance != null && localPlayer != null)
                    HUDManager.Instance.SetCracksOnVisor(localPlayer.health);
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You have a Broken Visor!\nYour scanner doesn't work and your visor is cracked.", true);
                break;

            case HandicapType.Lobotomy:
                state.ScheduleNextLobotomyFlash();
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You got a Lobotomy!\nYour vision will randomly flash out.", true);
                break;

            case HandicapType.Depression:
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(Title, "You have Depression!\nSometimes you just refuse to pick things up or interact.", true);
                break;
        }

        string displayName = handicap.GetDisplayName();
        state.Log?.LogInfo(isRejoinRestore
            ? $"Restored handicap after rejoin: {displayName}"
            : $"Assigned handicap for round: {displayName}");

        // Restores skip the chat announcement, and it is also skipped when the HUD or local player
        // is missing.
        if (isRejoinRestore || HUDManager.Instance == null || localPlayer == null)
            return;

        // 0 sends the full sentence, 1 sends only the name, and any other value sends nothing.
        int announce = state.ChatAnnouncementConfig.Value;
        if (announce == 0)
            HUDManager.Instance.AddTextToChatOnServer($"[HC] Got the handicap: {displayName}", (int)localPlayer.playerClientId);
        else if (announce == 1)
            HUDManager.Instance.AddTextToChatOnServer($"[HC] {displayName}", (int)localPlayer.playerClientId);
    }

    /// <summary>
    /// Re-checks after the delay so a handicap reset during the four seconds does not switch
    /// Illiterate on.
    /// </summary>
    private static System.Collections.IEnumerator EnableIlliterateDelayed()
    {
        yield return new WaitForSeconds(4f);
        if (HandicapState.Instance.IsActive(HandicapType.Illiterate))
            HandicapState.Instance.IlliterateActive = true;
    }

    /// <summary>
    /// The tip appears only if Hyperactive is still active after the delay.
    /// </summary>
    private static System.Collections.IEnumerator ShowHyperactiveGraceTip()
    {
        yield return new WaitForSeconds(4f);
        if (HandicapState.Instance.IsActive(HandicapType.Hyperactive) && HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip(Title, "You have a short grace period until the ship lands.\nGood luck!");
    }

    /// <summary>
    /// Every frame while Mute is active, forces the voice module muted and hides the push-to-talk
    /// icon, undoing anything that re-enabled voice.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Update")]
    [HarmonyPostfix]
    private static void OnStartOfRoundUpdate(StartOfRound __instance)
    {
        if (!HandicapState.Instance.IsActive(HandicapType.Mute))
            return;

        if (__instance.voiceChatModule != null)
        {
            __instance.voiceChatModule.IsMuted = true;
            if (HUDManager.Instance != null && HUDManager.Instance.PTTIcon != null)
            {
                if (HUDManager.Instance.PTTIcon.enabled)
                    HUDManager.Instance.PTTIcon.enabled = false;
            }
        }
    }

    /// <summary>
    /// The HUD-reveal flag must be set before ResetHandicap, because the reset clears the
    /// Illiterate state that this check reads.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGame))]
    [HarmonyPostfix]
    private static void OnEndOfGame()
    {
        if (HandicapState.Instance.IsActive(HandicapType.Illiterate))
            HandicapState.Instance.NeedsHudRevealAfterRound = true;

        HandicapState.Instance.ResetHandicap(clearSavedRejoin: true);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    [HarmonyPostfix]
    private static void OnReviveDeadPlayers()
    {
        var state = HandicapState.Instance;
        // The reveal waits until Illiterate is no longer active, then clears the flag so it runs
        // once.
        if (state.NeedsHudRevealAfterRound && !state.IsActive(HandicapType.Illiterate))
        {
            state.NeedsHudRevealAfterRound = false;
            state.ForceRevealHud();
        }
    }

    /// <summary>
    /// Resets but keeps the rejoin record, so a reconnecting player still finds it, and drops
    /// cached hallucination audio when the round manager is torn down.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.OnDestroy))]
    [HarmonyPostfix]
    private static void OnRoundManagerDestroy()
    {
        HandicapState.Instance.ResetHandicap(clearSavedRejoin: false);
        HallucinationAudio.ResetCache();
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SpectateNextPlayer))]
    [HarmonyPostfix]
    private static void OnSpectateNextPlayer(PlayerControllerB __instance)
    {
        // Once the local player is dead and spectating, the handicap no longer applies, so it is
        // cleared.
        if (HandicapState.IsLocalPlayer(__instance))
            HandicapState.Instance.ResetHandicap(clearSavedRejoin: true);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    [HarmonyPostfix]
    private static void OnKillPlayer(PlayerControllerB __instance)
    {
        // Death of the local player clears the handicap; other players' deaths are ignored.
        if (HandicapState.IsLocalPlayer(__instance))
            HandicapState.Instance.ResetHandicap(clearSavedRejoin: true);
    }
}
