/*
 * Plays the brake clip while the locomotive brake pressure from a LocomotiveAirSystem is low, with
 * a volume fade in and out. Each frame Update reads the pressure: below -0.1 it calls
 * PlayBrakeSound, and above 1 it calls StopBrakeSound, so values between the two change nothing.
 * The playing and fading-out flags are shared by both methods and the fade coroutine, and only a
 * finished fade-out stops the source and clears them.
 */
using System.Collections;
using UnityEngine;

namespace GP38Scripts
{
    public class LocomotiveBrakeSound : MonoBehaviour
    {
        public AudioClip brakeSoundClip;
        public float fadeInDuration = 2.0f;
        public float fadeOutDuration = 4.0f;

        private AudioSource _audioSource;
        private Model.Physics.LocomotiveAirSystem _locomotiveAirSystem;
        private Coroutine fadeCoroutine;
        private bool _isAudioPlaying = false;
        private bool _isFadingOut = false;

        void Start()
        {
            _audioSource = GetComponent<AudioSource>();
            if (_audioSource == null) _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.clip = brakeSoundClip;
            _audioSource.playOnAwake = false;
            StartCoroutine(FindLocomotiveAirSystem());
        }

        IEnumerator FindLocomotiveAirSystem()
        {
            // Until this half-second wait ends, _locomotiveAirSystem is null and
            // UpdateBrakePressure does nothing.
            yield return new WaitForSeconds(0.5f);
            _locomotiveAirSystem = GetComponentInParent<Model.Physics.LocomotiveAirSystem>()
                ?? GetComponentInChildren<Model.Physics.LocomotiveAirSystem>()
                ?? GetComponentInParent<Model.Physics.LocomotiveAirSystem>();
            if (_locomotiveAirSystem == null)
                Debug.LogError("LocomotiveAirSystem component not found.");
        }

        public void PlayBrakeSound()
        {
            if (_audioSource != null && _audioSource.clip != null && !_isAudioPlaying)
            {
                _audioSource.volume = 0;
                _audioSource.Play();
                _isAudioPlaying = true;
                // The handle is kept so StopBrakeSound can cancel a fade-in that is still running.
                fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeInDuration, 1.0f));
            }
        }

        public void StopBrakeSound()
        {
            // One fade-out runs: Update calls this each frame while the pressure stays above 1.
            if (_audioSource != null && _isAudioPlaying && !_isFadingOut)
            {
                _isFadingOut = true;
                if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeOutDuration, 0.0f));
            }
        }

        IEnumerator FadeAudioSource(AudioSource audioSource, float duration, float targetVolume)
        {
            float currentTime = 0;
            // Starting from the current volume lets a fade-out take over mid fade-in: a 2 s
            // fade-in stopped at 1 s is at 0.5, and the 4 s fade-out then goes from 0.5 to 0.
            float start = audioSource.volume;
            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                // On the last frame currentTime / duration can pass 1, and Mathf.Lerp clamps it to
                // the target.
                audioSource.volume = Mathf.Lerp(start, targetVolume, currentTime / duration);
                yield return null;
            }
            audioSource.volume = targetVolume;
            // A fade-in leaves _isAudioPlaying true, so only the fade-out ends playback and lets
            // PlayBrakeSound start again.
            if (targetVolume == 0.0f)
            {
                audioSource.Stop();
                _isAudioPlaying = false;
                _isFadingOut = false;
            }
        }

        void Update()
        {
            UpdateBrakePressure();
        }

        void UpdateBrakePressure()
        {
            if (_locomotiveAirSystem != null)
            {
                float currentBrakePressure = _locomotiveAirSystem.locomotiveBrakePressure;
                if (currentBrakePressure < -0.1 && !_isAudioPlaying)
                    PlayBrakeSound();
                else if (currentBrakePressure > 1 && _isAudioPlaying)
                    StopBrakeSound();
            }
        }
    }
}
