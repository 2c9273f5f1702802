/*
 * Stand-in for the game engine's sound device (UnityEngine audio). Nothing is heard: each sound a
 * source starts prints one line with the clip's name, the source's position, volume and pitch, and
 * the cutoff of a low-pass filter on the same object when there is one.
 */
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public float pitch = 1f;
        public float time;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;

        public void Play() => Report(clip, volume);

        public void Stop()
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Report(clip, volume * volumeScale);

        private void Report(AudioClip sound, float playedVolume)
        {
            if (sound == null)
                return;
            AudioLowPassFilter filter = GetComponent<AudioLowPassFilter>();
            Console.WriteLine(FormattableString.Invariant(
                $"[audio] {sound.name} at {transform.position} volume {playedVolume:0.00} pitch {pitch:0.00}{(filter != null ? $" cutoff {filter.cutoffFrequency:0} Hz" : "")}"));
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public static class AudioListener
    {
        /// <summary>The master volume, which the game's settings set.</summary>
        public static float volume = 1f;
    }
}
