// Stand-in for the game's diesel engine sound: a player with two loop sources that starts its loop as its prime mover
// comes to run and stops it as the engine stops (fuel is not its concern), told the notch by its locomotive each frame.
using Model.Physics;
using UnityEngine;

namespace Audio
{
    public interface IPrimeMoverAudioPlayer
    {
    }

    /// <summary>The sounds an engine-sound player is given by its prefab.</summary>
    public class PrimeMoverAudioProfile : MonoBehaviour
    {
    }

    public class PrimeMoverAudioPlayer : MonoBehaviour, IPrimeMoverAudioPlayer
    {
        public PrimeMoverAudioProfile? profile;

        private IAudioSource _loopSourceA = null!;
        private IAudioSource _loopSourceB = null!;
        private int _notch;

        public int Notch
        {
            get => _notch;
            set => _notch = value;
        }

        /// <summary>The two loop sources, each on its own child, with the engine's loop (a placeholder clip).</summary>
        private void Awake()
        {
            var loop = new AudioClip("PrimeMoverLoop");
            _loopSourceA = new AudioSourceChild(transform, "Loop A") { clip = loop };
            _loopSourceB = new AudioSourceChild(transform, "Loop B") { clip = loop };
        }

        /// <summary>The engine's state the sound last followed; enabled, the player follows it afresh.</summary>
        private bool _running;

        private void OnEnable() => _running = false;

        private void OnDisable()
        {
            _loopSourceA.Stop();
            _loopSourceB.Stop();
        }

        /// <summary>Starts the loop on the first frame the engine runs (enabled or started), stops it when the engine
        /// stops; in between the sources are left as they are.</summary>
        private void Update()
        {
            if (EngineSounds != _running)
            {
                _running = EngineSounds;
                if (_running)
                {
                    StartPlaying();
                }
                else
                {
                    OnDisable();
                }
            }
        }

        private bool EngineSounds => GetComponentInParent<PrimeMover>() is { running: true };

        private void StartPlaying()
        {
            if (EngineSounds && !_loopSourceA.isPlaying)
            {
                _loopSourceA.Play();
            }
        }
    }
}
