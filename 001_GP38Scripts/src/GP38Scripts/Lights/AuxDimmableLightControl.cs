/*
 * Drives a Light's intensity from an integer key value observed on the parent KeyValueObject,
 * mapping states 0, 1 and 2 to the off, dim and bright intensities. Start finds the Light and
 * subscribes to the key. Each change that differs from the last applied state picks a target
 * intensity and restarts a coroutine that fades from the light's present intensity over fadeTime
 * seconds. A fade still running is stopped first, so the new fade picks up wherever the old one
 * left off. The subscription is disposed when the object is destroyed.
 */
using UnityEngine;
using KeyValue.Runtime;
using System;
using System.Collections;

namespace GP38Scripts.Lights
{
    public class AuxDimmableLightControl : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string lightKeyValue;

        [Header("Light State Intensities")]
        [Tooltip("Intensity when the light is OFF (State 0)")]
        public float offIntensity = 0f;
        [Tooltip("Intensity when the light is DIM (State 1)")]
        public float dimIntensity = 0.5f;
        [Tooltip("Intensity when the light is BRIGHT (State 2)")]
        public float brightIntensity = 1f;

        [Header("Transition Settings")]
        [Tooltip("Time to fade between states")]
        public float fadeTime = 1f;

        private Light lightObject;
        private KeyValueObject keyValueObject;
        private IDisposable lightObserver;
        /// <summary>
        /// Starts at -1 (no state yet), so the first value, 0 too, is applied.
        /// </summary>
        private int currentState = -1;
        private Coroutine fadeCoroutine;

        private void Start()
        {
            lightObject = GetComponent<Light>();
            // Returning here also skips the subscription, so without a Light no key value change
            // ever reaches the fade code that reads lightObject.
            if (lightObject == null)
            {
                Debug.LogError("Light component not found on the GameObject.");
                return;
            }

            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject != null)
            {
                lightObserver = keyValueObject.Observe(lightKeyValue, OnLightKeyValueChanged);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the parent.");
            }
        }

        private void OnLightKeyValueChanged(Value value)
        {
            // A value that can't be read as an int is treated as 0, the off state.
            int newState = value.IntValueOrDefault(0);
            if (newState == currentState) return;

            currentState = newState;
            UpdateLightState();
        }

        private void UpdateLightState()
        {
            // Out-of-range states fade to offIntensity with a warning; for example, a value of 3
            // fades the light to off, yet currentState stays 3, so a repeated 3 is ignored.
            float targetIntensity = GetIntensityForState(currentState);

            // Stop any existing fade
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }

            // Start new fade
            fadeCoroutine = StartCoroutine(FadeLight(targetIntensity, fadeTime));
        }

        private float GetIntensityForState(int state)
        {
            switch (state)
            {
                case 0: return offIntensity;     // OFF
                case 1: return dimIntensity;     // DIM
                case 2: return brightIntensity;  // BRIGHT
                default:
                    Debug.LogWarning($"Unknown light state: {state}. Using OFF state.");
                    return offIntensity;
            }
        }

        private IEnumerator FadeLight(float targetIntensity, float duration)
        {
            // Fading from the live intensity keeps an interrupted fade smooth: a fade from 0 to 1
            // stopped at 0.4 and then sent to dim runs 0.4 to 0.5.
            float startIntensity = lightObject.intensity;
            float elapsed = 0f;

            // On the last frame elapsed / duration passes 1, and Mathf.Lerp clamps it; the
            // assignment after the loop pins the exact target. With fadeTime 0 or less the loop
            // never runs and the target is set at once.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                lightObject.intensity = Mathf.Lerp(startIntensity, targetIntensity, elapsed / duration);
                yield return null;
            }

            lightObject.intensity = targetIntensity;
        }

        private void OnDestroy()
        {
            lightObserver?.Dispose();
        }
    }
}
