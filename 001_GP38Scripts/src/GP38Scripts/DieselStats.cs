/*
 * Rotates this object like a gauge needle to show the PrimeMover's amps, and shows zero while the
 * reverser value is 0. Start finds the PrimeMover and KeyValueObject on this object, its children
 * or its parents, and observes "reverser" to cache its value. Update maps the amps onto a rotation
 * between two end stops each frame.
 */
using UnityEngine;
using Model.Physics;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class DieselStats : MonoBehaviour
    {
        public PrimeMover primeMover;
        private float reverserPosition = 0f;

        // Rotation values
        private Quaternion neutralRotation = Quaternion.Euler(0f, -90f, -25.477f);
        private Quaternion maxPositiveRotation = Quaternion.Euler(0f, -90f, 136.488f);
        private Quaternion maxNegativeRotation = Quaternion.Euler(0f, -90f, -118f);

        private KeyValueObject keyValueObject;
        private System.IDisposable reverserObserver;

        void Start()
        {
            primeMover = GetComponent<PrimeMover>() ?? GetComponentInChildren<PrimeMover>() ?? GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                Debug.LogError("PrimeMover component not found.");
                return;
            }

            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();

            if (keyValueObject != null)
            {
                // Observe changes to the reverser position
                reverserObserver = keyValueObject.Observe("reverser", OnReverserValueChanged);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
                return;
            }
        }

        void OnReverserValueChanged(Value value)
        {
            reverserPosition = value.FloatValueOrDefault(0f);
        }

        void Update()
        {
            if (primeMover == null)
                return;

            // Use the amps only when the reverser is out of neutral
            float motiveForce = Mathf.Approximately(reverserPosition, 0f) ? 0f : primeMover.amps;

            // Normalize the force to a range of -1 to 1
            float normalizedForce = motiveForce / 1500f;
            // 1500 amps is full scale: 750 amps gives 0.5, halfway from neutral to the positive
            // stop, and 2000 amps clamps to 1.
            normalizedForce = Mathf.Clamp(normalizedForce, -1f, 1f);

            // Interpolate rotation
            Quaternion targetRot;
            if (normalizedForce < 0)
            {
                // Negative amps swing toward the negative stop using the magnitude as the blend,
                // so -750 amps lands halfway.
                targetRot = Quaternion.Lerp(neutralRotation, maxNegativeRotation, -normalizedForce);
            }
            else
            {
                targetRot = Quaternion.Lerp(neutralRotation, maxPositiveRotation, normalizedForce);
            }

            // The rotation is set directly with no smoothing, so the needle moves exactly with the
            // amps each frame.
            transform.localRotation = targetRot;
        }

        private void OnDestroy()
        {
            // Dispose the observer when this component is destroyed
            reverserObserver?.Dispose();
        }
    }
}
