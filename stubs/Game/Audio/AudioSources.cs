// Stand-in for the game's audio: its sound players drive engine AudioSources through IAudioSource, and route them to
// the mixer groups of the AudioController.
using UnityEngine;
using UnityEngine.Audio;

namespace Audio
{
    public interface IAudioSource
    {
        AudioClip? clip { get; set; }

        float pitch { get; set; }

        bool isPlaying { get; }

        void Play();

        void Stop();
    }

    /// <summary>An engine AudioSource on its own child object, driven as an IAudioSource.</summary>
    public sealed class AudioSourceChild : IAudioSource
    {
        public AudioSourceChild(Transform parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent);
            Source = child.AddComponent<AudioSource>();
        }

        private AudioSource Source { get; }

        public AudioClip? clip
        {
            get => Source.clip;
            set => Source.clip = value;
        }

        public float pitch
        {
            get => Source.pitch;
            set => Source.pitch = value;
        }

        public bool isPlaying => Source.isPlaying;

        public void Play() => Source.Play();

        public void Stop() => Source.Stop();
    }

    public class AudioController : MonoBehaviour
    {
        public static AudioController? Shared { get; private set; }

        public AudioMixer mixer = new() { name = "Master" };

        private void Awake()
        {
            Shared = this;
            mixer.Groups.Add(Group.Locomotive);
        }

        /// <summary>The mixer's groups, by name.</summary>
        public static class Group
        {
            public static readonly AudioMixerGroup Locomotive = new() { name = "Locomotive" };
        }
    }
}
