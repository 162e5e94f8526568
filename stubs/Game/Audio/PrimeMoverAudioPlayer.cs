// Stand-in for the game's diesel engine sound: a player with two loop sources that plays while its prime mover runs
// with fuel, told the notch by its locomotive each frame.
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

        private void OnEnable() => StartPlaying();

        private void OnDisable()
        {
            _loopSourceA.Stop();
            _loopSourceB.Stop();
        }

        /// <summary>Keeps the loop going while the engine runs with fuel, silent otherwise.</summary>
        private void Update()
        {
            if (EngineSounds)
            {
                StartPlaying();
            }
            else
            {
                OnDisable();
            }
        }

        private bool EngineSounds => GetComponentInParent<PrimeMover>() is { running: true, HasFuel: true };

        private void StartPlaying()
        {
            if (EngineSounds && !_loopSourceA.isPlaying)
            {
                _loopSourceA.Play();
            }
        }
    }
}
