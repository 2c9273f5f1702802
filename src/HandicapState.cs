/*
 * Holds the shared state for the one handicap the local player carries each round: BepInEx config
 * entries, the active handicap with its timers, and a rejoin record kept in PlayerPrefs.
 * Initialize binds every config entry, loads any saved rejoin record, then builds the list of
 * enabled handicaps. The Harmony patches read and change the same singleton fields, so they all
 * see one handicap at a time. ResetHandicap puts movement, input, HUD, gamma and audio settings
 * back to normal for whichever handicap is ending. A persistent overlay object draws the
 * narcolepsy fade from a shared alpha value.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HandicappedCompany
{
    /// <summary>
    /// None is the no-handicap value that ActiveHandicap holds between rounds and that the rejoin
    /// lookups return when they find nothing. The numeric values are written to PlayerPrefs as
    /// integers, so reordering or inserting members changes how records that are already stored are
    /// read back.
    /// </summary>
    public enum HandicapType
    {
        None,
        Blind,
        Deaf,
        Mute,
        NoLegs,
        Illiterate,
        Introvert,
        Extrovert,
        Weighty,
        Weak,
        Paranoid,
        Hyperactive,
        Talkative,
        Drunk,
        Butterfingers,
        Narcoleptic,
        BrokenVisor,
        Lobotomy,
        Depression
    }

    /// <summary>
    /// A single shared instance reached through Instance; every field is public and is changed
    /// directly by the patches, with no locking.
    /// </summary>
    public sealed class HandicapState
    {
        public static HandicapState Instance { get; } = new HandicapState();

        /// <summary>
        /// Both stay null until Initialize runs; ReloadConfig returns early while Config is null.
        /// </summary>
        public ConfigFile Config { get; private set; }
        public ManualLogSource Log { get; private set; }

        /// <summary>
        /// Keyed by handicap, so binding the same handicap again replaces its entry instead of
        /// adding a second one.
        /// </summary>
        public readonly Dictionary<HandicapType, ConfigEntry<bool>> HandicapToggles = new Dictionary<HandicapType, ConfigEntry<bool>>();
        /// <summary>
        /// Rebuilt by ReloadConfig from the toggles whose value is true, in the dictionary's
        /// enumeration order.
        /// </summary>
        public readonly List<HandicapType> AvailableHandicaps = new List<HandicapType>();

        public ConfigEntry<int> HandicapChanceConfig;
        public ConfigEntry<int> ChatAnnouncementConfig;
        public ConfigEntry<bool> AllowMuteWhileMutedConfig;
        public ConfigEntry<bool> AllowMuteWhenSoloConfig;
        public ConfigEntry<bool> AllowVertsWhenSoloConfig;
        public ConfigEntry<bool> AllowTalkativeWhileMutedConfig;
        public ConfigEntry<float> ParanoidMinIntervalConfig;
        public ConfigEntry<float> ParanoidMaxIntervalConfig;

        public HandicapType ActiveHandicap;
        public bool HandicapRolledThisRound;
        /// <summary>
        /// The HUD patches hide the HUD only when this flag is set and ActiveHandicap is
        /// Illiterate.
        /// </summary>
        public bool IlliterateActive;
        /// <summary>
        /// Set by ResetHandicap when Illiterate ends while the player is dead, so the HUD reveal
        /// can happen later; ResetHandicap never clears it.
        /// </summary>
        public bool NeedsHudRevealAfterRound;

        /// <summary>
        /// The stored value has the form seed|levelId|handicap|ticks, with the handicap as its
        /// integer value and the ticks as UTC ticks.
        /// </summary>
        private const string RejoinPrefsKey = "HandicappedCompany_RejoinState_v1";
        /// <summary>
        /// Records older than two hours are thrown away both when they are loaded and when they are
        /// looked up.
        /// </summary>
        private static readonly TimeSpan RejoinExpiry = TimeSpan.FromHours(2);
        private bool _hasSavedRejoin;
        private int _savedRejoinSeed;
        private int _savedRejoinLevelId;
        private HandicapType _savedRejoinHandicap;
        private DateTime _savedRejoinTimestampUtc;

        public float DamageTimer;
        public float HallucinationTimer;
        /// <summary>
        /// Unseeded and shared by the schedulers and the Depression patch, so every roll draws from
        /// one sequence.
        /// </summary>
        public readonly System.Random Rng = new System.Random();
        /// <summary>
        /// ResetHandicap puts this 14-second default back, and ScheduleNextHallucination overwrites
        /// it with a configured value.
        /// </summary>
        public float NextHallucinationDelay = 14f;
        public float ModFearFactor;
        public bool IntroExtroTipShown;

        public Vector3 LastPlayerPosition;
        public bool HasLastPlayerPosition;

        /// <summary>
        /// ResetHandicap writes this back as the player's movement speed, and it is the starting
        /// value for the Talkative speed.
        /// </summary>
        public const float VanillaMovementSpeed = 4.6f;
        public float LobotomyCountdown;
        /// <summary>
        /// Written into the w (gamma) component of the post-processing gamma by
        /// ApplyBlindGammaOverride.
        /// </summary>
        public const float BlindGammaOverride = -0.85f;
        public int WeakShovelSwingCount;
        public bool IsWeakLocalShovelSwinging;

        public float TipCooldown;

        public float ButterfingersFearTimer;

        public float NarcolepsyCountdown;
        public float NarcolepsySleepRemaining;
        public float NarcolepsyFadeAlpha;
        /// <summary>
        /// True only while narcolepsy code has disabled move and look input; ResetHandicap and
        /// WakeUpFromNarcolepsy re-enable input only when it is set, so input that other game code
        /// disabled is left alone.
        /// </summary>
        public bool NarcolepsyLockedInput;

        public float TalkativeCurrentSpeed = VanillaMovementSpeed;

        public bool IsActive(HandicapType type) => ActiveHandicap == type;

        /// <summary>
        /// Deaf and Mute change the player's own volume and mic settings in memory, and the
        /// settings patch refuses to save while this is true, so those forced values never reach
        /// stored prefs.
        /// </summary>
        public bool IsSettingsLocked =>
            ActiveHandicap == HandicapType.Deaf ||
            ActiveHandicap == HandicapType.Mute;

        /// <summary>
        /// Call once before anything reads the config entries. The rejoin record is loaded before
        /// the handicap list is built, and ReloadConfig(false) builds that list without re-reading
        /// the file that Bind has just read.
        /// </summary>
        public void Initialize(ConfigFile config, ManualLogSource log)
        {
            Config = config;
            Log = log;

            // AcceptableValueRange keeps the chance within 0 to 100.
            HandicapChanceConfig = Config.Bind(
                "General",
                "HandiChance",
                100,
                new ConfigDescription("Percentage chance (0-100) to receive a handicap each round.", new AcceptableValueRange<int>(0, 100)));

            // No value range is attached, so values other than 0, 1 or 2 are not rejected here.
            ChatAnnouncementConfig = Config.Bind(
                "General",
                "ChatAnnouncementType",
                0,
                "0 = Full chat message (\"[HC] Got the handicap: ...\").\n1 = Compact (\"[HC] ...\").\n2 = No chat message.");

            AllowMuteWhileMutedConfig = Config.Bind(
                "Auto-Disable",
                "AllowMuteWhileMuted",
                false,
                "Allow rolling Mute when your microphone is already disabled in settings.");

            AllowMuteWhenSoloConfig = Config.Bind(
                "Auto-Disable",
                "AllowMuteWhenSolo",
                false,
                "Allow rolling Mute when playing solo.");

            AllowVertsWhenSoloConfig = Config.Bind(
                "Auto-Disable",
                "AllowVertsWhenSolo",
                false,
                "Allow rolling Introvert/Extrovert when playing solo.");

            AllowTalkativeWhileMutedConfig = Config.Bind(
                "Auto-Disable",
                "AllowTalkativeWhileMuted",
                false,
                "Allow rolling Talkative when your microphone is disabled in settings.");

            // The minimum and maximum are bound separately, so a configured minimum above the
            // maximum is possible; ScheduleNextHallucination handles that case.
            ParanoidMinIntervalConfig = Config.Bind(
                "Paranoid",
                "HallucinationMinInterval",
                12f,
                new ConfigDescription("Minimum seconds between Paranoid sound hallucinations.", new AcceptableValueRange<float>(3f, 120f)));

            ParanoidMaxIntervalConfig = Config.Bind(
                "Paranoid",
                "HallucinationMaxInterval",
                24f,
                new ConfigDescription("Maximum seconds between Paranoid sound hallucinations.", new AcceptableValueRange<float>(3f, 180f)));

            // Clearing first removes any toggle that a repeated Initialize would not bind again.
            HandicapToggles.Clear();
            BindHandicapToggle(HandicapType.Blind, "Blind", "Lowest gamma (-0.85).");
            BindHandicapToggle(HandicapType.Deaf, "Deaf", "Mutes all game audio.");
            BindHandicapToggle(HandicapType.Mute, "Mute", "Disables your microphone in voice chat.");
            BindHandicapToggle(HandicapType.NoLegs, "NoLegs", "Cannot walk normally on the ground; move only by jumping. Weight affects you less, but two-handed items prevent jumping.");
            BindHandicapToggle(HandicapType.Illiterate, "Illiterate", "Hides your HUD and blocks submitting Terminal commands.");
            BindHandicapToggle(HandicapType.Introvert, "Introvert", "Being near teammates raises insanity; max insanity damages you.");
            BindHandicapToggle(HandicapType.Extrovert, "Extrovert", "Being alone raises insanity faster; max insanity damages you.");
            BindHandicapToggle(HandicapType.Weighty, "Weighty", "Adds extra carry weight (~63 lbs) on top of your inventory.");
            BindHandicapToggle(HandicapType.Weak, "Weak", "Cannot pick up two-handed items and shovel deals reduced damage.");
            BindHandicapToggle(HandicapType.Paranoid, "Paranoid", "Fear damages you and you randomly hallucinate.");
            BindHandicapToggle(HandicapType.Hyperactive, "Hyperactive", "Cannot crouch and must keep moving after the ship lands.");
            BindHandicapToggle(HandicapType.Talkative, "Talkative", "Microphone volume controls your movement speed.");
            BindHandicapToggle(HandicapType.Drunk, "Drunk", "Permanent TZP drunkenness.");
            BindHandicapToggle(HandicapType.Butterfingers, "Butterfingers", "Chance to drop your held item when jumping, getting scared, or taking damage.");
            BindHandicapToggle(HandicapType.Narcoleptic, "Narcoleptic", "Periodically nod off for a few seconds; taking damage wakes you up.");
            BindHandicapToggle(HandicapType.BrokenVisor, "BrokenVisor", "Disables your scanner and cracks your visor even at full health.");
            BindHandicapToggle(HandicapType.Lobotomy, "Lobotomy", "Randomly flashbangs you during the round.");
            BindHandicapToggle(HandicapType.Depression, "Depression", "Sometimes you refuse to pick up items, open doors, or interact with anything.");

            LoadSavedRejoinFromPrefs();

            ReloadConfig(false);
        }

        private void BindHandicapToggle(HandicapType type, string key, string description)
        {
            HandicapToggles[type] = Config.Bind("Handicaps", key, true, description);
        }

        /// <summary>
        /// Re-reads the file only when asked to and when the file exists, then rebuilds
        /// AvailableHandicaps. For example, with Blind and Deaf set to false, the rebuilt list
        /// holds the other sixteen handicaps.
        /// </summary>
        public void ReloadConfig(bool reloadFromDisk = true)
        {
            if (Config == null)
            {
                return;
            }

            if (reloadFromDisk && System.IO.File.Exists(Config.ConfigFilePath))
            {
                Config.Reload();
            }

            AvailableHandicaps.Clear();
            foreach (KeyValuePair<HandicapType, ConfigEntry<bool>> pair in HandicapToggles)
            {
                if (pair.Value.Value)
                {
                    AvailableHandicaps.Add(pair.Key);
                }
            }
        }

        /// <summary>
        /// The in-memory record is set before the PlayerPrefs write, and write errors are
        /// swallowed, so the record still works for this session if persisting fails. For example,
        /// seed 1234, level 5 and Weak (value 9) are stored as "1234|5|9|" followed by the current
        /// UTC ticks.
        /// </summary>
        public void SaveRejoinHandicap(int seed, int levelId, HandicapType handicap)
        {
            _hasSavedRejoin = true;
            _savedRejoinSeed = seed;
            _savedRejoinLevelId = levelId;
            _savedRejoinHandicap = handicap;
            _savedRejoinTimestampUtc = DateTime.UtcNow;
            try
            {
                PlayerPrefs.SetString(
                    RejoinPrefsKey,
                    string.Format("{0}|{1}|{2}|{3}", seed, levelId, (int)handicap, _savedRejoinTimestampUtc.Ticks));
                PlayerPrefs.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The in-memory record is cleared even if deleting the prefs key throws.
        /// </summary>
        public void ClearSavedRejoinHandicap()
        {
            _hasSavedRejoin = false;
            _savedRejoinHandicap = HandicapType.None;
            try
            {
                if (PlayerPrefs.HasKey(RejoinPrefsKey))
                {
                    PlayerPrefs.DeleteKey(RejoinPrefsKey);
                    PlayerPrefs.Save();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing or malformed record is ignored and left in prefs. An expired record or an
        /// unknown handicap value is deleted. Any exception is swallowed, which leaves no saved
        /// record.
        /// </summary>
        private void LoadSavedRejoinFromPrefs()
        {
            try
            {
                string raw = PlayerPrefs.GetString(RejoinPrefsKey, string.Empty);
                if (string.IsNullOrEmpty(raw))
                {
                    return;
                }

                string[] parts = raw.Split('|');
                // Exactly four fields are required; a value such as "1|2|3" leaves no record
                // loaded.
                if (parts.Length != 4)
                {
                    return;
                }

                int seed;
                int levelId;
                int handicapValue;
                long ticks;
                if (!int.TryParse(parts[0], out seed) ||
                    !int.TryParse(parts[1], out levelId) ||
                    !int.TryParse(parts[2], out handicapValue) ||
                    !long.TryParse(parts[3], out ticks))
                {
                    return;
                }

                DateTime savedUtc = new DateTime(ticks, DateTimeKind.Utc);
                // HandicapType is backed by int, so the parsed integer can be checked directly; a
                // stored 0 (None) passes this check and loads as None.
                if (DateTime.UtcNow - savedUtc > RejoinExpiry || !Enum.IsDefined(typeof(HandicapType), handicapValue))
                {
                    ClearSavedRejoinHandicap();
                    return;
                }

                _hasSavedRejoin = true;
                _savedRejoinSeed = seed;
                _savedRejoinLevelId = levelId;
                _savedRejoinHandicap = (HandicapType)handicapValue;
                _savedRejoinTimestampUtc = savedUtc;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when a record exists, is under two hours old and matches both seed and
        /// level id. A mismatch leaves the record in place, while an expired record is deleted.
        /// </summary>
        public bool TryGetSavedRejoinHandicap(int seed, int levelId, out HandicapType handicap)
        {
            handicap = HandicapType.None;
            if (!_hasSavedRejoin)
            {
                return false;
            }

            if (DateTime.UtcNow - _savedRejoinTimestampUtc > RejoinExpiry)
            {
                ClearSavedRejoinHandicap();
                return false;
            }

            if (_savedRejoinSeed != seed || _savedRejoinLevelId != levelId)
            {
                return false;
            }

            handicap = _savedRejoinHandicap;
            return true;
        }

        /// <summary>
        /// Passing false keeps the persisted record, so a later TryGetSavedRejoinHandicap can still
        /// find it.
        /// </summary>
        public void ResetHandicap(bool clearSavedRejoin = true)
        {
            if (clearSavedRejoin)
            {
                ClearSavedRejoinHandicap();
            }

            // Kept before the fields are cleared because each restore step below depends on which
            // handicap just ended.
            HandicapType endingHandicap = ActiveHandicap;

            ActiveHandicap = HandicapType.None;
            HandicapRolledThisRound = false;
            IlliterateActive = false;
            DamageTimer = 0f;
            HallucinationTimer = 0f;
            NextHallucinationDelay = 14f;
            ModFearFactor = 0f;
            IntroExtroTipShown = false;
            HasLastPlayerPosition = false;
            LobotomyCountdown = 0f;
            WeakShovelSwingCount = 0;
            IsWeakLocalShovelSwinging = false;
            TipCooldown = 0f;
            ButterfingersFearTimer = 0f;
            NarcolepsyCountdown = 0f;
            NarcolepsySleepRemaining = 0f;
            NarcolepsyFadeAlpha = 0f;
            TalkativeCurrentSpeed = VanillaMovementSpeed;

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null)
            {
                // Speed is reset whatever the ending handicap was, not only after Talkative.
                localPlayer.movementSpeed = VanillaMovementSpeed;
                if (endingHandicap == HandicapType.Drunk)
                {
                    localPlayer.drunkness = 0f;
                }

                // Only the input lock that narcolepsy applied is undone.
                if (NarcolepsyLockedInput)
                {
                    localPlayer.disableMoveInput = false;
                    localPlayer.disableLookInput = false;
                }
            }

            NarcolepsyLockedInput = false;

            if (HUDManager.Instance != null)
            {
                if (endingHandicap == HandicapType.Illiterate)
                {
                    // A dead player's HUD is not revealed now; the flag records that the reveal is
                    // still owed.
                    bool deadNow = localPlayer != null && localPlayer.isPlayerDead;
                    if (!deadNow)
                    {
                        ForceRevealHud();
                    }
                    else
                    {
                        NeedsHudRevealAfterRound = true;
                    }
                }
                if (endingHandicap == HandicapType.BrokenVisor && localPlayer != null)
                {
                    // ActiveHandicap is already None, so the visor prefix no longer halves health,
                    // and the cracks are redrawn from the real health.
                    HUDManager.Instance.SetCracksOnVisor(localPlayer.health);
                }
            }

            if (IngamePlayerSettings.Instance != null)
            {
                if (endingHandicap == HandicapType.Blind)
                {
                    // Only one handicap is ever active, so returning here skips nothing that Blind
                    // would need.
                    RestoreUserGamma();
                    return;
                }

                if (endingHandicap == HandicapType.Deaf || endingHandicap == HandicapType.Mute)
                {
                    // Saving was blocked while Deaf or Mute was active, so reloading from prefs
                    // brings back the user's own volume and mic values; the update postfix no
                    // longer forces them because ActiveHandicap is now None.
                    IngamePlayerSettings.Instance.LoadSettingsFromPrefs();
                    IngamePlayerSettings.Instance.UpdateGameToMatchSettings();
                }
            }
        }

        public void ForceRevealHud()
        {
            if (HUDManager.Instance == null)
            {
                return;
            }

            // Resetting the hide trigger stops a pending hide from firing after the reveal.
            HUDManager.Instance.HideHUD(false);
            if (HUDManager.Instance.HUDAnimator != null)
            {
                HUDManager.Instance.HUDAnimator.ResetTrigger("hideHud");
                HUDManager.Instance.HUDAnimator.SetTrigger("revealHud");
            }
        }

        /// <summary>
        /// Writes into the shared profile, so every volume using that profile is affected. The lift
        /// RGB is zeroed and only the gamma offset is set, with its override flag on.
        /// </summary>
        public void ApplyBlindGammaOverride()
        {
            IngamePlayerSettings instance = IngamePlayerSettings.Instance;
            if (instance == null || instance.universalVolume == null || instance.universalVolume.sharedProfile == null)
            {
                return;
            }

            if (instance.universalVolume.sharedProfile.TryGet(out LiftGammaGain gammaGain))
            {
                gammaGain.gamma.SetValue(new UnityEngine.Rendering.Vector4Parameter(new Vector4(0f, 0f, 0f, BlindGammaOverride), true));
            }
        }

        /// <summary>
        /// Same write as the Blind override, but it uses the player's saved gammaSetting as the
        /// gamma offset.
        /// </summary>
        public void RestoreUserGamma()
        {
            IngamePlayerSettings instance = IngamePlayerSettings.Instance;
            if (instance == null || instance.universalVolume == null || instance.universalVolume.sharedProfile == null)
            {
                return;
            }

            if (instance.universalVolume.sharedProfile.TryGet(out LiftGammaGain gammaGain))
            {
                gammaGain.gamma.SetValue(new UnityEngine.Rendering.Vector4Parameter(new Vector4(0f, 0f, 0f, instance.settings.gammaSetting), true));
            }
        }

        /// <summary>
        /// Uniform between 25 and 55 seconds; for example, NextDouble of 0.5 gives 40.
        /// </summary>
        public void ScheduleNextLobotomyFlash()
        {
            LobotomyCountdown = (float)(25.0 + Rng.NextDouble() * (55.0 - 25.0));
        }

        /// <summary>
        /// Falls back to 12 and 24 before Initialize. For example, min 12, max 24 and NextDouble
        /// 0.25 give 15. If max is configured as 10 and min as 20, max becomes 20 and the delay is
        /// always 20.
        /// </summary>
        public void ScheduleNextHallucination()
        {
            float min = ParanoidMinIntervalConfig != null ? ParanoidMinIntervalConfig.Value : 12f;
            float max = ParanoidMaxIntervalConfig != null ? ParanoidMaxIntervalConfig.Value : 24f;
            if (max < min) max = min;
            NextHallucinationDelay = (float)(min + Rng.NextDouble() * (max - min));
        }

        /// <summary>
        /// Compares by reference against the network manager's local controller; it is false when
        /// either side is null.
        /// </summary>
        public static bool IsLocalPlayer(PlayerControllerB player)
        {
            return player != null && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == player;
        }

        /// <summary>
        /// Calls made while TipCooldown is positive are dropped, not queued.
        /// </summary>
        public void ShowCooldownTip(string header, string body, float cooldownSeconds = 4f, bool isWarning = false)
        {
            if (TipCooldown > 0f || HUDManager.Instance == null)
            {
                return;
            }

            TipCooldown = cooldownSeconds;
            HUDManager.Instance.DisplayTip(header, body, isWarning, false, "LC_Tip1");
        }

        /// <summary>
        /// Uniform between 35 and 60 seconds before the next episode.
        /// </summary>
        public void ScheduleNextNarcolepsyEpisode()
        {
            NarcolepsyCountdown = (float)(35.0 + Rng.NextDouble() * (60.0 - 35.0));
        }

        /// <summary>
        /// Does nothing unless the player is asleep or input is locked. Otherwise it ends the
        /// sleep, gives back input only if narcolepsy took it, and starts a new countdown.
        /// NarcolepsyFadeAlpha is not changed here.
        /// </summary>
        public void WakeUpFromNarcolepsy(PlayerControllerB localPlayer)
        {
            if (NarcolepsySleepRemaining <= 0f && !NarcolepsyLockedInput)
            {
                return;
            }

            NarcolepsySleepRemaining = 0f;
            if (NarcolepsyLockedInput && localPlayer != null)
            {
                localPlayer.disableMoveInput = false;
                localPlayer.disableLookInput = false;
            }

            NarcolepsyLockedInput = false;
            ScheduleNextNarcolepsyEpisode();
        }
    }

    /// <summary>
    /// Each OnGUI call draws a full-screen black rectangle whose opacity is NarcolepsyFadeAlpha.
    /// </summary>
    internal sealed class NarcolepsyOverlay : MonoBehaviour
    {
        private static NarcolepsyOverlay _instance;
        private Texture2D _blackTex;

        /// <summary>
        /// Creates the overlay only when none exists yet. HideAndDontSave and DontDestroyOnLoad
        /// keep the object alive across scene loads.
        /// </summary>
        public static void EnsureCreated()
        {
            if (_instance != null)
            {
                return;
            }

            GameObject go = new GameObject("HandicappedCompany_Overlay");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<NarcolepsyOverlay>();
        }

        private void OnGUI()
        {
            float alpha = HandicapState.Instance.NarcolepsyFadeAlpha;
            // Nothing is drawn when the alpha is effectively zero.
            if (alpha <= 0.001f)
            {
                return;
            }

            // The 1x1 texture is made on first use; GUI.color tints it, so the alpha alone sets
            // how dark the screen gets.
            if (_blackTex == null)
            {
                _blackTex = new Texture2D(1, 1);
                _blackTex.SetPixel(0, 0, Color.black);
                _blackTex.Apply();
            }

            // GUI.color is put back afterwards so later OnGUI drawing is not tinted.
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _blackTex);
            GUI.color = previous;
        }
    }
}
