using System;
using KeyValue.Runtime;
using UnityEngine;
using Value = KeyValue.Runtime.Value;

namespace GP38Scripts
{
    /// <summary>
    /// Sweeps a light in a circle around two Euler axes while the matching headlight is on and the
    /// keyValueName key is true.
    /// </summary>
    public class GyralightController : MonoBehaviour
    {
        /// <summary>
        /// Both keys are read from one KeyValueObject. The lookup tries the parents first, then the
        /// children, then this object.
        /// </summary>
        public string keyValueName;  // The key value that controls blue light state
        public string headlightKeyValue;  // The key value that controls headlight state
        public float speed = 1.0f;   // The speed of the circular motion
        public float amplitude = 30.0f;  // The amplitude of the circular motion
        public bool observeForwardHeadlight = true;  // true for front gyralight, false for rear gyralight
        public Vector3 upDownAxis = Vector3.up;
        public Vector3 leftRightAxis = Vector3.right;

        private float time;
        private Vector3 initialRotation;
        private bool isActive = false;  // Tracks overall headlight state
        
        private IDisposable keyValueObserver;
        private IDisposable headlightObserver;
        private KeyValueObject keyValueObject;

        private void Start()
        {
            initialRotation = transform.localEulerAngles;

            // Attempt to find KeyValueObject in parents
            keyValueObject = GetComponentInParent<KeyValueObject>();

            if (keyValueObject == null)
                keyValueObject = GetComponentInChildren<KeyValueObject>();

            if (keyValueObject == null)
                keyValueObject = GetComponent<KeyValueObject>();

            if (keyValueObject != null)
            {
                // An empty key name skips its observer. An empty keyValueName also leaves Update
                // reading an empty key, so the light never moves.
                if (!string.IsNullOrEmpty(keyValueName))
                    keyValueObserver = keyValueObject.Observe(keyValueName, OnKeyValueChanged, true);

                if (!string.IsNullOrEmpty(headlightKeyValue))
                    headlightObserver = keyValueObject.Observe(headlightKeyValue, OnHeadlightValueChanged, true);
            }
            else
            {
                Debug.LogError("KeyValueObject not found or keyValueName/headlightKeyValue is empty.");
            }
        }

        private void Update()
        {
            // The blue light key is polled every frame. The observer callback for it does nothing.
            if (isActive && keyValueObject != null && keyValueObject.Get(keyValueName).BoolValue)
            {
                time += Time.deltaTime * speed;
                // Sine on one axis and cosine on the other trace a circle of radius amplitude
                // degrees. Speed 1 gives one lap per 2π seconds, about 6.3 s.
                float upDownAngle = Mathf.Sin(time) * amplitude;
                float leftRightAngle = Mathf.Cos(time) * amplitude;
                Vector3 newRotation = initialRotation;
                newRotation += upDownAxis * upDownAngle;
                newRotation += leftRightAxis * leftRightAngle;
                // The angle is added to the rotation captured at Start. When the light is switched
                // off, it holds its last pose and does not return to that rotation.
                transform.localRotation = Quaternion.Euler(newRotation);
            }
        }

        private void OnDestroy()
        {
            keyValueObserver?.Dispose();
            headlightObserver?.Dispose();
        }

        private void OnHeadlightValueChanged(Value value)
        {
            // Bits 0–1 hold the front lamp (1 dim, 2 full) and bits 2–3 hold the rear lamp (4 dim,
            // 8 full). For example, 6 means front full and rear dim.
            int state = value.IntValueOrDefault(0); // Get the combined headlight state

            // Headlights are off regardless of direction
            if (state == 0 || !IsValidHeadlightState(state))
            {
                isActive = false;
            }
            else if (IsValidHeadlightState(state))
            {
                isActive = true; // Headlight is dim or full
            }
        }

        private void OnKeyValueChanged(Value value)
        {
        }
        
        /// <summary>
        /// These lists allow only combinations with at most one lamp on each end. The rear list
        /// also accepts 12, where both rear bits are set.
        /// </summary>
        private bool IsValidHeadlightState(int state)
        {
            // Dim or full for forward gyralight (bit 0 or bit 1 is active)
            if (observeForwardHeadlight)
            {
                return state == 1 || state == 2 || state == 5 || state == 6 || state == 9 || state == 10;
            }
            
            // Dim or full for rear gyralight (bit 2 or bit 3 is active)
            return state == 4 || state == 5 || state == 6 || state == 8 || state == 9 || state == 10 || state == 12;
        }
    }
}
