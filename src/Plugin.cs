/*
 * Registers the mod with BepInEx and, on Awake, sets up shared handicap state from the plugin's
 * config and logger, creates the narcolepsy overlay, then applies Harmony patches class by class.
 * State is set up before any patch is applied, so patched game methods find HandicapState already
 * initialized.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HandicappedCompany
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.evvovia.HandicappedCompany";
        public const string PluginName = "Handicapped Company";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// The plugin GUID also serves as the Harmony ID that owns every patch applied here.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            HandicapState.Instance.Initialize(Config, Logger);
            NarcolepsyOverlay.EnsureCreated();

            _harmony.PatchAll(typeof(HandicappedCompany.Patches.RoundLifecyclePatch));
            _harmony.PatchAll(typeof(HandicappedCompany.Patches.PlayerControllerBPatch));
            _harmony.PatchAll(typeof(HandicappedCompany.Patches.ShovelPatch));
            _harmony.PatchAll(typeof(HandicappedCompany.Patches.HUDManagerPatch));
            _harmony.PatchAll(typeof(HandicappedCompany.Patches.IngamePlayerSettingsPatch));
            _harmony.PatchAll(typeof(HandicappedCompany.Patches.TerminalPatch));
            _harmony.PatchAll(typeof(HandicappedCompany.Patches.InteractTriggerPatch));

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded with {HandicapState.Instance.AvailableHandicaps.Count} enabled handicaps.");
        }
    }
}
