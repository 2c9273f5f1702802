/*
 * The round jobs, through the loaded plug-in and the game methods it patches: the config file, the
 * roll on a new level and its rules, the reset when a round or a life ends, and the restore of the
 * saved handicap when a player reconnects.
 */
using System;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using MidMatchReconnect.State;
using UnityEngine;
using Xunit;

namespace HandicappedCompany.Tests
{
    /// <summary>
    /// Each test runs on the scene built by RoundTest, and Dispose wipes the saved record and the
    /// prefs the tests set.
    /// </summary>
    public class RoundTests : RoundTest
    {
        [Fact]
        public void EditedConfigTakesEffectAtTheNextRoll()
        {
            // OnlyEnable leaves a single handicap in the pool, so a successful roll can only give
            // that one.
            OnlyEnable(HandicapType.Drunk);
            SetConfig("ChatAnnouncementType = 1");
            Assert.Contains("[chat] [HC] Drunk", Roll());

            // Ending the game closes the round, which lets the next Roll pick again.
            Scene.Start.EndOfGame();
            OnlyEnable(HandicapType.Blind);
            // A chance of 100 makes Blind certain, and type 2 turns off the chat line. The
            // assertions therefore show the edited file was read at this roll, not at load.
            SetConfig("ChatAnnouncementType = 2", "HandiChance = 100");
            string log = Roll();

            Assert.Equal(HandicapType.Blind, State.ActiveHandicap);
            Assert.DoesNotContain("[chat]", log);
        }

        /// <summary>
        /// 150 is held at 100, so Drunk is certain. -20 is held at 0, so nothing is given.
        /// </summary>
        [Theory]
        [InlineData("150", HandicapType.Drunk)]
        [InlineData("-20", HandicapType.None)]
        public void HandiChanceOutsideItsRangeIsHeldInRange(string chance, HandicapType expected)
        {
            OnlyEnable(HandicapType.Drunk);
            SetConfig("HandiChance = " + chance);

            string log = Roll();

            Assert.Equal(expected, State.ActiveHandicap);
            if (expected == HandicapType.None)
                AssertNotHandicapped(log);
        }

        [Fact]
        public void AMinimumIntervalAboveTheMaximumGivesTheMinimum()
        {
            OnlyEnable(HandicapType.Paranoid);
            // With the range inverted, the delay comes out as exactly the minimum, 20, rather than
            // a value between the two.
            SetConfig("HallucinationMinInterval = 20", "HallucinationMaxInterval = 10");

            Roll();

            Assert.Equal(20f, State.NextHallucinationDelay);
        }

        [Fact]
        public void ANewLevelRollsAnEnabledHandicapAnnouncesItAndSavesTheRecord()
        {
            OnlyEnable(HandicapType.Drunk);

            // Play advances the game loop, which lets the Drunk effect reach the local player
            // after the roll.
            string log = Roll() + Play(0.1f);

            Assert.Contains("[tip] Handicapped Company: You're Drunk!", log);
            Assert.Contains("[chat] [HC] Got the handicap: Drunk", log);
            // The record reads seed|level|handicap|ticks. Here that is the round's seed, level 0,
            // and Drunk's numeric value.
            Assert.StartsWith($"{Seed}|0|{(int)HandicapType.Drunk}|", PlayerPrefs.GetString(RecordKey));
            Assert.Equal(0.75f, Scene.Local.drunkness);
        }

        [Theory]
        [InlineData(1, true, "Company Building")]
        [InlineData(0, false, "Example Moon")]
        public void SafeLevelsAreSkippedWithoutARecord(int levelId, bool spawnsEnemies, string name)
        {
            // Level 1 is named Company Building and still skips while spawning. Level 0 skips
            // because it spawns no enemies or scrap.
            Scene.Start.levels[levelId].spawnEnemiesAndScrap = spawnsEnemies;

            string log = Roll(levelId);

            Assert.Contains("Skipping handicap on Company/safe level: " + name, log);
            Assert.Equal(HandicapType.None, State.ActiveHandicap);
            // A skipped level writes no record at all, unlike a roll that gives nothing, which
            // saves handicap 0.
            Assert.False(PlayerPrefs.HasKey(RecordKey));
        }

        [Theory]
        [InlineData(HandicapType.Mute, true, false, null, HandicapType.None)]
        [InlineData(HandicapType.Mute, true, false, "AllowMuteWhenSolo", HandicapType.Mute)]
        [InlineData(HandicapType.Mute, false, true, null, HandicapType.None)]
        [InlineData(HandicapType.Mute, false, true, "AllowMuteWhileMuted", HandicapType.Mute)]
        [InlineData(HandicapType.Talkative, false, true, null, HandicapType.None)]
        [InlineData(HandicapType.Talkative, false, true, "AllowTalkativeWhileMuted", HandicapType.Talkative)]
        [InlineData(HandicapType.Introvert, true, false, null, HandicapType.None)]
        [InlineData(HandicapType.Extrovert, true, false, null, HandicapType.None)]
        [InlineData(HandicapType.Extrovert, true, false, "AllowVertsWhenSolo", HandicapType.Extrovert)]
        public void HandicapsThatCannotWorkAreDroppedUnlessAllowed(HandicapType handicap, bool solo, bool micOff, string allowKey, HandicapType expected)
        {
            OnlyEnable(handicap);
            // Each allow key lets its handicap through the case that would otherwise drop it.
            if (allowKey != null)
                SetConfig(allowKey + " = true");
            // A connectedPlayersAmount of 0 stands for playing alone.
            if (solo)
                Scene.Start.connectedPlayersAmount = 0;
            Scene.Settings.settings.micEnabled = !micOff;

            string log = Roll();

            // With only one handicap enabled, a dropped handicap leaves None, never a substitute.
            Assert.Equal(expected, State.ActiveHandicap);
            if (expected == HandicapType.None)
                AssertNotHandicapped(log);
        }

        [Fact]
        public void ASecondNewLevelInTheSameRoundRollsNothing()
        {
            OnlyEnable(HandicapType.Drunk);
            Roll();
            // The pool changes between the two rolls, so a second pick would show up as Blind.
            OnlyEnable(HandicapType.Blind);

            string log = Roll();

            // No tip means the second roll did nothing at all, not just that it picked the same
            // handicap again.
            Assert.DoesNotContain("[tip]", log);
            Assert.Equal(HandicapType.Drunk, State.ActiveHandicap);
        }

        [Theory]
        [InlineData("0", "[chat] [HC] Got the handicap: Weighty")]
        [InlineData("1", "[chat] [HC] Weighty")]
        [InlineData("2", null)]
        public void TheChatLineFollowsTheAnnouncementType(string type, string chatLine)
        {
            OnlyEnable(HandicapType.Weighty);
            // Type 0 gives the long chat line, 1 the short one, and 2 none. The tip appears in all
            // three cases.
            SetConfig("ChatAnnouncementType = " + type);

            string log = Roll();

            Assert.Contains("[tip] Handicapped Company: You're Weighty!", log);
            if (chatLine == null)
                Assert.DoesNotContain("[chat]", log);
            else
                Assert.Contains(chatLine, log);
        }

        [Fact]
        public void EndOfGameClearsTheHandicapAndItsRecord()
        {
            OnlyEnable(HandicapType.Drunk);
            Roll();
            Play(0.1f);

            // Ending the game clears the handicap, undoes its effect and deletes the record, so
            // the next round starts unrolled.
            Scene.Start.EndOfGame();

            Assert.Equal(HandicapType.None, State.ActiveHandicap);
            Assert.Equal(0f, Scene.Local.drunkness);
            Assert.False(PlayerPrefs.HasKey(RecordKey));
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public void OnlyTheLocalPlayersDeathOrSpectatingClearsTheHandicap(bool dies, bool local)
        {
            OnlyEnable(HandicapType.Drunk);
            Roll();
            // Only the local player's death or spectating clears the handicap and its record. A
            // teammate's leaves both in place.
            GameNetcodeStuff.PlayerControllerB player = local ? Scene.Local : Scene.Teammate;

            if (dies)
                player.KillPlayer(Vector3.zero);
            else
                player.SpectateNextPlayer();

            Assert.Equal(local ? HandicapType.None : HandicapType.Drunk, State.ActiveHandicap);
            Assert.Equal(!local, PlayerPrefs.HasKey(RecordKey));
        }

        [Fact]
        public void RoundManagerTeardownClearsTheHandicapButKeepsTheRecord()
        {
            OnlyEnable(HandicapType.Drunk);
            Roll();

            // Tearing down the round manager clears the active handicap but keeps the record, so a
            // reconnect can still restore it.
            UnityEngine.Object.DestroyImmediate(Scene.Round);

            Assert.Equal(HandicapType.None, State.ActiveHandicap);
            Assert.True(PlayerPrefs.HasKey(RecordKey));
        }

        [Theory]
        [InlineData(HandicapType.Blind)]
        [InlineData(HandicapType.Deaf)]
        [InlineData(HandicapType.Mute)]
        [InlineData(HandicapType.Drunk)]
        [InlineData(HandicapType.Talkative)]
        [InlineData(HandicapType.Narcoleptic)]
        public void TheResetBringsBackWhatTheHandicapChanged(HandicapType handicap)
        {
            // Known volume and gamma values are saved and pushed into the game. The reset can then
            // be checked against them.
            PlayerPrefs.SetFloat("MasterVolume", 0.7f);
            PlayerPrefs.SetFloat("Gamma", 0.2f);
            Scene.Settings.LoadSettingsFromPrefs();
            Scene.Settings.UpdateGameToMatchSettings();
            OnlyEnable(handicap);
            Roll();
            Land();
            Play(1f);
            // Narcoleptic strikes at random. Up to 140 half-second steps (70 seconds) run until
            // move input is disabled, so the reset has a sleep to undo.
            for (int i = 0; i < 140 && handicap == HandicapType.Narcoleptic && !Scene.Local.disableMoveInput; i++)
                Play(0.5f);
            Assert.Equal(handicap, State.ActiveHandicap);

            Scene.Start.EndOfGame();

            // Whatever each handicap changed, the reset must bring speed back to 4.6, drunkness to
            // 0 and input back on. It must also restore gamma 0.2, volume 0.7 and an unmuted mic.
            Assert.Equal(4.6f, Scene.Local.movementSpeed);
            Assert.Equal(0f, Scene.Local.drunkness);
            Assert.False(Scene.Local.disableMoveInput || Scene.Local.disableLookInput);
            Assert.Equal(0.2f, Scene.Gamma.gamma.value.w);
            Assert.Equal(0.7f, AudioListener.volume);
            Assert.True(Scene.Settings.settings.micEnabled && !Scene.Start.voiceChatModule.IsMuted);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AfterAnIlliterateRoundTheHudComesBackAtOnceOrAtReviveWhenDead(bool dead)
        {
            OnlyEnable(HandicapType.Illiterate);
            Roll();
            // Illiterate hides the HUD within 4.5 seconds of play.
            Play(4.5f);
            Assert.True(Scene.Hud.hudHidden);

            if (dead)
            {
                Scene.Local.KillPlayer(Vector3.zero);
                Scene.Start.EndOfGame();
                Play(0.1f);
                // A dead player's HUD stays hidden after the game ends, and only the revive brings
                // it back.
                Assert.True(Scene.Hud.hudHidden);
                Scene.Start.ReviveDeadPlayers();
            }
            else
            {
                Scene.Start.EndOfGame();
            }

            Assert.False(Scene.Hud.hudHidden);
        }

        [Fact]
        public void AReconnectingPlayerGetsTheSavedHandicapBack()
        {
            OnlyEnable(HandicapType.Hyperactive);
            Roll();

            // Reconnect rebuilds the local state from the saved record. Play then runs the
            // restore.
            Reconnect();
            string log = Play(5f);

            Assert.Equal(HandicapType.Hyperactive, State.ActiveHandicap);
            Assert.Contains("Restored handicap after rejoin: Hyperactive", log);
            // A restore shows no chat line and no grace-period message.
            Assert.DoesNotContain("[chat]", log);
            Assert.DoesNotContain("grace period", log);
        }

        [Theory]
        [InlineData("restoring")]
        [InlineData("without the plug-in")]
        [InlineData("another seed")]
        [InlineData("another level")]
        public void NothingIsRestoredUntilTheReconnectIsDoneOrForAnotherRound(string when)
        {
            OnlyEnable(HandicapType.Drunk);
            Roll();
            // "another seed" reconnects under Seed + 1, and "another level" moves to level 2 after
            // reconnecting. In both cases the record no longer matches the round.
            Reconnect(when == "another seed" ? Seed + 1 : Seed);
            if (when == "another level")
                Scene.Start.currentLevelID = 2;
            // While MidMatchReconnect reports a restore in progress, the plug-in waits instead of
            // restoring.
            ReconnectState.IsRestoringMidRound = when == "restoring";
            Traverse compat = Traverse.Create(AccessTools.TypeByName("HandicappedCompany.Compat.MidMatchReconnectCompat"));
            BepInEx.PluginInfo reconnectPlugin = Chainloader.PluginInfos["MidMatchReconnect"];
            if (when == "without the plug-in")
            {
                Chainloader.PluginInfos.Remove("MidMatchReconnect");
                // The compat class caches whether MidMatchReconnect is present in _checked.
                // Resetting it forces a fresh look at the plug-in list.
                compat.Field("_checked").SetValue(false);
            }

            try
            {
                Play(1f);
                Assert.Equal(HandicapType.None, State.ActiveHandicap);
            }
            finally
            {
                // The shared reconnect flag, the plug-in entry and the cache are put back even on
                // failure, so other tests see MidMatchReconnect.
                ReconnectState.IsRestoringMidRound = false;
                Chainloader.PluginInfos["MidMatchReconnect"] = reconnectPlugin;
                compat.Field("_checked").SetValue(false);
            }
            // Once the restore flag clears, the wait ends and the saved Drunk is applied.
            if (when == "restoring")
            {
                Play(0.1f);
                Assert.Equal(HandicapType.Drunk, State.ActiveHandicap);
            }
        }

        [Fact]
        public void ASavedNoneMarksTheRoundRolledAndRestoresNothing()
        {
            OnlyEnable(HandicapType.Drunk);
            // A chance of 0 makes the roll save None.
            SetConfig("HandiChance = 0");
            Roll();

            Reconnect();
            // Reading a saved None marks the round as rolled, so the Roll after the reconnect
            // gives no tip and no handicap.
            string log = Play(1f) + Roll();

            Assert.True(State.HandicapRolledThisRound);
            Assert.Equal(HandicapType.None, State.ActiveHandicap);
            Assert.DoesNotContain("[tip]", log);
        }

        [Fact]
        public void ARecordWrittenByAnEarlierRunIsReadWhenThePluginLoads()
        {
            // Current UTC ticks make the record fresh, as a recent run would leave it.
            SaveRecord($"{Seed}|0|{(int)HandicapType.Drunk}|{DateTime.UtcNow.Ticks}");

            Reconnect();
            Play(0.1f);

            Assert.Equal(HandicapType.Drunk, State.ActiveHandicap);
        }

        [Theory]
        [InlineData("stale", false)]
        [InlineData("expiring", false)]
        [InlineData("malformed", true)]
        public void ExpiredRecordsAreDeletedAndMalformedOnesIgnored(string record, bool kept)
        {
            // "stale" is three hours old. "expiring" is half a second short of two hours, and the
            // one-second sleep pushes it past two hours before the reconnect.
            DateTime saved = record == "stale" ? DateTime.UtcNow.AddHours(-3) : DateTime.UtcNow.AddHours(-2).AddSeconds(0.5);
            // The malformed record has only three fields, with no ticks. It is ignored but not
            // deleted.
            SaveRecord(record == "malformed" ? $"{Seed}|0|{(int)HandicapType.Drunk}" : $"{Seed}|0|{(int)HandicapType.Drunk}|{saved.Ticks}");
            if (record == "expiring")
                Thread.Sleep(1000);

            Reconnect();
            Play(0.1f);

            Assert.Equal(HandicapType.None, State.ActiveHandicap);
            Assert.Equal(kept, PlayerPrefs.HasKey(RecordKey));
        }

        /// <summary>Writes the record as an earlier run left it, then loads the plug-in's state.</summary>
        private static void SaveRecord(string record)
        {
            PlayerPrefs.SetString(RecordKey, record);
            PlayerPrefs.Save();
            // Re-initializing the state rereads the record the way the plug-in does when it loads.
            State.Initialize(State.Config, State.Log);
        }

        /// <summary>
        /// A roll that gives nothing still shows the "not handicapped" tip and saves handicap 0 for
        /// the round.
        /// </summary>
        private static void AssertNotHandicapped(string log)
        {
            Assert.Contains("[tip] Handicapped Company: You're not handicapped!", log);
            Assert.StartsWith($"{Seed}|0|0|", PlayerPrefs.GetString(RecordKey));
        }

        public override void Dispose()
        {
            // After the base cleanup, the record and both prefs are deleted and saved, so no test
            // inherits them.
            base.Dispose();
            PlayerPrefs.DeleteKey(RecordKey);
            PlayerPrefs.DeleteKey("MasterVolume");
            PlayerPrefs.DeleteKey("Gamma");
            PlayerPrefs.Save();
        }
    }
}
