/*
 * Plays phantom sound sequences from short-lived GameObjects that own their coroutines and destroy
 * themselves when done. PhantomWormRunner runs a fixed timeline of clips, particles, an animator
 * flag and camera shakes. HallucinationSoundRunner has four entry points: one-shot, burst, wind-up
 * tune and walking footsteps. Each entry point first calls SetupAudio, which binds the listening
 * player and adds the source and low-pass filter, and then starts its coroutine. Update keeps
 * muffling in step with line of sight to that player, and pitch, timing and clip choice draw on
 * the shared HandicapState.Instance.Rng.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using HarmonyLib;

namespace HandicappedCompany
{
    // Small coroutine owner for asset-backed sound cues that need to persist after a prefab/object call returns.
    internal sealed class PhantomWormRunner : MonoBehaviour
    {
        public void Run(AudioClip rumble, AudioClip emerge, AudioClip roar, AudioClip hitGround)
        {
            StartCoroutine(Sequence(rumble, emerge, roar, hitGround));
        }

        /// <summary>
        /// Timeline from the call: rumble and first particle system at 0 s; "emerge" flag, emerge
        /// clip, second particle system and a big shake at 1.4 s; roar at 2.4 s; ground hit and a
        /// second shake at 4.2 s; destruction at 6.7 s. Null clips, a missing animator and fewer
        /// than two particle systems are skipped.
        /// </summary>
        private System.Collections.IEnumerator Sequence(AudioClip rumble, AudioClip emerge, AudioClip roar, AudioClip hitGround)
        {
            var audio = gameObject.AddComponent<AudioSource>();
            // Fully 3D at 0.9 volume, heard at full level within 8 units and fading toward 65
            // units.
            audio.spatialBlend = 1f; audio.rolloffMode = AudioRolloffMode.Logarithmic; audio.minDistance = 8f; audio.maxDistance = 65f; audio.volume = 0.9f;
            var animator = GetComponentInChildren<Animator>(true);
            var particles = GetComponentsInChildren<ParticleSystem>(true);
            if (rumble != null) audio.PlayOneShot(rumble, 0.9f);
            if (particles.Length > 0 && particles[0] != null) particles[0].Play(true);
            yield return new WaitForSeconds(1.4f);
            if (animator != null) animator.SetBool("emerge", true);
            if (emerge != null) audio.PlayOneShot(emerge, 1f);
            if (particles.Length > 1 && particles[1] != null) particles[1].Play(true);
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);
            yield return new WaitForSeconds(1f);
            if (roar != null) audio.PlayOneShot(roar, 1f);
            yield return new WaitForSeconds(1.8f);
            if (hitGround != null) audio.PlayOneShot(hitGround, 0.95f);
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);
            yield return new WaitForSeconds(2.5f);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Spatial phantom emitter that muffles itself when geometry lies between it and one player's
    /// head. Each Start method adds new audio components through SetupAudio, so one call per
    /// instance gives one source and one filter.
    /// </summary>
    internal sealed class HallucinationSoundRunner : MonoBehaviour
    {
        private AudioSource _source;
        private AudioLowPassFilter _lowPass;
        private PlayerControllerB _player;
        private float _baseVolume = 0.85f;
        /// <summary>
        /// Starts at zero, so the first Update after setup runs a line-of-sight check at once.
        /// </summary>
        private float _occlusionTimer;
        /// <summary>
        /// Targets that Update eases toward: 22000 Hz leaves the sound effectively unfiltered, and
        /// 850 Hz with 55% of _baseVolume means blocked.
        /// </summary>
        private float _targetCutoff = 22000f;
        private float _targetVolume = 0.85f;
        private bool _forceMuffled;

        /// <summary>
        /// Must run before any coroutine touches _source, and Update returns early until it sets
        /// _player. The immediate pass applies muffling on the first frame instead of easing into
        /// it from clear.
        /// </summary>
        private void SetupAudio(PlayerControllerB player, float baseVolume, float maxDistance = 35f)
        {
            _player = player;
            _baseVolume = baseVolume;
            _targetVolume = baseVolume;
            _source = gameObject.AddComponent<AudioSource>();
            _source.spatialBlend = 1f;
            _source.rolloffMode = AudioRolloffMode.Logarithmic;
            _source.minDistance = 3.5f;
            _source.maxDistance = maxDistance;
            _source.volume = baseVolume;
            _lowPass = gameObject.AddComponent<AudioLowPassFilter>();
            _lowPass.cutoffFrequency = 22000f;
            UpdateOcclusion(immediate: true);
        }

        public void StartOneShot(PlayerControllerB player, AudioClip clip, float volume)
        {
            SetupAudio(player, volume);
            _source.pitch = (float)(0.94 + (HandicapState.Instance.Rng.NextDouble() * 0.12));
            _source.PlayOneShot(clip);
            // A 2 s clip lives 2.3 s, a 0.1 s clip is held to 0.6 s and a 10 s clip ends at 5 s.
            float life = Mathf.Clamp(clip.length + 0.3f, 0.6f, 5f);
            Destroy(gameObject, life);
        }

        public void StartBurst(PlayerControllerB player, AudioClip[] clips, AudioClip ambientOverlayClip, int count, float fireRate, float fireRateVariance, float volume, float maxDistance)
        {
            SetupAudio(player, volume, maxDistance);
            StartCoroutine(RunBurst(clips, ambientOverlayClip, count, fireRate, fireRateVariance, maxDistance));
        }

        public void StartJesterWindup(PlayerControllerB player, AudioClip themeClip, AudioClip popClip, float windupDuration, bool forceMuffled)
        {
            _forceMuffled = forceMuffled;
            SetupAudio(player, 0.92f);
            StartCoroutine(RunJesterWindup(themeClip, popClip, windupDuration));
        }

        public void StartPathWalker(PlayerControllerB player, Vector3[] corners, AudioClip[] stepClips, AudioClip endClip, float speed, float stepInterval, int stepCount, float volume, bool multiLegOverlay)
        {
            SetupAudio(player, volume);
            StartCoroutine(RunPathWalker(corners, stepClips, endClip, speed, stepInterval, stepCount, multiLegOverlay));
        }

        private System.Collections.IEnumerator RunBurst(AudioClip[] clips, AudioClip ambientOverlayClip, int count, float fireRate, float fireRateVariance, float maxDistance)
        {
            var rng = HandicapState.Instance.Rng;
            AudioSource overlaySource = null;
            if (ambientOverlayClip != null)
            {
                overlaySource = gameObject.AddComponent<AudioSource>();
                overlaySource.clip = ambientOverlayClip;
                overlaySource.loop = true;
                overlaySource.spatialBlend = 1f;
                overlaySource.rolloffMode = AudioRolloffMode.Logarithmic;
                overlaySource.minDistance = 6f;
                overlaySource.maxDistance = maxDistance;
                overlaySource.volume = 0.72f;
                // Clips longer than 2 s start looping at a random point before their last second,
                // so repeated bursts don't open on the same stretch.
                if (ambientOverlayClip.length > 2f) overlaySource.time = (float)(rng.NextDouble() * (ambientOverlayClip.length - 1f));
                overlaySource.Play();
            }

            for (int i = 0; i < count; i++)
            {
                var clip = clips[rng.Next(0, clips.Length)];
                if (clip != null)
                {
                    _source.pitch = (float)(0.96 + (rng.NextDouble() * 0.08));
                    _source.PlayOneShot(clip);
                }
                // The offset is uniform within half of fireRateVariance on either side. With
                // fireRate 0.5 and variance 0.4 each gap falls between 0.3 and 0.7 s, and no gap
                // drops below 0.28 s.
                float randomOffset = (float)((rng.NextDouble() - 0.5) * fireRateVariance);
                yield return new WaitForSeconds(Mathf.Max(0.28f, fireRate + randomOffset));
            }
            if (overlaySource != null)
            {
                // The overlay fades linearly to silence over about one second of frame time before
                // it stops. Without an overlay, a fixed 1.2 s pause lets the last shot ring out.
                float fade = 1f, startVol = overlaySource.volume;
                while (fade > 0f)
                {
                    fade -= Time.deltaTime;
                    overlaySource.volume = startVol * Mathf.Clamp01(fade);
                    yield return null;
                }
                overlaySource.Stop();
            }
            else yield return new WaitForSeconds(1.2f);
            Destroy(gameObject);
        }

        private System.Collections.IEnumerator RunJesterWindup(AudioClip themeClip, AudioClip popClip, float duration)
        {
            _source.clip = themeClip;
            _source.loop = false;
            // Only the tail of the theme plays, so it runs until the pop. For a 40 s theme, a
            // duration of 5 gives a start of 32.5 s, inside the 24 to 36.5 s range; a duration of
            // 20 gives 17.5 s, which is raised to the 24 s floor.
            float start = Mathf.Clamp(themeClip.length - duration - 2.5f, themeClip.length * 0.6f, Mathf.Max(0f, themeClip.length - 3.5f));
            _source.time = start;
            _source.pitch = 1f;
            _source.Play();
            yield return new WaitForSeconds(duration);
            _source.Stop();
            if (popClip != null)
            {
                _source.pitch = 1f;
                _source.PlayOneShot(popClip);
                yield return new WaitForSeconds(Mathf.Min(popClip.length + 0.25f, 3f));
            }
            Destroy(gameObject);
        }

        private System.Collections.IEnumerator RunPathWalker(Vector3[] corners, AudioClip[] stepClips, AudioClip endClip, float speed, float stepInterval, int stepCount, bool multiLegOverlay)
        {
            var rng = HandicapState.Instance.Rng;
            // Index 1 makes movement head first for corners[1]. A corner counts as reached within
            // 0.2 units (squared distance 0.04), and then the next one becomes the target.
            int cornerIndex = 1;
            int stepsPlayed = 0;
            float stepTimer = 0f;
            // The loop ends when all steps have played or this time runs out, whether or not the
            // last corner was reached. With stepInterval 0.4 and stepCount 10 the limit is 4.8 s.
            // The timer starts at zero, so the first step plays on the first frame.
            float maxDuration = stepInterval * stepCount + 0.8f;
            float elapsed = 0f;
            while (stepsPlayed < stepCount && elapsed < maxDuration)
            {
                float deltaTime = Time.deltaTime;
                elapsed += deltaTime;
                stepTimer -= deltaTime;
                if (corners != null && cornerIndex < corners.Length)
                {
                    var target = corners[cornerIndex];
                    transform.position = Vector3.MoveTowards(transform.position, target, speed * deltaTime);
                    if ((transform.position - target).sqrMagnitude < 0.04f) cornerIndex++;
                }
                if (stepTimer <= 0f)
                {
                    var clip = stepClips[rng.Next(0, stepClips.Length)];
                    if (clip != null)
                    {
                        // Multi-leg mode widens pitch to 0.85–1.20 from 0.92–1.08. In 45% of steps
                        // it also layers a second random step 25 ms later at 75% volume; the gap
                        // to the next step is 82–118% of stepInterval.
                        _source.pitch = multiLegOverlay ? (float)(0.85 + (rng.NextDouble() * 0.35)) : (float)(0.92 + (rng.NextDouble() * 0.16));
                        _source.PlayOneShot(clip);
                        if (multiLegOverlay && rng.NextDouble() < 0.45)
                        {
                            var overlay = stepClips[rng.Next(0, stepClips.Length)];
                            if (overlay != null) StartCoroutine(PlayDelayedStep(overlay, 0.025f, (float)(0.85 + (rng.NextDouble() * 0.35))));
                        }
                    }
                    stepsPlayed++;
                    stepTimer = stepInterval * (float)(0.82 + (rng.NextDouble() * 0.36));
                }
                yield return null;
            }
            if (endClip != null)
            {
                _source.pitch = 1f;
                _source.PlayOneShot(endClip);
                yield return new WaitForSeconds(Mathf.Min(endClip.length + 0.25f, 3f));
            }
            else yield return new WaitForSeconds(0.5f);
            Destroy(gameObject);
        }

        private System.Collections.IEnumerator PlayDelayedStep(AudioClip clip, float delay, float pitch)
        {
            yield return new WaitForSeconds(delay);
            if (_source != null && clip != null) { _source.pitch = pitch; _source.PlayOneShot(clip, 0.75f); }
        }

        /// <summary>
        /// Line of sight is checked every 0.1 s, not every frame. Cutoff and volume ease toward
        /// their targets at ten times frame time, so at 60 fps each frame closes about a sixth of
        /// the remaining gap.
        /// </summary>
        private void Update()
        {
            if (_player == null || _source == null || _lowPass == null) return;
            _occlusionTimer -= Time.deltaTime;
            if (_occlusionTimer <= 0f) { _occlusionTimer = 0.1f; UpdateOcclusion(immediate: false); }
            _lowPass.cutoffFrequency = Mathf.Lerp(_lowPass.cutoffFrequency, _targetCutoff, Time.deltaTime * 10f);
            _source.volume = Mathf.Lerp(_source.volume, _targetVolume, Time.deltaTime * 10f);
        }

        private void UpdateOcclusion(bool immediate)
        {
            if (_player == null) return;
            Vector3 playerHead = _player.gameplayCamera != null ? _player.gameplayCamera.transform.position : _player.transform.position + Vector3.up * 1.5f;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            // The listening point is the player's camera, or else 1.5 units above the player. The
            // line cast uses the round's collider and room mask when StartOfRound.Instance exists,
            // otherwise a fixed fallback, and it ignores triggers, so only solid geometry muffles.
            bool blocked = _forceMuffled || Physics.Linecast(transform.position, playerHead, mask, QueryTriggerInteraction.Ignore);
            _targetCutoff = blocked ? 850f : 22000f;
            _targetVolume = blocked ? _baseVolume * 0.55f : _baseVolume;
            if (immediate && _lowPass != null && _source != null) { _lowPass.cutoffFrequency = _targetCutoff; _source.volume = _targetVolume; }
        }
    }
}
