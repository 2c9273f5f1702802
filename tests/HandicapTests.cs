/*
 * Each handicap's effect in a round, rolled as the only enabled one and seen through the game
 * methods the plug-in patches; then the branches the effects rest on: the local player only,
 * timers, and caps.
 */
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace HandicappedCompany.Tests
{
    /// <summary>
    /// Rolls each handicap as the only enabled one through Give, then drives the scene frame by
    /// frame with Play, Walk and Land. It checks the effect in the captured console log and in the
    /// fields of the local player, the HUD and the round state. Many checks straddle a timer with
    /// two plays, one just short of it and one just past. Theory rows pin the edges of a rule, such
    /// as the health floor. Walk distances rest on a base of 4.6 units per second, which
    /// OtherPlayersAreUntouched shows on a teammate who keeps full speed.
    /// </summary>
    public class HandicapTests : RoundTest
    {
        private PlayerControllerB Local => Scene.Local;

        [Fact]
        public void BlindKeepsTheLowestGammaThroughTheGamesOwnSettings()
        {
            Give(HandicapType.Blind);

            // The settings ask for 0.4, but the gamma has to stay at -0.85 both right away and
            // after the game applies its settings again.
            Scene.Settings.ChangeGamma(0.4f);
            Assert.Equal(-0.85f, Scene.Gamma.gamma.value.w);
            Scene.Settings.UpdateGameToMatchSettings();
            Assert.Equal(-0.85f, Scene.Gamma.gamma.value.w);
        }

        [Theory]
        [InlineData(HandicapType.Deaf)]
        [InlineData(HandicapType.Mute)]
        public void DeafAndMuteKeepTheirSettingForcedAndRefuseToSaveIt(HandicapType handicap)
        {
            Give(handicap);
            Scene.Settings.UpdateGameToMatchSettings();
            // Unmuting and showing the push-to-talk icon before the frames run checks that the
            // handicap forces them back, not only at the roll.
            Scene.Start.voiceChatModule.IsMuted = false;
            Scene.Hud.PTTIcon.enabled = true;
            Play(0.1f);

            // Saving is captured on its own, so the refusal message and the missing "settings
            // saved" come from this call alone.
            string saving = PluginHost.Capture(Scene.Settings.SaveSettingsToPrefs);

            if (handicap == HandicapType.Deaf)
                Assert.Equal(0f, AudioListener.volume);
            else
                Assert.True(Scene.Start.voiceChatModule.IsMuted && !Scene.Settings.settings.micEnabled && !Scene.Hud.PTTIcon.enabled);
            Assert.Contains("You cannot save settings while Deaf or Mute!", saving);
            Assert.DoesNotContain("settings saved", saving);
        }

        [Fact]
        public void NoLegsMovesOnlyWhileJumpingFeelsHalfTheWeightAndCannotJumpWithATwoHandedItem()
        {
            Give(HandicapType.NoLegs);
            // A weight of 1.4 lets the expected speed show the halving: 1.2 is 1 plus half of the
            // 0.4 above 1.
            Local.carryWeight = 1.4f;

            Assert.Equal(0f, Walk(1f));
            Local.Jump_performed();
            // After the jump, 0.5 s at 4.6 / 1.2 gives about 1.92 units, while the stored weight
            // stays 1.4.
            Assert.Equal(4.6f / 1.2f * 0.5f, Walk(0.5f), 2);
            Assert.Equal(1.4f, Local.carryWeight);

            Play(0.1f);
            Local.twoHanded = true;
            // With a two-handed item the jump is refused with a message, and no "jumps" line is
            // printed.
            string log = PluginHost.Capture(Local.Jump_performed);
            Assert.Contains("Too heavy to jump with a two-handed item!", log);
            Assert.DoesNotContain("jumps", log);
        }

        [Fact]
        public void IlliterateHidesTheHudAfterFourSecondsAndBlocksHealthPingsAndTheTerminal()
        {
            Give(HandicapType.Illiterate);
            // At 3.9 s the HUD is still shown, and 0.2 s later, past 4 s, it is hidden.
            Play(3.9f);
            Assert.False(Scene.Hud.hudHidden);

            Play(0.2f);
            // The game tries to show the HUD again, and a single 0.02 s frame is enough for it to
            // be hidden once more.
            Scene.Hud.HideHUD(false);
            Play(0.02f);
            Scene.Terminal.screenText.text = "moons";
            string log = PluginHost.Capture(() =>
            {
                Scene.Hud.UpdateHealthUI(50, true);
                Scene.Hud.PingHUDElement("Clock");
                Scene.Terminal.ParsePlayerSentence();
            });

            Assert.True(Scene.Hud.hudHidden);
            Assert.DoesNotContain("[hud]", log);
            // The typed "moons" reaches the parser as an empty sentence, and the health and ping
            // calls print no HUD line.
            Assert.Contains("[terminal] parses \"\"", log);
        }

        [Theory]
        [InlineData(HandicapType.Introvert, false, "Get away from people!")]
        [InlineData(HandicapType.Extrovert, true, "Get back to people!")]
        public void VertsGoInsaneInTheWrongCompanyOnTheMoonThenFearAndDamage(HandicapType handicap, bool alone, string warning)
        {
            Give(handicap);
            // Introverts are put with people and extroverts alone, the company each one is
            // expected to suffer in.
            Local.isPlayerAlone = alone;
            // Five seconds in the ship phase raise no insanity; the effect waits for landing.
            Play(5f);
            Assert.Equal(0f, Local.insanityLevel);

            Land();
            // Health is read after 24 s, and in the next 3.6 s the insanity reaches 50, the
            // warning shows exactly once, fear is 0.76 and 10 health is lost.
            string log = Play(24f);
            int health = Local.health;
            Play(3.6f);

            Assert.Equal(50f, Local.insanityLevel);
            Assert.Single(Regex.Matches(log, warning));
            Assert.Equal(0.76f, Scene.Start.fearLevel, 2);
            Assert.Equal(health - 10, Local.health);

            // In the right company, after fear is reset to 0, 1 s raises it to 0.1–0.15 and the
            // next 5 s lower it by 0.05; fear that is already 0.9 is left as it is.
            Local.isPlayerAlone = !alone;
            Play(5f);
            Scene.Start.fearLevel = 0f;
            Play(1f);
            float raised = Scene.Start.fearLevel;
            Play(5f);
            Assert.InRange(raised, 0.1f, 0.15f);
            Assert.Equal(raised - 0.05f, Scene.Start.fearLevel, 2);
            Scene.Start.fearLevel = 0.9f;
            Play(0.1f);
            Assert.Equal(0.9f, Scene.Start.fearLevel);
        }

        [Fact]
        public void WeightyAddsWeightOnlyWhileTheGameUpdatesThePlayer()
        {
            Give(HandicapType.Weighty);

            // Walking 4.6 / 1.68 ≈ 2.74 units in 1 s means the player moves under 1.68, while
            // carryWeight reads 1.08 afterwards, so the added weight only lasts through the game's
            // update.
            Assert.Equal(4.6f / 1.68f, Walk(1f), 2);
            Assert.Equal(1.08f, Local.carryWeight);
        }

        [Fact]
        public void WeakCannotLiftTwoHandedItemsAndItsShovelHitsSoftly()
        {
            Give(HandicapType.Weak);
            // Turning 90° about y makes the player face +x, which in this scene brings up the
            // two-handed item's cursor tip.
            Local.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Play(0.1f);
            Assert.Equal("You are too weak", Local.cursorTip.text);
            Assert.Contains("You are too weak to pick up two-handed items!", PluginHost.Capture(Local.BeginGrabObject));
            // The refused grab leaves the shovel the player already holds.
            Assert.Equal(Scene.Shovel, Local.currentlyHeldObjectServer);

            // Facing +z again points the shovel at the teammate.
            Local.transform.rotation = Quaternion.identity;
            string log = PluginHost.Capture(() =>
            {
                for (int i = 0; i < 3; i++)
                    Scene.Shovel.SwingShovel();
            });
            Scene.Teammate.DamagePlayerFromOtherClientServerRpc(10, Vector3.forward, 0);

            Assert.Contains("with force 0", log);
            // The three swings are expected to take 5, 0 and 5 and the direct hit 10, leaving 80
            // of 100, while shovelHitForce reads 10 again afterwards.
            Assert.Equal(100 - 5 - 0 - 5 - 10, Scene.Teammate.health);
            Assert.Equal(10, Scene.Shovel.shovelHitForce);
        }

        [Theory]
        [InlineData(0.05f, 100, 0)]
        [InlineData(0.2f, 100, 1)]
        [InlineData(0.5f, 100, 3)]
        [InlineData(0.8f, 100, 6)]
        [InlineData(0.8f, 3, 2)]
        [InlineData(0.8f, 1, 0)]
        public void ParanoidFearDamagesOnceASecondByFearButNeverKills(float fear, int health, int damage)
        {
            Give(HandicapType.Paranoid);
            Local.health = health;
            Scene.Start.fearLevel = fear;

            // 1.5 s holds one of the once-a-second damage ticks.
            Play(1.5f);

            // The last two rows keep health at 1: a player at 3 loses only 2, and one at 1 loses
            // nothing.
            Assert.Equal(health - damage, Local.health);
        }

        [Fact]
        public void ParanoidHallucinatesOnlyAfterLandingOnTheConfiguredInterval()
        {
            SetConfig("HallucinationMinInterval = 3", "HallucinationMaxInterval = 3");
            Give(HandicapType.Paranoid);
            Assert.DoesNotContain("[audio]", Play(5f));

            Land();
            // After landing, 2.9 s stays silent and the next 0.2 s crosses the 3 s interval.
            Assert.DoesNotContain("[audio]", Play(2.9f));
            Assert.Contains("[audio]", Play(0.2f));
        }

        [Fact]
        public void HyperactiveStandsThePlayerUpRefusesCrouchingAndPunishesIdlingOnceLanded()
        {
            // Crouching before the roll checks that rolling Hyperactive stands the player up.
            Local.Crouch(true);
            string log = Give(HandicapType.Hyperactive) + PluginHost.Capture(Local.Crouch_performed);
            Assert.False(Local.isCrouching);
            Assert.Contains("[player] Player stands up", log);
            Assert.Contains("nuh uh", log);
            Assert.Contains("You have a short grace period", Play(4.1f));
            Assert.Equal(100, Local.health);

            Land();
            Play(1f);
            // One idle second on the moon sets fear to 0.74 and costs between 5 and 20 health.
            Assert.Equal(0.74f, Scene.Start.fearLevel, 2);
            Assert.InRange(Local.health, 80, 95);

            int health = Local.health;
            // Moving for a second costs no health, and the fear drops to 0.2–0.3.
            Walk(1f);
            Assert.Equal(health, Local.health);
            Assert.InRange(Scene.Start.fearLevel, 0.2f, 0.3f);
            Play(0.02f);
            // Inside the ship room idling is not punished, and the fear goes back to 0.
            Local.isInHangarShipRoom = true;
            Play(1f);
            Assert.Equal(health, Local.health);
            Assert.Equal(0f, Scene.Start.fearLevel, 2);
        }

        [Fact]
        public void TalkativeSpeedFollowsTheVoiceRisingFastAndFallingSlowly()
        {
            Give(HandicapType.Talkative);
            Play(4f);
            // A silent player creeps at about 0.6; loud speech raises the speed to the full 4.6
            // within 1 s, and after speech stops the speed is still 1.5–2 half a second later.
            Assert.Equal(0.6f, Local.movementSpeed, 1);

            Scene.Voice.IsSpeaking = true;
            Scene.Voice.Amplitude = 0.02f;
            Play(0.5f);
            Assert.InRange(Local.movementSpeed, 2.7f, 2.8f);
            Scene.Voice.Amplitude = 0.1f;
            Play(1f);
            Assert.Equal(4.6f, Local.movementSpeed, 2);
            Scene.Voice.IsSpeaking = false;
            Play(0.5f);
            Assert.InRange(Local.movementSpeed, 1.5f, 2f);

            // With the microphone off the speed goes straight back to the full 4.6 in one frame.
            Scene.Settings.settings.micEnabled = false;
            Play(0.02f);
            Assert.Equal(4.6f, Local.movementSpeed);
        }

        [Fact]
        public void DrunkStaysDrunkEveryFrame()
        {
            Give(HandicapType.Drunk);
            Play(0.02f);
            // One frame after the drunkness is lowered it reads 0.75 again.
            Local.drunkness = 0.1f;

            Play(0.02f);

            Assert.Equal(0.75f, Local.drunkness);
        }

        [Fact]
        public void ButterfingersDropsTheHeldItemWhileScaredOnAJumpOrWhenHurt()
        {
            Give(HandicapType.Butterfingers);
            // The draw of 0.1 makes the drop roll succeed whenever one is made.
            FixRandom(0.1);
            // A fear of 0.39 for 4.1 s drops nothing; at 0.4 the drop comes between 3.9 s and 4.1
            // s.
            Scene.Start.fearLevel = 0.39f;
            Play(4.1f);
            Scene.Start.fearLevel = 0.4f;
            Play(3.9f);
            Assert.True(Local.isHoldingObject);
            Play(0.2f);
            Assert.False(Local.isHoldingObject);

            Scene.Start.fearLevel = 0f;
            // Hold puts the shovel straight back in hand, so the jump and the damage each start
            // with a held item.
            Hold(Scene.Shovel);
            Local.Jump_performed();
            Assert.False(Local.isHoldingObject);
            Hold(Scene.Shovel);
            Local.DamagePlayer(1);
            Assert.False(Local.isHoldingObject);
        }

        [Fact]
        public void NarcolepticSleepsInTheDarkUnableToMoveUntilDamageWakesThem()
        {
            FixRandom(0);
            Give(HandicapType.Narcoleptic);
            Land();
            // With the draw fixed at 0, sleep falls between 34.9 s and 35.4 s after landing.
            Assert.DoesNotContain("[screen]", Play(34.9f));

            string log = Play(0.5f);
            Assert.Contains("[screen] darkness", log);
            Assert.True(Local.disableMoveInput && Local.disableLookInput);
            Assert.Equal(0f, Walk(1f));
            // While asleep, walking moves nothing and a jump prints no "jumps" line.
            Assert.DoesNotContain("jumps", PluginHost.Capture(Local.Jump_performed));

            Local.DamagePlayer(1);
            Assert.False(Local.disableMoveInput || Local.disableLookInput);
            Assert.Contains("[screen] clear", Play(1f));
        }

        [Theory]
        [InlineData(HandicapType.Narcoleptic, false)]
        [InlineData(HandicapType.Narcoleptic, true)]
        [InlineData(HandicapType.Lobotomy, false)]
        [InlineData(HandicapType.Lobotomy, true)]
        public void SleepAndFlashesWaitForLandingAndPauseInTheTerminalAndTheQuickMenu(HandicapType handicap, bool quickMenu)
        {
            FixRandom(0);
            Give(handicap);
            // The 40 s before landing and the 40 s in the menu both outlast the first sleep and
            // flash that the draw of 0 gives after landing.
            string log = Play(40f);
            Land();
            if (quickMenu)
                Local.quickMenuManager.isMenuOpen = true;
            else
                Local.inTerminalMenu = true;

            log += Play(40f);

            Assert.DoesNotContain("[screen]", log);
            Assert.DoesNotContain("[hud] flash", log);
        }

        [Fact]
        public void BrokenVisorRefusesScansAndCracksTheVisorAtHalfHealthUpTo35()
        {
            // At 100 health the half is 50, but the cracks are drawn at the cap of 35; after 60
            // damage, health 40 draws them at 20.
            Assert.Contains("visor cracks drawn for health 35", Give(HandicapType.BrokenVisor));
            string log = PluginHost.Capture(() =>
            {
                Scene.Hud.PingScan_performed();
                Scene.Hud.PingScan_performed();
            });
            Assert.DoesNotContain("[hud] scan", log);
            // Two quick scans give one message, so a repeat shortly after stays silent, while
            // after 6.1 s the message shows again.
            Assert.Single(Regex.Matches(log, "Your visor scanner is broken!"));
            Assert.Contains("visor cracks drawn for health 20", PluginHost.Capture(() => Local.DamagePlayer(60)));

            Play(6.1f);
            Assert.Contains("Your visor scanner is broken!", PluginHost.Capture(Scene.Hud.PingScan_performed));
            Assert.Contains("visor cracks drawn for health 40", PluginHost.Capture(Scene.Start.EndOfGame));
        }

        [Fact]
        public void LobotomyFlashesAndRingsTheEarsAfterLanding()
        {
            FixRandom(0);
            Give(HandicapType.Lobotomy);
            Land();
            // With the draw of 0, the flash comes between 24.9 s and 25.1 s after landing, at
            // 0.75, together with the ringing.
            Assert.DoesNotContain("[hud] flash", Play(24.9f));

            string log = Play(0.2f);

            Assert.Contains("[hud] flash at 0.75", log);
            Assert.Contains("[sound] ears ringing", log);
        }

        [Theory]
        [InlineData(0.2, true)]
        [InlineData(0.5, false)]
        public void DepressionRefusesAboutAThirdOfTheLocalPlayersInteractionsAndGrabs(double roll, bool refused)
        {
            Give(HandicapType.Depression);
            // The draw is fixed after the roll; 0.2 has to refuse and 0.5 has to pass.
            FixRandom(roll);
            Local.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

            string log = PluginHost.Capture(() =>
            {
                Scene.Door.Interact(Local.thisPlayerBody);
                Local.BeginGrabObject();
                // The teammate's interaction is never refused, so one [interact] line means only
                // the local player's one was refused.
                Scene.Door.Interact(Scene.Teammate.thisPlayerBody);
            });

            Assert.Equal(refused ? 1 : 2, Regex.Matches(log, "\\[interact\\]").Count);
            Assert.Equal(!refused, log.Contains("picks up"));
        }

        [Theory]
        [InlineData(HandicapType.NoLegs)]
        [InlineData(HandicapType.Weighty)]
        [InlineData(HandicapType.Hyperactive)]
        [InlineData(HandicapType.Drunk)]
        public void OtherPlayersAreUntouched(HandicapType handicap)
        {
            PlayerControllerB teammate = Scene.Teammate;
            // The teammate gets a CharacterController so that it can move during the frames.
            teammate.thisController = teammate.gameObject.AddComponent<CharacterController>();
            Give(handicap);
            Land();
            teammate.Crouch(true);
            teammate.moveInputVector = new Vector2(0f, 1f);

            Play(1f);

            // The teammate starts at z = 1.2 and has to walk the full 4.6 units in 1 s.
            Assert.Equal(4.6f, teammate.transform.position.z - 1.2f, 2);
            Assert.True(teammate.isCrouching);
            Assert.Equal(0f, teammate.drunkness);
            Assert.Equal(100, teammate.health);
        }

        private string Give(HandicapType handicap)
        {
            OnlyEnable(handicap);
            // Returns the roll's log, which some tests check for the handicap's first messages.
            return Roll();
        }

        private float Walk(float seconds)
        {
            Vector3 from = Local.transform.position;
            // Forward input for the given time, then none, so frames played later do not move the
            // player.
            Local.moveInputVector = new Vector2(0f, 1f);
            Play(seconds);
            Local.moveInputVector = new Vector2(0f, 0f);
            // Straight-line distance, so it is 0 when the player stays in place.
            return Vector3.Distance(from, Local.transform.position);
        }

        private void Hold(GrabbableObject item)
        {
            // Sets the held-item fields directly instead of going through the grab path, which a
            // handicap may refuse.
            Local.currentlyHeldObjectServer = item;
            Local.isHoldingObject = true;
            item.playerHeldBy = Local;
        }
    }
}
