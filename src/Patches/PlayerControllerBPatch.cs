/*
 * Harmony patches on the player controller apply the active handicap to the local player only, and
 * every handler returns early for other players. The Update prefix temporarily changes carry
 * weight and movement speed, and the Update postfix restores the weight and then runs one
 * per-handicap routine each frame. All the routines share HandicapState: its DamageTimer gates the
 * periodic damage, and its ModFearFactor is pushed into the game's fear level. Other patches block
 * crouching, jumping or grabbing, replace hover tips, force item drops, or scale damage, depending
 * on the active handicap.
 */
using GameNetcodeStuff;
using HandicappedCompany.Compat;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace HandicappedCompany.Patches
{
    /// <summary>
    /// Each nested attribute names a PlayerControllerB method, and each handler's name says whether
    /// it runs before or after that method.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerControllerBPatch
    {
        /// <summary>
        /// Added to carryWeight for the Weighty handicap during Update.
        /// </summary>
        private const float WeightyExtraCarryWeight = 0.6f;
        /// <summary>
        /// NoLegs keeps only this fraction of the weight above 1, so items slow the player half as
        /// much.
        /// </summary>
        private const float NoLegsWeightPenaltyScale = 0.5f;
        /// <summary>
        /// Reads the private isJumping flag, which both the grounded test and the jump postfix
        /// need.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, bool> IsJumpingRef =
            AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");

        /// <summary>
        /// The prefix hands the real carry weight to the postfix through __state, so the inflated
        /// value exists only while the game's Update runs.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void UpdatePrefix(PlayerControllerB __instance, out float __state)
        {
            // -1 means nothing was saved. The postfix restores the weight only when __state is at
            // least 0.
            __state = -1f;
            var state = HandicapState.Instance;

            if (!HandicapState.IsLocalPlayer(__instance) || __instance.isPlayerDead)
                return;

            // Weighty and NoLegs are checked with else-if, so at most one of them changes the
            // weight. For example, a weight of 1.2 becomes 1.8 during Update, clamped to the range
            // 1 to 10.
            if (state.IsActive(HandicapType.Weighty))
            {
                __state = __instance.carryWeight;
                __instance.carryWeight = Mathf.Clamp(__instance.carryWeight + WeightyExtraCarryWeight, 1f, 10f);
            }
            else if (state.IsActive(HandicapType.NoLegs))
            {
                __state = __instance.carryWeight;
                // Worked example: a weight of 1.4 has 0.4 excess, which is halved to 0.2, so
                // Update sees 1.2.
                float excessCarryWeight = Mathf.Max(0f, __instance.carryWeight - 1f);
                __instance.carryWeight = 1f + excessCarryWeight * NoLegsWeightPenaltyScale;

                // The player counts as grounded only on the ground and not jumping, climbing or in
                // a vehicle animation. A missing controller counts as not grounded.
                bool grounded = __instance.thisController != null &&
                                __instance.thisController.isGrounded &&
                                !IsJumpingRef(__instance) &&
                                !__instance.isClimbingLadder &&
                                !__instance.inVehicleAnimation;

                // A grounded NoLegs player cannot walk at all. Speed 4.6 is allowed only in the
                // air, on ladders or in vehicles.
                __instance.movementSpeed = grounded ? 0f : HandicapState.VanillaMovementSpeed;
            }
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerControllerB __instance, float __state)
        {
            // Restores the weight saved by the prefix before any early return. This runs even if
            // the player died during Update.
            if (__state >= 0f)
                __instance.carryWeight = __state;

            var state = HandicapState.Instance;

            if (!HandicapState.IsLocalPlayer(__instance) || __instance.isPlayerDead)
                return;

            float dt = Time.deltaTime;
            // DamageTimer counts up every frame for all handicaps. Each damaging routine resets
            // it, so the timer sets how often it may hit.
            state.DamageTimer += dt;
            if (state.TipCooldown > 0f)
                state.TipCooldown -= dt;

            // While no handicap was rolled this round, a restore from a rejoin is tried again on
            // every frame.
            if (!state.HandicapRolledThisRound)
                MidMatchReconnectCompat.TryRestoreRejoinHandicap(__instance);

            switch (state.ActiveHandicap)
            {
                case HandicapType.Hyperactive:
                    UpdateHyperactive(__instance, state, dt);
                    break;

                case HandicapType.Paranoid:
                    UpdateParanoid(__instance, state, dt);
                    break;

                case HandicapType.Drunk:
                    // Drunkenness is set again every frame, so the game cannot let it wear off.
                    __instance.drunkness = 0.75f;
                    break;

                case HandicapType.Talkative:
                    UpdateTalkative(__instance, state, dt);
                    break;

                case HandicapType.Illiterate:
                    // The HUD is hidden again every frame while the Illiterate flag is set.
                    if (state.IlliterateActive && HUDManager.Instance != null)
                        HUDManager.Instance.HideHUD(true);
                    break;

                case HandicapType.Butterfingers:
                    UpdateButterfingers(__instance, state, dt);
                    break;

                case HandicapType.Narcoleptic:
                    UpdateNarcoleptic(__instance, state, dt);
                    break;

                case HandicapType.Lobotomy:
                    UpdateLobotomy(__instance, state, dt);
                    break;

                case HandicapType.Blind:
                    state.ApplyBlindGammaOverride();
                    break;
            }

            // Position is recorded after the switch, so UpdateHyperactive compares the current
            // position against the previous frame's.
            state.LastPlayerPosition = __instance.transform.position;
            state.HasLastPlayerPosition = true;

            // Only these three handicaps drive the game's fear from ModFearFactor. Paranoid and
            // Butterfingers only read the game's fear.
            bool fearSensitive = state.ActiveHandicap == HandicapType.Introvert
                                 || state.ActiveHandicap == HandicapType.Extrovert
                                 || state.ActiveHandicap == HandicapType.Hyperactive;

            if (!fearSensitive)
                return;

            float previousFear = state.ModFearFactor;
            // Mod fear decays slowly, by 0.01 per second, before it is applied.
            state.ModFearFactor = Mathf.Clamp01(state.ModFearFactor - (dt / 100f));

            if (StartOfRound.Instance == null)
                return;

            // The game's fear is raised to the mod's level when it is lower. It is lowered
            // together with the mod's value only when it sits within 0.02 of last frame's mod
            // value. Example: mod fear falls from 0.50 to 0.4998 and the game shows 0.51, so the
            // game's fear drops to 0.4998. If the game shows 0.8 from a real scare, it is left
            // alone.
            if (StartOfRound.Instance.fearLevel < state.ModFearFactor)
                StartOfRound.Instance.fearLevel = state.ModFearFactor;
            else if (state.ModFearFactor < previousFear &&
                     StartOfRound.Instance.fearLevel <= previousFear + 0.02f)
                StartOfRound.Instance.fearLevel = state.ModFearFactor;
        }

        /// <summary>
        /// Punishes standing still after landing: idling raises fear toward 0.74 and then deals
        /// damage, while moving or being inside the ship lowers it.
        /// </summary>
        private static void UpdateHyperactive(PlayerControllerB player, HandicapState state, float dt)
        {
            if (StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded)
                return;

            // Inside the ship or elevator, fear drains at 0.8 per second and no damage is
            // possible.
            if (player.isInHangarShipRoom || player.isInElevator)
            {
                state.ModFearFactor = Mathf.Max(0f, state.ModFearFactor - dt * 0.8f);
                return;
            }

            if (player.inSpecialInteractAnimation && !player.isClimbingLadder)
                return;

            // Movement is judged by both actual displacement since last frame and input. On a
            // ladder, only vertical input counts, so holding sideways input while stuck still
            // counts as idle.
            bool isMoving = state.HasLastPlayerPosition &&
                            (player.transform.position - state.LastPlayerPosition).sqrMagnitude > 0.0001f;
            bool hasMoveInput = player.moveInputVector.sqrMagnitude >= 0.01f;
            bool wasIdle = player.isClimbingLadder
                ? !isMoving && Mathf.Abs(player.moveInputVector.y) <= 0.05f
                : !hasMoveInput && !isMoving;

            if (wasIdle)
            {
                // Fear climbs 1.5 per second, so it reaches the 0.74 cap about half a second after
                // starting from 0.
                state.ModFearFactor = Mathf.Min(0.74f, state.ModFearFactor + dt * 1.5f);

                // At the cap, 1 damage is dealt at most every 0.05 seconds, which is up to about
                // 20 damage per second.
                if (state.ModFearFactor >= 0.74f && state.DamageTimer >= 0.05f)
                {
                    state.DamageTimer = 0f;
                    player.DamagePlayer(1, causeOfDeath: CauseOfDeath.Unknown);
                }
                return;
            }

            state.ModFearFactor = Mathf.Max(0f, state.ModFearFactor - dt * 0.5f);
        }

        /// <summary>
        /// Deals fear-scaled damage once per second while the game's fear is at least 0.1, and
        /// plays random hallucination sounds after landing.
        /// </summary>
        private static void UpdateParanoid(PlayerControllerB player, HandicapState state, float dt)
        {
            if (StartOfRound.Instance != null
                && StartOfRound.Instance.fearLevel >= 0.1f
                && state.DamageTimer >= 1f)
            {
                if (player.health > 1)
                {
                    // Damage steps up with fear: 1 below 0.4, 3 from 0.4, and 6 from 0.74.
                    // Example: fear 0.5 gives 3, but with 2 health it is capped to 1. This damage
                    // can never kill.
                    int extraDamage = 1;
                    if (StartOfRound.Instance.fearLevel >= 0.4f)
                        extraDamage += 2;
                    if (StartOfRound.Instance.fearLevel >= 0.74f)
                        extraDamage += 3;

                    extraDamage = Mathf.Min(extraDamage, player.health - 1);
                    if (extraDamage > 0)
                        player.DamagePlayer(extraDamage, causeOfDeath: CauseOfDeath.Unknown);
                }

                // The timer is reset even when health was 1 and no damage was dealt, so the next
                // check waits another full second.
                state.DamageTimer = 0f;
            }

            if (StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded)
            {
                state.HallucinationTimer += dt;
                // When the timer passes the scheduled delay, it is cleared and a new delay is
                // chosen before the sound plays.
                if (state.HallucinationTimer >= state.NextHallucinationDelay)
                {
                    state.HallucinationTimer = 0f;
                    state.ScheduleNextHallucination();
                    HallucinationAudio.PlayRandomHallucination(player);
                }
            }
        }

        /// <summary>
        /// After landing and outside the terminal and quick menu, counts down and then fires a
        /// white flash with ear ringing, scheduling the next flash each time.
        /// </summary>
        private static void UpdateLobotomy(PlayerControllerB player, HandicapState state, float dt)
        {
            if (StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded)
                return;

            if (player.inTerminalMenu || (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen))
                return;

            state.LobotomyCountdown -= dt;
            if (state.LobotomyCountdown <= 0f)
            {
                state.ScheduleNextLobotomyFlash();

                // Random intensity in [0.75, 1.0) for the visual flash
                float intensity = 0.75f + (float)(state.Rng.NextDouble() * 0.25);

                // Max is used so a weaker roll never cuts short a stronger flash or ringing
                // already running. Example: an intensity of 0.8 rings the ears for at least 0.68.
                if (HUDManager.Instance != null)
                    HUDManager.Instance.flashFilter = Mathf.Max(HUDManager.Instance.flashFilter, intensity);

                if (SoundManager.Instance != null)
                    SoundManager.Instance.earsRingingTimer = Mathf.Max(SoundManager.Instance.earsRingingTimer, intensity * 0.85f);
            }
        }

        /// <summary>
        /// Ties movement speed to the local player's voice chat amplitude, smoothing changes
        /// between frames.
        /// </summary>
        private static void UpdateTalkative(PlayerControllerB player, HandicapState state, float dt)
        {
            if (IngamePlayerSettings.Instance == null ||
                !IngamePlayerSettings.Instance.settings.micEnabled ||
                StartOfRound.Instance == null ||
                StartOfRound.Instance.voiceChatModule == null)
            {
                // Without a working mic or voice module, full speed is given, so a player who
                // cannot speak is never stuck.
                player.movementSpeed = HandicapState.VanillaMovementSpeed;
                return;
            }

            var comms = StartOfRound.Instance.voiceChatModule;
            var myVoice = string.IsNullOrEmpty(comms.LocalPlayerName)
                ? null
                : comms.FindPlayer(comms.LocalPlayerName);

            float targetSpeed = 0.6f;
            // Speaking scales speed at 140 per unit of amplitude, clamped between 0.6 and 4.6.
            // Example: an amplitude of 0.02 gives 2.8. Silence targets 0.6.
            if (myVoice != null && myVoice.IsSpeaking)
                targetSpeed = Mathf.Clamp(myVoice.Amplitude * 140f, 0.6f, HandicapState.VanillaMovementSpeed);

            // Speed rises four times faster than it falls, so speech takes effect quickly and
            // fades out gently.
            float lerpMultiplier = targetSpeed > state.TalkativeCurrentSpeed ? 10f : 2.5f;
            state.TalkativeCurrentSpeed = Mathf.Lerp(state.TalkativeCurrentSpeed, targetSpeed, dt * lerpMultiplier);
            player.movementSpeed = state.TalkativeCurrentSpeed;
        }

        /// <summary>
        /// Once the game's fear is at least 0.4, rolls a 25% drop chance every 4 seconds. The timer
        /// keeps its progress while fear is lower.
        /// </summary>
        private static void UpdateButterfingers(PlayerControllerB player, HandicapState state, float dt)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.fearLevel < 0.4f)
                return;

            state.ButterfingersFearTimer += dt;
            if (state.ButterfingersFearTimer >= 4.0f)
            {
                state.ButterfingersFearTimer = 0f;
                TryButterfingersDrop(player, state, 0.25);
            }
        }

        /// <summary>
        /// Cycles between awake, where a countdown runs, and asleep, where the screen fades to
        /// black and input is locked until the timer ends or damage wakes the player.
        /// </summary>
        private static void UpdateNarcoleptic(PlayerControllerB player, HandicapState state, float dt)
        {
            if (StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded)
                return;

            if (state.NarcolepsySleepRemaining > 0f)
            {
                state.NarcolepsySleepRemaining -= dt;
                // The fade rises 3.5 per second toward 0.96. Input is locked once it reaches 0.35,
                // about 0.1 seconds in, and NarcolepsyLockedInput makes this happen only once per
                // sleep.
                state.NarcolepsyFadeAlpha = Mathf.MoveTowards(state.NarcolepsyFadeAlpha, 0.96f, dt * 3.5f);

                if (state.NarcolepsyFadeAlpha >= 0.35f && !state.NarcolepsyLockedInput)
                {
                    player.disableMoveInput = true;
                    player.disableLookInput = true;
                    state.NarcolepsyLockedInput = true;
                }

                if (state.NarcolepsySleepRemaining <= 0f)
                {
                    state.WakeUpFromNarcolepsy(player);
                }
            }
            else
            {
                // While awake, any leftover fade clears at 2.5 per second.
                if (state.NarcolepsyFadeAlpha > 0f)
                    state.NarcolepsyFadeAlpha = Mathf.MoveTowards(state.NarcolepsyFadeAlpha, 0f, dt * 2.5f);

                // The countdown pauses in the terminal and in the quick menu.
                if (!player.inTerminalMenu && (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen))
                {
                    state.NarcolepsyCountdown -= dt;
                    if (state.NarcolepsyCountdown <= 0f)
                    {
                        // Sleep lasts 5 to 7 seconds. The next frame enters the asleep branch.
                        state.NarcolepsySleepRemaining = (float)(5.0 + state.Rng.NextDouble() * 2.0);
                    }
                }
            }
        }

        /// <summary>
        /// Shared drop roll used by fear, jumping and damage. It does nothing unless Butterfingers
        /// is active, the player is local and alive, and the player is holding an item outside grab
        /// or special animations.
        /// </summary>
        internal static void TryButterfingersDrop(PlayerControllerB player, HandicapState state, double chance)
        {
            if (!state.IsActive(HandicapType.Butterfingers) || !HandicapState.IsLocalPlayer(player) ||
                player.isPlayerDead || !player.isHoldingObject || player.currentlyHeldObjectServer == null ||
                player.isGrabbingObjectAnimation || player.inSpecialInteractAnimation)
                return;

            if (state.Rng.NextDouble() < chance)
            {
                player.DiscardHeldObject(false, null, default, true);
            }
        }

        /// <summary>
        /// Runs after the game's sanity update and overrides insanity for Introvert and Extrovert,
        /// turning high insanity into fear and damage.
        /// </summary>
        [HarmonyPatch("SetPlayerSanityLevel")]
        [HarmonyPostfix]
        private static void SetPlayerSanityLevelPostfix(PlayerControllerB __instance)
        {
            var state = HandicapState.Instance;
            if (!HandicapState.IsLocalPlayer(__instance) || __instance.isPlayerDead)
                return;

            bool intro = state.IsActive(HandicapType.Introvert);
            bool extro = state.IsActive(HandicapType.Extrovert);
            if (!intro && !extro)
                return;

            // Applies only on the moon during the day, never in the ship phase.
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase ||
                TimeOfDay.Instance == null || !TimeOfDay.Instance.currentDayTimeStarted)
                return;

            if (intro)
            {
                // An introvert loses 4 per second when alone and gains 3.5 per second with others.
                // The value is clamped between 0 and 50.
                float rate = __instance.isPlayerAlone ? -4f : 3.5f;
                __instance.insanityLevel = Mathf.Clamp(__instance.insanityLevel + Time.deltaTime * rate, 0f, 50f);
            }
            else
            {
                // An extrovert gains 2.5 per second when alone and loses 4.5 per second with
                // others.
                float rate = __instance.isPlayerAlone ? 2.5f : -4.5f;
                __instance.insanityLevel = Mathf.Clamp(__instance.insanityLevel + Time.deltaTime * rate, 0f, 50f);
            }

            // At the cap of 50, fear is set to 0.76 and 1 damage is dealt every 0.35 seconds. From
            // 45 a one-time warning tip is shown, and from 35 a mild fear is set. Below 35 fear is
            // not set here and decays in Update.
            if (__instance.insanityLevel >= 50f)
            {
                state.ModFearFactor = 0.76f;
                if (state.DamageTimer >= 0.35f)
                {
                    __instance.DamagePlayer(1);
                    state.DamageTimer = 0f;
                }
            }
            else if (__instance.insanityLevel >= 45f)
            {
                state.ModFearFactor = 0.42f;
                if (!state.IntroExtroTipShown)
                {
                    state.IntroExtroTipShown = true;
                    string tip = intro
                        ? "Get away from people!\nYou'll start taking damage from being introverted!"
                        : "Get back to people!\nYou'll start taking damage from being extroverted!";
                    HUDManager.Instance?.DisplayTip("Handicapped Company", tip, true, false, "LC_Tip1");
                }
            }
            else if (__instance.insanityLevel >= 35f)
            {
                state.ModFearFactor = 0.15f;
            }
        }

        /// <summary>
        /// Only crouching down is refused; standing up passes, so ActivateHandicap can stand a
        /// crouching player up.
        /// </summary>
        [HarmonyPatch("Crouch")]
        [HarmonyPrefix]
        private static bool CrouchPrefix(PlayerControllerB __instance, bool crouch)
        {
            if (crouch && HandicapState.Instance.IsActive(HandicapType.Hyperactive) && HandicapState.IsLocalPlayer(__instance))
                return false;
            return true;
        }

        [HarmonyPatch("Crouch_performed")]
        [HarmonyPrefix]
        private static bool CrouchPerformedPrefix(PlayerControllerB __instance)
        {
            if (HandicapState.Instance.IsActive(HandicapType.Hyperactive) && HandicapState.IsLocalPlayer(__instance))
            {
                // Only the input handler shows the tip. The tip helper takes a 2-second value,
                // which appears to space out repeats.
                HandicapState.Instance.ShowCooldownTip("Handicapped Company", "nuh uh", 2f, false);
                return false;
            }
            return true;
        }

        [HarmonyPatch("Jump_performed")]
        [HarmonyPrefix]
        private static bool JumpPerformedPrefix(PlayerControllerB __instance)
        {
            var state = HandicapState.Instance;
            if (!HandicapState.IsLocalPlayer(__instance))
                return true;

            // Jumping is blocked during narcoleptic sleep once input is locked.
            if (state.IsActive(HandicapType.Narcoleptic) && state.NarcolepsyLockedInput)
                return false;

            if (state.IsActive(HandicapType.NoLegs) && __instance.twoHanded)
            {
                state.ShowCooldownTip("Handicapped Company", "Too heavy to jump with a two-handed item!", 2.5f, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs after the game's jump handler, so isJumping shows whether a jump actually started
        /// before a 20% drop is rolled.
        /// </summary>
        [HarmonyPatch("Jump_performed")]
        [HarmonyPostfix]
        private static void JumpPerformedPostfix(PlayerControllerB __instance)
        {
            var state = HandicapState.Instance;
            if (!state.IsActive(HandicapType.Butterfingers) || !HandicapState.IsLocalPlayer(__instance))
                return;

            if (IsJumpingRef(__instance))
                TryButterfingersDrop(__instance, state, 0.2);
        }

        [HarmonyPatch("SetHoverTipAndCurrentInteractTrigger")]
        [HarmonyPostfix]
        private static void SetHoverTipPostfix(PlayerControllerB __instance)
        {
            if (!HandicapState.Instance.IsActive(HandicapType.Weak) || !HandicapState.IsLocalPlayer(__instance) ||
                __instance.isGrabbingObjectAnimation || __instance.inSpecialMenu ||
                (__instance.quickMenuManager != null && __instance.quickMenuManager.isMenuOpen) ||
                __instance.gameplayCamera == null)
                return;

            if (TryGetLookedAtTwoHandedItem(__instance, out _))
            {
                __instance.cursorIcon.enabled = true;
                __instance.cursorTip.text = "You are too weak";
            }
        }

        [HarmonyPatch("BeginGrabObject")]
        [HarmonyPrefix]
        private static bool BeginGrabObjectPrefix(PlayerControllerB __instance)
        {
            var state = HandicapState.Instance;
            if (!HandicapState.IsLocalPlayer(__instance))
                return true;

            if (state.IsActive(HandicapType.Weak) && TryGetLookedAtTwoHandedItem(__instance, out _))
            {
                state.ShowCooldownTip("Handicapped Company", "You are too weak to pick up two-handed items!", 3f, false);
                return false;
            }

            if (state.IsActive(HandicapType.Depression) && state.Rng.NextDouble() < 0.35)
                return false;

            return true;
        }

        /// <summary>
        /// Mirrors a grab check: a ray from the camera within grab distance must hit a two-handed
        /// item with the PhysicsProp tag, and a line to the item must not be blocked by the second
        /// layer mask.
        /// </summary>
        private static bool TryGetLookedAtTwoHandedItem(PlayerControllerB player, out GrabbableObject item)
        {
            item = null;
            if (player.gameplayCamera == null)
                return false;

            if (!Physics.Raycast(
                    new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward),
                    out RaycastHit hit,
                    player.grabDistance,
                    832))
                return false;

            // Colliders on layers 8 and 30, or without the PhysicsProp tag, never count as items.
            if (hit.collider == null ||
                hit.collider.gameObject.layer == 8 || hit.collider.gameObject.layer == 30 ||
                hit.collider.tag != "PhysicsProp")
                return false;

            GrabbableObject candidate = hit.collider.GetComponent<GrabbableObject>();
            if (candidate == null || candidate.itemProperties == null || !candidate.itemProperties.twoHanded)
                return false;

            if (Physics.Linecast(
                    player.gameplayCamera.transform.position,
                    candidate.transform.position,
                    1073741824,
                    QueryTriggerInteraction.Ignore))
                return false;

            item = candidate;
            return true;
        }

        [HarmonyPatch("DamagePlayer")]
        [HarmonyPostfix]
        private static void DamagePlayerPostfix(PlayerControllerB __instance, int damageNumber)
        {
            var state = HandicapState.Instance;
            if (damageNumber <= 0 || !HandicapState.IsLocalPlayer(__instance))
                return;

            if (state.IsActive(HandicapType.Narcoleptic))
                state.WakeUpFromNarcolepsy(__instance);

            if (state.IsActive(HandicapType.Butterfingers))
                TryButterfingersDrop(__instance, state, 0.45);
        }

        /// <summary>
        /// While the Weak local player's shovel is swinging, halves damage dealt to other players,
        /// with a minimum of 1; a hit with no force stays harmless. Example: 5 becomes 2, 1 stays 1
        /// and 0 stays 0.
        /// </summary>
        [HarmonyPatch("DamagePlayerFromOtherClientServerRpc")]
        [HarmonyPrefix]
        private static void WeakShovelPlayerDamagePrefix(ref int damageAmount)
        {
            var state = HandicapState.Instance;
            if (state.IsWeakLocalShovelSwinging && state.IsActive(HandicapType.Weak))
                damageAmount = Mathf.Min(damageAmount, Mathf.Max(1, damageAmount / 2));
        }
    }
}
