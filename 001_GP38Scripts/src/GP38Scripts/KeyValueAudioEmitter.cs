/*
 * Fades one AudioSource in while a boolean key is true, and fades it out and stops it when the key
 * is false. Start needs both an AudioSource and an assigned clip; without them it logs and never
 * subscribes. Otherwise it sets looping, zeroes the volume, subscribes and applies the current
 * value. Every update cancels the running fade and starts a new one, so the latest value wins.
 */
using UnityEngine;
using KeyValue.Runtime;
using System.Collections;

namespace GP38Scripts
{
    public class KeyValueAudioEmitter : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Audio Settings")]
        public bool loopAudio = false;
        public float fadeDuration = 1.0f;

        private KeyValueObject keyValueObject;
        private System.IDisposable keyValueObserver;
        private Coroutine currentFadeCoroutine;
        private AudioSource audioSource; // Singular AudioSource component reference

        private void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
            audioSource = GetComponent<AudioSource>();

            if (audioSource == null || audioSource.clip == null)
            {
                Debug.LogError("AudioSource or AudioClip is not assigned.");
                // Returning here skips subscribing, so OnDestroy then has no observer to dispose.
                return;
            }

            // Set the loop property based on the input
            audioSource.loop = loopAudio;
            // The source starts silent so that the first fade-in begins from 0.
            audioSource.volume = 0f;

            if (keyValueObject != null)
            {
                keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);
                InitializeState();
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        private void OnDestroy()
        {
            if (keyValueObserver != null)
            {
                keyValueObserver.Dispose();
            }
        }

        private void InitializeState()
        {
            Value value = keyValueObject.Get(keyValue);
            bool initialValue = value.BoolValueOrDefault(false);
            UpdateAudioState(initialValue);
        }

        private void OnKeyValueChanged(Value value)
        {
            bool newValue = value.BoolValueOrDefault(false);
            UpdateAudioState(newValue);
        }

        private void UpdateAudioState(bool state)
        {
            // Cancelling first keeps at most one fade coroutine running against the shared volume.
            if (currentFadeCoroutine != null)
            {
                StopCoroutine(currentFadeCoroutine);
            }

            if (state)
            {
                if (!audioSource.isPlaying)
                {
                    // Play is called only when the source is not already playing, so a true that
                    // arrives mid fade-out keeps the clip position. FadeInAudio still starts its
                    // ramp from 0, so the volume drops before it rises.
                    audioSource.Play();
                }
                currentFadeCoroutine = StartCoroutine(FadeInAudio());
            }
            else
            {
                // FadeOutAudio ramps from 1 whatever the current volume is; when the source is not
                // playing, as with an initial false, the ramp is silent and ends in Stop.
                currentFadeCoroutine = StartCoroutine(FadeOutAudio());
            }
        }

        private IEnumerator FadeInAudio()
        {
            float elapsedTime = 0f;
            while (elapsedTime < fadeDuration)
            {
                // The volume is set before elapsed time advances, so the first frame is 0; for
                // example, fadeDuration 1 at 50 fps gives 0, 0.02 and so on, then exactly 1 after
                // the loop. With a fadeDuration of 0 the loop is skipped.
                audioSource.volume = Mathf.Lerp(0f, 1f, elapsedTime / fadeDuration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }
            audioSource.volume = 1f;
        }

        private IEnumerator FadeOutAudio()
        {
            float elapsedTime = 0f;
            while (elapsedTime < fadeDuration)
            {
                audioSource.volume = Mathf.Lerp(1f, 0f, elapsedTime / fadeDuration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }
            audioSource.volume = 0f;
            audioSource.Stop();
        }
    }
}
