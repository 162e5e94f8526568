/*
 * Extends PrimeMoverAudioProfile with per-notch loop clips, up and down transition clips, a
 * rolloff curve defaulting to linear from 1 to 0, and a 0 to 1 volume.
 */
using UnityEngine;
using Audio;

namespace GP38Scripts
{
    public class CustomPrimeMoverAudioProfile : PrimeMoverAudioProfile
    {
        public AudioClip[] notchLoops = new AudioClip[9];
        public AudioClip[] transitionsUp = new AudioClip[8];
        public AudioClip[] transitionsDown = new AudioClip[8];
        public AnimationCurve rolloffCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

        [Range(0f, 1f)] public float volume = 1f;
    }
}
