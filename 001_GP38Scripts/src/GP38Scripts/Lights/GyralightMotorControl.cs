/*
 * Moves this object's local rotation in a circular wobble while two observed key values are both
 * active. Start records the starting Euler angles, looks for a KeyValueObject in its parents, then
 * its children, then on itself, and subscribes to each key name that is set. Each callback turns
 * its value into a flag with IsValueActive and sets isActive to the AND of both flags, and Update
 * advances the phase only while isActive is true. Both flags start false, so an empty key name
 * keeps the motor stopped.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts.Lights
{
    public class GyralightMotorControl : MonoBehaviour
    {
        [Tooltip("First key-value to observe. Motor will rotate if both this and secondKeyValueName are true or have integer value > 0")]
        public string firstKeyValueName;

        [Tooltip("Second key-value to observe. Motor will rotate if both this and firstKeyValueName are true or have integer value > 0")]
        public string secondKeyValueName;

        public float speed = 5.0f;
        public float amplitude = 10f;
        public Vector3 upDownAxis = Vector3.up;
        public Vector3 leftRightAxis = Vector3.right;

        private bool isActive = false;
        private bool firstKeyValueActive = false;
        private bool secondKeyValueActive = false;
        private float time;
        private Vector3 initialRotation;
        private System.IDisposable firstKeyValueObserver;
        private System.IDisposable secondKeyValueObserver;
        private KeyValueObject keyValueObject;

        private void Start()
        {
            // Captured once; every frame's rotation is built from these angles plus an offset, so
            // offsets never pile up.
            initialRotation = transform.localEulerAngles;
            keyValueObject = GetComponentInParent<KeyValueObject>();

            if (keyValueObject == null)
            {
                keyValueObject = GetComponentInChildren<KeyValueObject>();
            }

            if (keyValueObject == null)
            {
                keyValueObject = GetComponent<KeyValueObject>();
            }

            if (keyValueObject != null)
            {
                if (!string.IsNullOrEmpty(firstKeyValueName))
                {
                    firstKeyValueObserver = keyValueObject.Observe(firstKeyValueName, OnFirstKeyValueChanged);
                }

                if (!string.IsNullOrEmpty(secondKeyValueName))
                {
                    secondKeyValueObserver = keyValueObject.Observe(secondKeyValueName, OnSecondKeyValueChanged);
                }
            }
            else
            {
                Debug.LogError("KeyValueObject not found or key value names are empty.");
            }

            // Initial state update
            UpdateActiveState();
        }

        private void Update()
        {
            if (isActive)
            {
                // time is kept between stops, so the sweep resumes from the phase where it paused;
                // while inactive the transform holds its last pose.
                time += Time.deltaTime * speed;
                // Sine on one axis and cosine on the other trace a circle of radius amplitude
                // degrees around the start angles; at time = π/2 the up-down offset is +amplitude
                // and the left-right offset is 0.
                float upDownOffset = Mathf.Sin(time) * amplitude;
                float leftRightOffset = Mathf.Cos(time) * amplitude;
                Vector3 newRotation = initialRotation;
                newRotation += upDownAxis * upDownOffset;
                newRotation += leftRightAxis * leftRightOffset;
                transform.localRotation = Quaternion.Euler(newRotation);
            }
        }

        private void OnDestroy()
        {
            firstKeyValueObserver?.Dispose();
            secondKeyValueObserver?.Dispose();
        }

        private void OnFirstKeyValueChanged(Value value)
        {
            firstKeyValueActive = IsValueActive(value);
            UpdateActiveState();
        }

        private void OnSecondKeyValueChanged(Value value)
        {
            secondKeyValueActive = IsValueActive(value);
            UpdateActiveState();
        }

        /// <summary>
        /// Bool values are used as they are, and Int and Float values count when above zero. A
        /// String counts only if it parses as an int above zero, so "1" is active but "1.5" and
        /// "yes" are not, and any other type is inactive.
        /// </summary>
        private bool IsValueActive(Value value)
        {
            if (value.Type == ValueType.Bool)
            {
                return value.BoolValue;
            }
            else if (value.Type == ValueType.Int)
            {
                return value.IntValue > 0;
            }
            else if (value.Type == ValueType.Float)
            {
                return value.FloatValue > 0;
            }
            else if (value.Type == ValueType.String)
            {
                if (int.TryParse(value.StringValue, out int intValue))
                {
                    return intValue > 0;
                }
            }

            return false;
        }

        private void UpdateActiveState()
        {
            // Both conditions must be met for the motor to be active
            isActive = firstKeyValueActive && secondKeyValueActive;
        }
    }
}
