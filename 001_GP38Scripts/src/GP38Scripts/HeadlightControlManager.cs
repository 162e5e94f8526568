using UnityEngine;
using KeyValue.Runtime;
using System;
using System.Collections;
using Value = KeyValue.Runtime.Value;

namespace GP38Scripts
{
    /// <summary>
    /// A clickable three-position switch for one end's headlight. It cycles through off, dim and
    /// full, and writes its two bits into the shared headlight integer.
    /// </summary>
    public class HeadlightControlManager : MonoBehaviour, IPickable
    {
        [Header("KeyValue Settings")]
        public string headlightKey = "headlight";

        [Header("Rotation Settings")]
        public Vector3 offRotation = new Vector3(0f, 0f, 0f);
        public Vector3 dimRotation = new Vector3(0f, 45f, 0f);
        public Vector3 fullRotation = new Vector3(0f, 90f, 0f);
        public float rotationDuration = 0.1f;

        [Header("Audio Settings")]
        public AudioClip offClip;
        public AudioClip dimClip;
        public AudioClip fullClip;

        private AudioSource audioSource;
        private int currentState = 0; // 0 = Off, 1 = Dim, 2 = Full
        private KeyValueObject keyValueObject;
        private IDisposable headlightObserver;
        private Coroutine currentRotationCoroutine;
        
        public bool isFrontHeadlight;

        private void Start()
        {
            // The hierarchy search runs in this order: this object, then children, then parents.
            // The first match wins; == null (not ??) also passes over the editor's fake-null.
            keyValueObject = GetComponent<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
            audioSource = GetComponent<AudioSource>();

            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
                return;
            }

            // Observe changes to the headlight key value
            headlightObserver = keyValueObject.Observe(headlightKey, OnHeadlightStateChanged, true);

            // Initialize to the current value
            InitializeState();
        }
        
        private void OnDestroy()
        {
            headlightObserver?.Dispose();
        }
        
        private void InitializeState()
        {
            int initialValue = keyValueObject.Get(headlightKey).IntValueOrDefault(0);
            currentState = DecodeHeadlightState(initialValue);
            UpdateSwitchRotation(currentState);
        }

        private void OnHeadlightStateChanged(Value value)
        {
            int combinedState = value.IntValueOrDefault(0);

            // Decode the combined state to extract the state for this specific headlight
            int newState = DecodeHeadlightState(combinedState);

            // This skips the sound and rotation when the change came from the other end's bits.
            if (newState != currentState)
            {
                currentState = newState;
                UpdateSwitchRotation(newState);
            }
        }

        /// <summary>
        /// Values outside the listed combinations, such as 3 or 12, decode to off for this end.
        /// </summary>
        private int DecodeHeadlightState(int combinedState)
        {
            if (isFrontHeadlight)
            {
                // Check for Full Beam
                if (combinedState == 2 || combinedState == 6 || combinedState == 10) // Full Headlight or Full + Rear Dim/Full Headlight
                    return 2; // Full
               
                // Check for Dim Beam
                if (combinedState == 1 || combinedState == 5 || combinedState == 9) // Dim Headlight or Dim + Rear Dim/Full Headlight
                    return 1; // Dim

                return 0; // Off
            }
            else
            {
                // Check for Full Beam
                if (combinedState == 8 || combinedState == 9 || combinedState == 10) // Full Headlight or Full + Front Dim/Full Headlight
                    return 2; // Full
               
                // Check for Dim Beam
                if (combinedState == 4 || combinedState == 5 || combinedState == 6) // Dim Headlight or Dim + Front Dim/Full Headlight
                    return 1; // Dim
    
                return 0; // Off
            }
        }

        private void UpdateSwitchRotation(int state)
        {
            Vector3 targetRotation = offRotation;
            AudioClip clip = offClip;

            switch (state)
            {
                case 0:
                    targetRotation = offRotation;
                    clip = offClip;
                    break;
                case 1:
                    targetRotation = dimRotation;
                    clip = dimClip;
                    break;
                case 2:
                    targetRotation = fullRotation;
                    clip = fullClip;
                    break;
                default:
                    // Should never hit this
                    Debug.LogError("Unknown headlight state");
                    break;
            }

            // The sound plays before the rotation starts, so it lines up with the click rather
            // than with the end of the motion.
            PlayAudioClip(clip);

            // Stop any ongoing rotation coroutine
            if (currentRotationCoroutine != null)
            {
                // Without this stop, two rotations would fight over localRotation. The new one
                // starts from the current partial pose.
                StopCoroutine(currentRotationCoroutine);
            }

            // Smoothly rotate to the target rotation
            currentRotationCoroutine = StartCoroutine(SmoothRotate(transform.localRotation, Quaternion.Euler(targetRotation), rotationDuration));
        }

        private void PlayAudioClip(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.clip = clip;
                audioSource.Play();
            }
        }

        private IEnumerator SmoothRotate(Quaternion fromRotation, Quaternion toRotation, float duration)
        {
            float elapsed = 0f;
            // With duration 0 or less the loop is skipped and the rotation snaps to the target.
            while (elapsed < duration)
            {
                transform.localRotation = Quaternion.Lerp(fromRotation, toRotation, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }
            transform.localRotation = toRotation;
        }

        // ----- IPickable Implementation Start -----
        public float MaxPickDistance => 100f;
        public int Priority => 1;

        public TooltipInfo TooltipInfo
        {
            get
            {
                string stateString = "Unknown";
                switch (currentState)
                {
                    case 0:
                        stateString = "Off";
                        break;
                    case 1:
                        stateString = "Dim";
                        break;
                    case 2:
                        stateString = "Full";
                        break;
                }

                string headlightName = isFrontHeadlight ? "Front Headlight" : "Rear Headlight";
                
                return new TooltipInfo(headlightName, stateString);
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.MouseDown;

        public void Activate(PickableActivateEvent evt)
        {
            // The cycle goes off → dim → full → off. It starts from the cached decoded state, not
            // from a fresh read of the key.
            int newState = (currentState + 1) % 3;
            // The current combined value is read so that only this end's bits change. The other
            // end's setting is kept.
            int currentCombinedState = keyValueObject.Get(headlightKey).IntValueOrDefault(0);
            int updatedCombinedState = currentCombinedState;

            if (isFrontHeadlight)
            {
                updatedCombinedState = UpdateFrontHeadlightState(currentCombinedState, newState);
            }
            else
            {
                updatedCombinedState = UpdateRearHeadlightState(currentCombinedState, newState);
            }

            // The observer callback then updates currentState and moves the switch. Activate
            // itself does not.
            keyValueObject.Set(headlightKey, updatedCombinedState, KeyValue.Runtime.SetValueOrigin.Default);
        }

        private int UpdateFrontHeadlightState(int combinedState, int frontState)
        {
            // Clear the Front headlight bits (bits 0 and 1)
            int clearedState = combinedState & ~0b11;

            // Set the Front headlight bits based on the new state
            if (frontState == 0) // Off
            {
                return clearedState; // All bits cleared for Front headlight
            }
            else if (frontState == 1) // Dim
            {
                return clearedState | 0b01; // Set Bit 0 only
            }
            else if (frontState == 2) // Full
            {
                return clearedState | 0b10; // Set Bit 1 only
            }
            else
            {
                return combinedState;
            }
        }

        private int UpdateRearHeadlightState(int combinedState, int rearState)
        {
            // Clear the Rear headlight bits (bits 2 and 3)
            int clearedState = combinedState & ~0b1100;

            // Set the Rear headlight bits based on the new state
            if (rearState == 0) // Off
            {
                return clearedState; // All bits cleared for Rear headlight
            }
            else if (rearState == 1) // Dim
            {
                return clearedState | 0b0100; // Set Bit 2 only
            }
            else if (rearState == 2) // Full
            {
                return clearedState | 0b1000; // Set Bit 3 only
            }
            else
            {
                return combinedState;
            }
        }

        public void Deactivate()
        {
            // No specific deactivation needed
        }
        // ----- IPickable Implementation End -----
        
        private void OnMouseDown()
        {
            // Calls the same path as picking, for clicks through Unity's own mouse events.
            Activate(new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            });
        }
    }
}
