using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    /// <summary>
    /// Watches the "locoBrake" key and plays a looping-free pressure clip that fades in while the
    /// value falls and fades out once it rises again.
    /// </summary>
    public class IndBrakeRel : MonoBehaviour
    {
        public AudioClip pressureSoundClip; // Assign this in the Inspector
        public float fadeInDuration = 1.0f; // Fade-in duration in seconds
        public float fadeOutDuration = 1.0f; // Fade-out duration in seconds
        private AudioSource _audioSource;
        private KeyValueObject keyValueObject;
        private System.IDisposable keyValueObserver;
        private bool _isAudioPlaying = false;
        /// <summary>
        /// Starts at float.MaxValue so the first reported value, which always comes in below it,
        /// counts as a drop and starts the sound.
        /// </summary>
        private float previousPressure = float.MaxValue;
        private Coroutine fadeCoroutine;

        /// <summary>
        /// Initializes components and necessary components when the script is started.
        /// </summary>
        private void Start()
        {
            // Initialize the AudioSource component
            _audioSource = GetComponent<AudioSource>();
            if (_audioSource == null) _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.clip = pressureSoundClip;
            _audioSource.playOnAwake = false; // Prevent the sound from playing on awake

            // Try to get KeyValueObject from the current GameObject, its children, or its parents
            keyValueObject = GetComponent<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();

            if (keyValueObject != null)
            {
                // The true argument is passed so the callback also runs with the current value
                // right away, which seeds previousPressure.
                keyValueObserver = keyValueObject.Observe("locoBrake", OnBrakeValueChanged, true);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        /// <summary>
        /// Handles the changes in the "locoBrake" value.
        /// Plays a sound when pressure decreases (braking) and stops the sound when pressure increases (releasing).
        /// </summary>
        /// <param name="value">The new value of the brake.</param>
        private void OnBrakeValueChanged(Value value)
        {
            // A missing or non-numeric value reads as 0, which is lower than any positive previous
            // value and so starts the sound.
            float currentPressure = value.FloatValueOrDefault(0.0f);

            // If the current pressure is lower than the previous pressure, play the sound
            if (currentPressure < previousPressure)
            {
                PlayPressureSound();
            }
            // If the current pressure is higher than the previous pressure and the sound is playing, stop the sound
            else if (currentPressure > previousPressure && _isAudioPlaying)
            {
                StopPressureSound();
            }

            // Update the previous pressure to the current value
            previousPressure = currentPressure;
        }

        /// <summary>
        /// Plays the pressure sound with a fade-in effect.
        /// Ensures the sound is only played if it is not already playing.
        /// </summary>
        public void PlayPressureSound()
        {
            // Guards against restarting the clip and resetting volume to 0 while a fade-in or
            // steady play is already under way.
            if (!_isAudioPlaying)
            {
                // A fade-out still running is stopped, so it cannot stop the restarted clip.
                if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                _audioSource.volume = 0.0f; // Set the initial volume to 0 for fade-in effect
                _audioSource.Play();
                // Set before the fade starts so that a rise arriving during the fade-in is allowed
                // to stop it.
                _isAudioPlaying = true;

                // Start the fade-in coroutine and store the reference
                fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeInDuration, 1.0f));
            }
        }

        /// <summary>
        /// Stops the pressure sound with a fade-out effect.
        /// Ensures the sound is only stopped if it is currently playing.
        /// </summary>
        public void StopPressureSound()
        {
            if (_isAudioPlaying)
            {
                // Stop any ongoing fade-in coroutine
                if (fadeCoroutine != null)
                {
                    StopCoroutine(fadeCoroutine);
                }
                // The fade-out starts from whatever volume the interrupted fade-in had reached, so
                // a half-faded sound does not jump back to full.
                fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeOutDuration, 0.0f));
                // Cleared as the fade-out starts, so a new drop during it plays the sound again.
                _isAudioPlaying = false;
            }
        }

        /// <summary>
        /// Fades the audio source to the target volume over a specified duration.
        /// Updates the volume over time and stops the audio if the target volume is 0.
        /// </summary>
        /// <param name="audioSource">The audio source to be faded.</param>
        /// <param name="duration">Duration of the fade effect.</param>
        /// <param name="targetVolume">The target volume value.</param>
        private System.Collections.IEnumerator FadeAudioSource(AudioSource audioSource, float duration, float targetVolume)
        {
            float currentTime = 0.0f;
            float start = audioSource.volume;

            // A duration of 0 or less skips the loop and snaps straight to the target volume.
            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                // The fraction can pass 1 on the last frame; Lerp clamps it, so volume never
                // overshoots. For example, 0.5 s into a 1 s fade-in from 0 gives 0.5.
                audioSource.volume = Mathf.Lerp(start, targetVolume, currentTime / duration);
                yield return null;
            }

            audioSource.volume = targetVolume;
            if (targetVolume == 0.0f)
            {
                audioSource.Stop();
                _isAudioPlaying = false;
            }
        }

        /// <summary>
        /// Handles the destruction of the script instance.
        /// Disposes the key value observer.
        /// </summary>
        private void OnDestroy()
        {
            keyValueObserver?.Dispose();
        }
    }
}
