/*
 * The plug-in-load job: loaded as the loader loads it, the plug-in writes its config, patches the
 * game and logs how many handicaps are enabled.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HandicappedCompany.Tests
{
    /// <summary>
    /// Checks the plug-in as the loader left it, and then the terminal patch, in one run.
    /// </summary>
    public class PluginLoadTests
    {
        [Fact]
        public void LoadingWritesEveryConfigKeyPatchesTheGameAndLogsTheEnabledCount()
        {
            // The plug-in is loaded once by PluginHost, and its load log is kept in LoadLog for
            // the assertion that follows.
            Plugin plugin = PluginHost.Plugin;

            Assert.Contains("[Info : Handicapped Company] Handicapped Company v1.0.0 loaded with 18 enabled handicaps.", PluginHost.LoadLog);
            string config = File.ReadAllText(plugin.Config.ConfigFilePath);
            // Enum.GetNames lists the names in value order, and Skip(1) drops the lowest-valued
            // one. Every other handicap name, plus these eight general settings, must show up as a
            // key.
            string[] keys = Enum.GetNames(typeof(HandicapType)).Skip(1).Concat(new[]
            {
                "HandiChance", "ChatAnnouncementType", "AllowMuteWhileMuted", "AllowMuteWhenSolo", "AllowVertsWhenSolo",
                "AllowTalkativeWhileMuted", "HallucinationMinInterval", "HallucinationMaxInterval"
            }).ToArray();
            // Config files write each entry as "Key = value", so the trailing " = " keeps a key
            // from matching inside a comment or a longer name.
            Assert.All(keys, key => Assert.Contains(key + " = ", config));

            var terminal = new GameObject("Terminal").AddComponent<Terminal>();
            terminal.screenText = terminal.gameObject.AddComponent<TMPro.TMP_InputField>();
            terminal.screenText.text = "moons";
            // Both the active handicap and the Illiterate flag are set directly, so the patch acts
            // without a roll.
            HandicapState.Instance.ActiveHandicap = HandicapType.Illiterate;
            HandicapState.Instance.IlliterateActive = true;
            try
            {
                // The field holds "moons", but the patched ParsePlayerSentence must log an empty
                // sentence, because Illiterate blanks terminal input.
                Assert.Contains("[terminal] parses \"\"", PluginHost.Capture(terminal.ParsePlayerSentence));
            }
            finally
            {
                // The singleton state and the scene are shared, so they are cleared even on
                // failure and later tests start clean.
                HandicapState.Instance.ResetHandicap();
                HostLoop.UnloadScene();
            }
        }
    }
}
