/*
 * Plays the host's part: loads the plug-ins as the loader does, builds the scene and plays one
 * round through the stand-in frame loop, printing a status line after each phase. With "rejoin"
 * it reconnects to the round a previous run quit instead; with "solo" there is no teammate.
 */
using System;
using System.Globalization;
using GameNetcodeStuff;
using MidMatchReconnect.State;
using UnityEngine;

namespace HandicappedCompany.Example
{
    /// <summary>
    /// Each step sets player or world state directly, then Play advances frames and prints one
    /// status line, so every status line shows the effect of the state set just before it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// PlayRound generates level 0 from this seed, PlayRejoin restores the same seed, and the
        /// rejoin's next day uses Seed + 1 for level 1.
        /// </summary>
        private const int Seed = 20261215;
        /// <summary>
        /// Each frame advances 0.02 s, so one second of a phase is 50 frames.
        /// </summary>
        private const float FrameTime = 0.02f;
        /// <summary>
        /// Set once in Main before either play method runs; Local and every helper read it.
        /// </summary>
        private static GameScene _scene;

        public static void Main(string[] args)
        {
            // Set before any output, so status numbers print with a decimal point whatever the
            // machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            HostLoader.LoadPlugins();
            // Plug-ins are loaded before the scene is built. The flags are exact matches anywhere
            // in args, so "solo" and "rejoin" can be combined.
            _scene = GameScene.Build(solo: Array.IndexOf(args, "solo") >= 0);
            if (Array.IndexOf(args, "rejoin") >= 0)
                PlayRejoin();
            else
                PlayRound();
        }

        private static PlayerControllerB Local => _scene.Local;

        private static void PlayRound()
        {
            Host("the player waits in the ship, crouching");
            Local.isInHangarShipRoom = true;
            // The player is flagged as inside the ship and crouched before level 0, the moon, is
            // generated.
            Local.Crouch_performed();
            _scene.Round.GenerateNewLevelClientRpc(Seed, 0);
            Play("in the ship", 1f);
            Land();
            Host("the player stands up and leaves the ship");
            // The second call is made only while the player is still crouched.
            if (Local.isCrouching)
                Local.Crouch_performed();
            Local.isInHangarShipRoom = false;
            Play("out of the ship", 1f);

            Walk("walk forward", 2f, 1f);
            Play("stand still", 2f);
            // This sets the same VoicePlayerState that comms holds, so the next walk runs with the
            // local player speaking at amplitude 0.02.
            _scene.Voice.IsSpeaking = true;
            _scene.Voice.Amplitude = 0.02f;
            Walk("walk while talking", 2f, 1f);
            _scene.Voice.IsSpeaking = false;
            _scene.Voice.Amplitude = 0f;
            Walk("walk silently", 2f, 1f);
            Local.isPlayerAlone = true;
            // Forward input of -1 walks backward for 3 s, and the next walk returns the player.
            // isPlayerAlone covers both walks.
            Walk("walk away from the teammate", 3f, -1f);
            Walk("walk back to the teammate", 3f, 1f);
            Local.isPlayerAlone = false;

            Local.Crouch_performed();
            Play("crouch", 0.5f);
            if (Local.isCrouching)
                Local.Crouch_performed();
            // Forward input is held through the jump and cleared before the landing phase, so the
            // landing shows the player standing still.
            Local.moveInputVector = new Vector2(0f, 1f);
            Local.Jump_performed();
            Play("jump while walking forward", 0.5f);
            Local.moveInputVector = new Vector2(0f, 0f);
            Play("land", 0.5f);
            Host("the player goes back to the teammate");
            // Back at the origin, the teammate is again 1.2 units in front.
            Local.transform.position = Vector3.zero;
            _scene.Hud.PingScan_performed();
            Play("scan", 0.5f);
            Local.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Play("look at the large axle", 0.5f);
            // Only the player's side is cleared; the shovel keeps playerHeldBy. This leaves both
            // hands free for the two-handed grab and lets the check below hand the shovel back.
            Local.currentlyHeldObjectServer = null;
            Local.isHoldingObject = false;
            Local.BeginGrabObject();
            Play("grab it", 0.5f);
            Local.Jump_performed();
            Play("jump holding it", 1f);
            Local.DiscardHeldObject();
            Local.transform.rotation = Quaternion.identity;
            // The shovel is restored only if it still names the local player as its holder.
            if (_scene.Shovel.playerHeldBy == Local)
            {
                Local.currentlyHeldObjectServer = _scene.Shovel;
                Local.isHoldingObject = true;
            }
            // All five interactions happen within one frame, before Play advances time.
            for (int i = 0; i < 5; i++)
                _scene.Door.Interact(Local.thisPlayerBody);
            Play("use the door five times", 0.5f);
            _scene.Terminal.screenText.text = "moons";
            _scene.Terminal.ParsePlayerSentence();
            Play("type moons into the terminal", 0.5f);
            // Three swings in one frame, toward the teammate in front, unless the run is solo.
            for (int i = 0; i < 3; i++)
                _scene.Shovel.SwingShovel();
            Play("swing the shovel at the teammate three times", 0.5f);
            _scene.Settings.ChangeGamma(0.3f);
            _scene.Settings.SaveSettingsToPrefs();
            Play("change gamma and save the settings", 0.5f);
            // Fear is held at 0.8 for 250 frames, then reset to 0 for 100 frames.
            _scene.Start.fearLevel = 0.8f;
            Play("scared", 5f);
            _scene.Start.fearLevel = 0f;
            Play("calm", 2f);
            Local.DamagePlayer(10);
            Play("take 10 damage", 0.5f);

            Host("the player goes inside the facility, alone");
            Local.isInsideFactory = true;
            Local.isPlayerAlone = true;
            // Six cycles of 10 s walking and 5 s standing make 90 s inside. The walks alternate
            // forward and back, so the player ends near where they started.
            for (int i = 0; i < 6; i++)
            {
                Walk("inside, walking", 10f, i % 2 == 0 ? 1f : -1f);
                Play("inside, standing", 5f);
            }

            Host("the player quits mid-round");
            // Destroy takes effect after the current frame, so a single FrameTime phase (the loop
            // runs while played < 0.01, one frame) lets the status line show the round after the
            // quit.
            UnityEngine.Object.Destroy(_scene.Round);
            Play("quit", FrameTime);
        }

        /// <summary>Reconnects to the round the last run quit: the ship has landed on the same seed and level.</summary>
        private static void PlayRejoin()
        {
            // Seed, level ID and current level are set directly on both managers, matching the
            // round PlayRound generated, without generating the level again.
            _scene.Start.randomMapSeed = Seed;
            _scene.Start.currentLevelID = 0;
            _scene.Start.currentLevel = _scene.Round.currentLevel = _scene.Start.levels[0];
            Land();
            Host("the reconnect plug-in restores the player");
            // The flag is true for exactly one second of frames, then cleared before the player
            // walks.
            ReconnectState.IsRestoringMidRound = true;
            Play("restoring", 1f);
            ReconnectState.IsRestoringMidRound = false;
            Walk("walk", 5f, 1f);
            Play("stand still", 5f);

            _scene.Start.EndOfGame();
            Play("end of the round", 1f);
            _scene.Start.ReviveDeadPlayers();
            // After ending and reviving, the ship-phase flags are set back to the opposite of
            // Land's before level 1 is generated for the next day.
            _scene.Start.inShipPhase = true;
            _scene.Start.shipHasLanded = false;
            _scene.Day.currentDayTimeStarted = false;
            _scene.Round.GenerateNewLevelClientRpc(Seed + 1, 1);
            Play("the next day, at the company building", 1f);
        }

        private static void Land()
        {
            // PlayRound and PlayRejoin both use this to move from the ship phase into the landed
            // day.
            _scene.Start.inShipPhase = false;
            _scene.Start.shipHasLanded = true;
            _scene.Day.currentDayTimeStarted = true;
            Host("the ship has landed and the day has started");
        }

        private static void Walk(string phase, float seconds, float forward)
        {
            // Forward 1 walks forward and -1 walks backward. Input is cleared afterwards, so the
            // next phase starts standing.
            Local.moveInputVector = new Vector2(0f, forward);
            Play(phase, seconds);
            Local.moveInputVector = new Vector2(0f, 0f);
        }

        /// <summary>Plays the phase at a fixed frame time, then prints the player's status.</summary>
        private static void Play(string phase, float seconds)
        {
            // Moved distance is straight-line from here, so a phase that goes out and back would
            // show close to zero.
            Vector3 from = Local.transform.position;
            // The half-frame tolerance stops accumulated float error from adding a frame: for 1 s,
            // played runs 0 to 0.98, giving 50 frames, not 51.
            for (float played = 0f; played < seconds - FrameTime / 2f; played += FrameTime)
                HostLoop.Frame(FrameTime);

            IngamePlayerSettings.Settings settings = _scene.Settings.settings;
            // The mic counts as on only when the saved settings enable it and the voice module is
            // not muted.
            bool micOn = settings.micEnabled && !_scene.Start.voiceChatModule.IsMuted;
            GrabbableObject held = Local.currentlyHeldObjectServer;
            Console.WriteLine(
                $"[status] {Time.time:0.0} s, {phase}: speed {Local.movementSpeed:0.00}, moved {Vector3.Distance(from, Local.transform.position):0.0} m, " +
                $"weight {Local.carryWeight:0.00}, health {Local.health}, fear {_scene.Start.fearLevel:0.00}, drunk {Local.drunkness:0.00}, " +
                $"insanity {Local.insanityLevel:0.0}, gamma {_scene.Gamma.gamma.value.w:0.00}, volume {AudioListener.volume:0.00}, " +
                $"mic {(micOn ? "on" : "off")}, HUD {(_scene.Hud.hudHidden ? "hidden" : "shown")}, " +
                $"holding {(held != null ? held.itemProperties.itemName : "nothing")}, tip \"{Local.cursorTip.text}\"");
        }

        private static void Host(string happening) => Console.WriteLine($"[host] {happening}");
    }
}
