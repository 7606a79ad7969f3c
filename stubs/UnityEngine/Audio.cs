// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): clips hold their samples; a source prints a
// "sound:" line when it starts a clip or a one-shot and plays until the clip's length has passed on the machine clock.
using System;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;
        private int frequency;
        public float length => (float)data.Length / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, data = new float[lengthSamples * channels], frequency = frequency };
        public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset)); return true; }
    }

    public enum AudioRolloffMode { Linear }

    public sealed class AudioSource : Behaviour
    {
        private double endsAt;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => clip != null && Machine.Clock < endsAt;
        /// <summary>
        /// Playback time here is the clip's length alone, so pitch is ignored. A looping clip stops
        /// counting as playing after one pass, where Unity loops it until stopped, and playOnAwake
        /// starts nothing.
        /// </summary>
        public void Play() { if (clip == null) return; endsAt = Machine.Clock + clip.length; Announce(clip); }
        public void Stop() => endsAt = 0;
        public void PlayOneShot(AudioClip shot, float volumeScale = 1) => Announce(shot);
        private void Announce(AudioClip played) => Machine.Print($"sound: {gameObject.name} plays {played.name} ({played.length:0.00} s)");
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioMixer : Object
    {
        internal AudioMixerGroup[] groups = [];
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.name.Contains(subPath)).ToArray();
    }
}
