// Stand-in for the game's locomotive sounds: the horn player, whose profile gives the clips of its two layered
// sources, and the locomotive's audio that holds it.
using UnityEngine;

namespace Audio
{
    public class HornProfile : ScriptableObject
    {
        public class Layer
        {
            public AudioClip? clip;

            public AnimationCurve volumeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        }

        public Layer[] layers = { new(), new() };
    }

    public class HornPlayer : MonoBehaviour
    {
        public HornProfile profile = ScriptableObject.CreateInstance<HornProfile>();

        /// <summary>How far the horn is pulled, 0..1.</summary>
        public float value;

        private IAudioSource _sourceA = null!;
        private IAudioSource _sourceB = null!;

        private void Awake()
        {
            _sourceA = new AudioSourceChild(transform, "Horn A") { clip = profile.layers[0].clip };
            _sourceB = new AudioSourceChild(transform, "Horn B") { clip = profile.layers[1].clip };
        }
    }

    public class LocomotiveAudio : MonoBehaviour
    {
        public HornPlayer? horn;
    }
}
