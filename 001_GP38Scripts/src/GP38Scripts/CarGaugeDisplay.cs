/*
 * Shows one reading of the parent car as three digit textures and a fixed decimal point: tens,
 * units and tenths. Start caches the car and the four digit renderers, and for a locomotive also
 * its locomotive air system. Every frame Update picks the value named by displayType and swaps
 * each digit's texture to match. Reservoir readings exist only on locomotives and read 0 on other
 * cars. OnDestroy releases the per-renderer materials.
 */
using UnityEngine;
using Model;
using Model.Ops;
using KeyValue.Runtime;
using Model.Physics;

namespace GP38Scripts
{
    public class CarGaugeDisplay : MonoBehaviour
    {
        public enum DisplayType
        {
            AbsVelocity,
            BrakePipe,
            BrakeCylinder,
            MainReservoir,
            EqualizingReservoir
        }

        public GameObject digit1;
        public GameObject digit2;
        public GameObject digit3;
        public GameObject decimalPoint;

        /// <summary>
        /// Indexed directly by digit value, so it needs ten entries in order from 0 to 9.
        /// </summary>
        public Texture[] numberTextures;
        public Texture decimalTexture;
        public DisplayType displayType;

        private Renderer digit1Renderer;
        private Renderer digit2Renderer;
        private Renderer digit3Renderer;
        private Renderer decimalRenderer;
        private Car attachedCar;
        private BaseLocomotive attachedLocomotive;
        private LocomotiveAirSystem locoAir;

        void Start()
        {
            InitializeComponents();
        }

        void InitializeComponents()
        {
            attachedCar = GetComponentInParent<Car>();
            if (attachedCar == null)
            {
                Debug.LogError("CarGaugeDisplay is not attached to a Car!");
                return;
            }

            // Initialize locomotive-specific components
            attachedLocomotive = attachedCar as BaseLocomotive;
            if (attachedLocomotive != null)
            {
                // Stays null when the air system is not a LocomotiveAirSystem, and the reservoir
                // cases below then read 0.
                locoAir = attachedLocomotive.air as LocomotiveAirSystem;
            }

            digit1Renderer = digit1.GetComponent<Renderer>();
            digit2Renderer = digit2.GetComponent<Renderer>();
            digit3Renderer = digit3.GetComponent<Renderer>();
            decimalRenderer = decimalPoint.GetComponent<Renderer>();
        }

        void Update()
        {
            // Start's early return leaves this null for a display outside any Car, so Update does
            // nothing.
            if (attachedCar == null) return;

            float value = GetValueForDisplay();
            UpdateDisplay(value);
        }

        private float GetValueForDisplay()
        {
            switch (displayType)
            {
                case DisplayType.AbsVelocity:
                    return attachedCar.VelocityMphAbs;
                case DisplayType.BrakePipe:
                    return attachedCar.air.BrakeLine.Pressure;
                case DisplayType.BrakeCylinder:
                    return attachedCar.air.BrakeCylinder.Pressure;
                case DisplayType.MainReservoir:
                    // Cars without a locomotive air system show 00.0 for both reservoir types.
                    return locoAir != null ? locoAir.MainReservoir.Pressure : 0f;
                case DisplayType.EqualizingReservoir:
                    return locoAir != null ? locoAir.trainBrakePressure : 0f;
                default:
                    return 0f;
            }
        }

        private void UpdateDisplay(float value)
        {
            // Tens, units and tenths of ten textures: the range is 0 to 99.9.
            value = Mathf.Clamp(value, 0f, 99.9f);

            // Example: 57.36 gives 5 from 57.36 / 10, then 7 from the remainder, then 3 from 573.6
            // % 10 = 3.6. The display shows 57.3, because tenths are truncated, not rounded.
            int digit1Value = Mathf.FloorToInt(value / 10);
            int digit2Value = Mathf.FloorToInt(value % 10);
            int digit3Value = Mathf.FloorToInt((value * 10) % 10);

            digit1Renderer.material.mainTexture = numberTextures[digit1Value];
            digit2Renderer.material.mainTexture = numberTextures[digit2Value];
            digit3Renderer.material.mainTexture = numberTextures[digit3Value];
            // The decimal texture never changes, but it is reassigned each frame along with the
            // digits.
            decimalRenderer.material.mainTexture = decimalTexture;
        }

        void OnDestroy()
        {
            // Clear the textures on the renderer materials, and destroy the copies Update made
            if (digit1Renderer != null && digit1Renderer.material != null)
            {
                digit1Renderer.material.mainTexture = null;
                Destroy(digit1Renderer.material);
            }
            if (digit2Renderer != null && digit2Renderer.material != null)
            {
                digit2Renderer.material.mainTexture = null;
                Destroy(digit2Renderer.material);
            }
            if (digit3Renderer != null && digit3Renderer.material != null)
            {
                digit3Renderer.material.mainTexture = null;
                Destroy(digit3Renderer.material);
            }
            if (decimalRenderer != null && decimalRenderer.material != null)
            {
                decimalRenderer.material.mainTexture = null;
                Destroy(decimalRenderer.material);
            }

            // Clear references
            attachedCar = null;
            attachedLocomotive = null;
            locoAir = null;
        }
    }
}
