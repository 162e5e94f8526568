/*
 * Drives the DitchLightR and DitchLightL keys from the ditch-light switch, a horn toggle and a
 * flash button, all read from the parent KeyValueObject every frame. Pressing the flash button, or
 * sounding the horn while both the switch and the horn toggle are on, starts alternating left and
 * right flashing that lasts flashDuration seconds after the latest trigger. Otherwise both lights
 * follow the switch. A coroutine does the alternation while Update counts the time, and the
 * setters write a key only when its value differs from the last value this component wrote.
 */
using UnityEngine;
using KeyValue.Runtime;
using System.Collections;

namespace GP38Scripts
{
    public class DitchLightController : MonoBehaviour
    {
        [Header("Ditch Light Settings")]
        public string ditchLightsActiveKey = "DitchLightsActive";
        public string ditchLightRKey = "DitchLightR";
        public string ditchLightLKey = "DitchLightL";

        private KeyValueObject keyValueObject;
        /// <summary>
        /// Seconds since the latest trigger. Each trigger resets it, so holding the horn keeps the
        /// lights flashing until 30 s after release.
        /// </summary>
        private float flashTimer = 0f;
        /// <summary>
        /// Each light is on for 0.5 s of every 1 s cycle.
        /// </summary>
        private float flashInterval = 0.5f; // Time between flashes
        private float flashDuration = 30f; // Total time to flash
        private bool isFlashing = false;
        private Coroutine flashingCoroutine;

        /// <summary>
        /// Guards against re-entry: if a Set call runs an observer that calls the same setter
        /// again, the nested call does nothing.
        /// </summary>
        private bool isSettingDitchLightR = false;
        private bool isSettingDitchLightL = false;

        /// <summary>
        /// The last value written, starting at false. A call with the same value writes nothing, so
        /// a first call with false leaves the key as it is.
        /// </summary>
        private bool previousDitchLightRState = false;
        private bool previousDitchLightLState = false;
        private readonly System.Collections.Generic.List<System.IDisposable> observers = new System.Collections.Generic.List<System.IDisposable>();

        private void Awake()
        {
            // Find the KeyValueObject in this object or its parents
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("DitchLightController: KeyValueObject not found in parent. This script will not function correctly.");
                // With no store, Update returns at once every frame and nothing is observed.
                return;
            }

            // Observe changes to the keys
            observers.Add(keyValueObject.Observe(ditchLightsActiveKey, OnDitchLightsActiveChanged));
            observers.Add(keyValueObject.Observe("horn", OnHornChanged));
            observers.Add(keyValueObject.Observe("DitchLightHornToggle", OnDitchLightHornToggleChanged));
            observers.Add(keyValueObject.Observe("DitchLightFlashButton", OnDitchLightFlashButtonChanged));
        }

        private void OnDestroy()
        {
            // If Awake returned early the list is empty and nothing is disposed.
            observers.ForEach(observer => observer.Dispose());
        }

        private void Update()
        {
            if (keyValueObject == null)
                return;

            bool ditchLightsActive = GetDitchLightsActive();
            bool ditchLightHornToggle = GetDitchLightHornToggle();
            float horn = GetHorn();
            bool flashButton = GetDitchLightFlashButton();

            // Check for Flash Button press
            if (flashButton)
            {
                // Writing false back makes one press count once. Because of the else, the horn is
                // not checked in that frame.
                StartFlashing();
                // Reset the Flash Button state
                keyValueObject.Set("DitchLightFlashButton", Value.Bool(false), SetValueOrigin.PropertyUpdate);
            }
            // Check if DitchLightsActive and HornToggle are active, and horn is pressed
            else if (ditchLightsActive && ditchLightHornToggle && horn > 0f)
            {
                // Every frame the horn stays pressed calls this again and resets the timer.
                StartFlashing();
            }

            // Handle flashing
            if (isFlashing)
            {
                // While flashing, Update does not set the lights; the coroutine owns them.
                UpdateFlashing();
            }
            else
            {
                // Set the lights based on DitchLightsActive
                if (ditchLightsActive)
                {
                    SetBothLights(true);
                }
                else
                {
                    // Setting the lights every frame costs little, since the setters skip
                    // unchanged values.
                    SetBothLights(false);
                }
            }
        }

        private void StartFlashing()
        {
            // Only the first trigger starts a coroutine, so at most one runs at a time.
            if (!isFlashing)
            {
                isFlashing = true;
                flashTimer = 0f;
                // StartCoroutine runs the body up to its first wait at once, so the right light
                // turns on within this call.
                flashingCoroutine = StartCoroutine(FlashingCoroutine());
            }
            else
            {
                // Reset the flash timer to continue flashing
                flashTimer = 0f;
            }
        }

        private void StopFlashing()
        {
            if (isFlashing)
            {
                isFlashing = false;
                if (flashingCoroutine != null)
                {
                    // Stopping the coroutine mid-wait halts the alternation before both lights are
                    // set back from the switch.
                    StopCoroutine(flashingCoroutine);
                    flashingCoroutine = null;
                }
                // Revert to normal state based on DitchLightsActive
                SetBothLights(GetDitchLightsActive());
            }
        }

        private void UpdateFlashing()
        {
            // Increment the timer
            flashTimer += Time.deltaTime;

            // Check if the flash duration has been reached
            if (flashTimer >= flashDuration)
            {
                // With the 30 s duration this stops the flash in the first frame whose accumulated
                // time reaches 30 s since the latest trigger.
                StopFlashing();
            }
        }

        private IEnumerator FlashingCoroutine()
        {
            while (isFlashing)
            {
                // Right on, left off
                SetDitchLightR(true);
                SetDitchLightL(false);
                yield return new WaitForSeconds(flashInterval);

                // Right off, left on
                SetDitchLightR(false);
                SetDitchLightL(true);
                yield return new WaitForSeconds(flashInterval);
            }
        }

        private void SetBothLights(bool state)
        {
            SetDitchLightR(state);
            SetDitchLightL(state);
        }

        private bool GetDitchLightsActive()
        {
            Value value = keyValueObject.Get(ditchLightsActiveKey);
            return value.BoolValueOrDefault(false);
        }

        private float GetHorn()
        {
            Value value = keyValueObject.Get("horn");
            return value.FloatValueOrDefault(0f);
        }

        private bool GetDitchLightHornToggle()
        {
            Value value = keyValueObject.Get("DitchLightHornToggle");
            return value.BoolValueOrDefault(false);
        }

        private bool GetDitchLightFlashButton()
        {
            Value value = keyValueObject.Get("DitchLightFlashButton");
            return value.BoolValueOrDefault(false);
        }

        private void SetDitchLightR(bool value)
        {
            if (!isSettingDitchLightR)
            {
                isSettingDitchLightR = true;

                if (value != previousDitchLightRState)
                {
                    keyValueObject.Set(ditchLightRKey, Value.Bool(value), SetValueOrigin.PropertyUpdate);
                    previousDitchLightRState = value;
                }

                isSettingDitchLightR = false;
            }
        }

        private void SetDitchLightL(bool value)
        {
            if (!isSettingDitchLightL)
            {
                isSettingDitchLightL = true;

                if (value != previousDitchLightLState)
                {
                    keyValueObject.Set(ditchLightLKey, Value.Bool(value), SetValueOrigin.PropertyUpdate);
                    previousDitchLightLState = value;
                }

                isSettingDitchLightL = false;
            }
        }

        // Event Callbacks
        private void OnDitchLightsActiveChanged(Value value)
        {
            bool ditchLightsActive = value.BoolValueOrDefault(false);
            // If ditch lights are turned off, stop flashing if active
            if (!ditchLightsActive && isFlashing)
            {
                // Only a change to off cancels a running flash. A flash started by the button
                // while the switch is already off runs for its full duration.
                StopFlashing();
            }
        }

        private void OnHornChanged(Value value)
        {
        }

        private void OnDitchLightHornToggleChanged(Value value)
        {
            bool ditchLightHornToggle = value.BoolValueOrDefault(false);
        }

        private void OnDitchLightFlashButtonChanged(Value value)
        {
            bool flashButton = value.BoolValueOrDefault(false);
            // Flash logic is handled in Update
        }
    }
}
