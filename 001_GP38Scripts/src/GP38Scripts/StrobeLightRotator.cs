/*
 * Spins this object continuously about a local axis at a fixed rate in revolutions per minute.
 */
using UnityEngine;

namespace GP38Scripts
{
    public class StrobeLightRotator : MonoBehaviour
    {
        public float rotationSpeedRPM = 60f;
        public Vector3 rotationAxis = Vector3.up;

        private float rotationSpeed;
        void Start()
        {
            // Converts RPM to degrees per second: 60 RPM × 360 / 60 = 360 °/s. This happens only
            // once in Start, so later changes to rotationSpeedRPM have no effect.
            rotationSpeed = (rotationSpeedRPM * 360f) / 60f;
        }

        void Update()
        {
            // Normalizing keeps the axis length from affecting the rotation, and Space.Self makes
            // the axis local to this object.
            transform.Rotate(rotationAxis.normalized, rotationSpeed * Time.deltaTime, Space.Self);
        }
    }
}
