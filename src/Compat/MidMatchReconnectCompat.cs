/*
 * Detects a reconnect plugin through BepInEx's plugin registry and reads its restoring flag by
 * reflection. After a mid-round rejoin, the handicap saved for the current seed and level is
 * reactivated instead of rolled again. Detection runs once, lazily, from both public entry points.
 * TryRestoreRejoinHandicap repeats the round roll's already-rolled and safe-level checks, then
 * passes the saved type to RoundLifecyclePatch.ActivateHandicap in restore mode.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace HandicappedCompany.Compat;

internal static class MidMatchReconnectCompat
{
    private const string MidMatchReconnectGuid = "MidMatchReconnect";

    /// <summary>
    /// Detection runs at most once; the cached result stands even if the plugin appears later.
    /// </summary>
    private static bool _checked;
    private static bool _isInstalled;
    private static FieldInfo _isRestoringField;
    private static PropertyInfo _isRestoringProp;

    public static bool IsInstalled
    {
        get
        {
            EnsureInitialized();
            return _isInstalled;
        }
    }

    private static void EnsureInitialized()
    {
        if (_checked) return;
        _checked = true;

        if (!Chainloader.PluginInfos.TryGetValue(MidMatchReconnectGuid, out var pluginInfo)
            || pluginInfo == null || pluginInfo.Instance == null)
        {
            _isInstalled = false;
            return;
        }

        _isInstalled = true;

        // The state type is looked up by name in the plugin's assembly, first as a field and then
        // as a property.
        var stateType = pluginInfo.Instance.GetType().Assembly.GetType("MidMatchReconnect.State.ReconnectState");
        if (stateType != null)
        {
            _isRestoringField = AccessTools.Field(stateType, "IsRestoringMidRound");
            if (_isRestoringField == null)
                _isRestoringProp = AccessTools.Property(stateType, "IsRestoringMidRound");
        }
    }

    /// <summary>Returns true if MidMatchReconnect is currently restoring the player mid-round.</summary>
    public static bool IsRestoringMidRound()
    {
        EnsureInitialized();
        if (!_isInstalled)
            return false;

        // Any reflection error or non-boolean value is caught and treated as not restoring.
        try
        {
            if (_isRestoringField != null)
                return (bool)_isRestoringField.GetValue(null);
            if (_isRestoringProp != null)
                return (bool)_isRestoringProp.GetValue(null);
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Checks if there's a saved handicap for this seed/level and activates it without rolling again.
    /// </summary>
    public static void TryRestoreRejoinHandicap(PlayerControllerB localPlayer)
    {
        var state = HandicapState.Instance;
        // Waits until the other plugin has finished restoring, and returns early if a roll already
        // happened this round.
        if (state.HandicapRolledThisRound || !IsInstalled || IsRestoringMidRound())
            return;

        if (localPlayer == null || localPlayer.isPlayerDead)
            return;
        // Only applies once the ship has landed and the ship phase is over.
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase || !StartOfRound.Instance.shipHasLanded)
            return;

        var level = StartOfRound.Instance.currentLevel;
        if (level != null && (!level.spawnEnemiesAndScrap || level.sceneName == "CompanyBuilding"))
            return;

        int seed = StartOfRound.Instance.randomMapSeed;
        int levelId = StartOfRound.Instance.currentLevelID;
        // Without a saved entry for this seed and level, the flag stays unset and the normal roll
        // can still run.
        if (!state.TryGetSavedRejoinHandicap(seed, levelId, out var savedHandicap))
            return;

        // Marked rolled even for a saved None so the round is not rolled again.
        state.HandicapRolledThisRound = true;

        if (savedHandicap == HandicapType.None)
            return;

        state.Log?.LogInfo($"MidMatchReconnect detected (seed={seed}, level={levelId}); restoring handicap: {savedHandicap.GetDisplayName()}");
        Patches.RoundLifecyclePatch.ActivateHandicap(RoundManager.Instance, savedHandicap, isRejoinRestore: true);
    }
}
