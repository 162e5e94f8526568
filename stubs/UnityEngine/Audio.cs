// Stand-in for the engine's audio: clips are named placeholders; a source keeps its clip, volume, pitch and settings
// and whether it plays; nothing is heard.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A sound asset: a name and a length in seconds, no samples.</summary>
    public class AudioClip : Object
    {
        public AudioClip()
        {
        }

        public AudioClip(string name, float length = 0f)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; set; }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        SpatialBlend,
        ReverbZoneMix,
        Spread
    }

    public class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();

        public AudioClip? clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool isPlaying { get; private set; }

        /// <summary>Seconds into the clip where it plays.</summary>
        public float time { get; set; }

        public float spatialBlend { get; set; }

        public float spread { get; set; }

        public float reverbZoneMix { get; set; } = 1f;

        public float panStereo { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public int priority { get; set; } = 128;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; }

        public bool bypassEffects { get; set; }

        public bool bypassListenerEffects { get; set; }

        public bool bypassReverbZones { get; set; }

        public Audio.AudioMixerGroup? outputAudioMixerGroup { get; set; }

        public void Play()
        {
            time = 0f;
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        /// <summary>Plays the clip once over the source's own: kept as the last one played, it is not heard.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            LastOneShot = clip;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out var curve) ? curve : new AnimationCurve();

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;

        /// <summary>The clip PlayOneShot played last (the host shows it).</summary>
        public AudioClip? LastOneShot { get; private set; }
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock in seconds: the engine's clock here.</summary>
        public static double dspTime => Time.time;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A group of the audio mixer, known by name.</summary>
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        /// <summary>The groups whose path contains the text: the mixer's "Locomotive" group, or none.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            Groups.Where(g => g.name.Contains(subPath)).ToArray();

        public System.Collections.Generic.List<AudioMixerGroup> Groups { get; } = new();
    }
}
