/*
 * Stand-in for the game's HUD and settings classes. The HUD prints what it would show (tips, chat
 * lines, health, visor cracks, flashes, camera shakes, the HUD hidden or shown); the settings are
 * kept in PlayerPrefs and applied to the master volume, the shared gamma and the voice chat's mic.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public enum ScreenShakeType
{
    Small,
    Big
}

public class HUDManager : NetworkBehaviour
{
    private float _shownFlash;

    public static HUDManager Instance { get; private set; }

    public Animator HUDAnimator;
    public Image PTTIcon;
    public float flashFilter;

    public bool hudHidden { get; private set; }

    private void Awake() => Instance = this;

    /// <summary>Prints a flash when flashFilter rises, then lets it fade.</summary>
    public void Update()
    {
        if (flashFilter > _shownFlash + 0.01f)
            Console.WriteLine($"[hud] flash at {flashFilter:0.00}");
        flashFilter = Mathf.Max(0f, flashFilter - Time.deltaTime);
        _shownFlash = flashFilter;
    }

    public void HideHUD(bool hide)
    {
        if (hide != hudHidden)
            Console.WriteLine(hide ? "[hud] hidden" : "[hud] shown");
        hudHidden = hide;
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
        Console.WriteLine($"[hud] health shown: {health}");
        SetCracksOnVisor(health);
    }

    public void PingHUDElement(string element) => Console.WriteLine($"[hud] ping: {element}");
    public void PingScan_performed() => Console.WriteLine("[hud] scan");
    public void SetCracksOnVisor(float health) => Console.WriteLine($"[hud] visor cracks drawn for health {health:0}");

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[tip] {headerText}: {bodyText.Replace('\n', ' ')}");

    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => Console.WriteLine($"[chat] {chatMessage}");
    public void ShakeCamera(ScreenShakeType shakeType) => Console.WriteLine($"[hud] camera shake: {shakeType}");
}

public class IngamePlayerSettings : MonoBehaviour
{
    public class Settings
    {
        public float masterVolume = 1f;
        public bool micEnabled = true;
        public float gammaSetting;
    }

    public static IngamePlayerSettings Instance { get; private set; }

    public Settings settings = new Settings();
    public Volume universalVolume;

    private void Awake() => Instance = this;

    public void LoadSettingsFromPrefs()
    {
        settings.masterVolume = PlayerPrefs.GetFloat("MasterVolume", 1f);
        settings.micEnabled = PlayerPrefs.GetInt("MicEnabled", 1) == 1;
        settings.gammaSetting = PlayerPrefs.GetFloat("Gamma", 0f);
    }

    public void SaveSettingsToPrefs()
    {
        PlayerPrefs.SetFloat("MasterVolume", settings.masterVolume);
        PlayerPrefs.SetInt("MicEnabled", settings.micEnabled ? 1 : 0);
        PlayerPrefs.SetFloat("Gamma", settings.gammaSetting);
        PlayerPrefs.Save();
        Console.WriteLine("[settings] settings saved");
    }

    public void UpdateGameToMatchSettings()
    {
        AudioListener.volume = settings.masterVolume;
        ApplyGamma();
        if (StartOfRound.Instance != null && StartOfRound.Instance.voiceChatModule != null)
            StartOfRound.Instance.voiceChatModule.IsMuted = !settings.micEnabled;
    }

    public void ChangeGamma(float setTo)
    {
        settings.gammaSetting = setTo;
        ApplyGamma();
    }

    /// <summary>setTo is a percentage.</summary>
    public void ChangeMasterVolume(int setTo)
    {
        settings.masterVolume = setTo / 100f;
        AudioListener.volume = settings.masterVolume;
    }

    private void ApplyGamma()
    {
        if (universalVolume != null && universalVolume.sharedProfile != null && universalVolume.sharedProfile.TryGet(out LiftGammaGain gammaGain))
            gammaGain.gamma.value = new Vector4(0f, 0f, 0f, settings.gammaSetting);
    }
}
