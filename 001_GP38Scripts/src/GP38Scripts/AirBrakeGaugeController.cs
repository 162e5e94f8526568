/*
 * Drives one dial needle on a locomotive from a named reading. Start records the id of the Car
 * above this object. After a half-second wait, the coroutine resolves selectedGauge to one of two
 * sources: a matching IGauge on a LocomotiveCabControlsHookup, or, for "trainBrakePressure", a
 * LocomotiveAirSystem. Either source is found by scanning the scene for the one whose parent Car
 * has the same id. Update then reads that source every frame and maps the value onto a two-segment
 * scale for the needle's local rotation. Until the lookup finishes, or if it fails, Update leaves
 * the needle untouched.
 */
using UnityEngine;
using Model;
using Model.Physics;
using RollingStock;
using System.Collections;

namespace GP38Scripts
{
    public class AirBrakeGaugeController : MonoBehaviour
    {
        /// <summary>
        /// Rotated each frame through localRotation; if unassigned, Start returns before any lookup
        /// and the controller stays idle.
        /// </summary>
        public Transform needle;
        /// <summary>
        /// Angles in degrees for the bottom mark, the break point between the two scale segments
        /// and the top mark; UpdateNeedleRotation pairs them with 0, scaleDifferenceGaugeValue and
        /// maxGaugeValue.
        /// </summary>
        public float minRotation = 0f;
        public float scaleDifferenceRotation = 0f;
        public float maxRotation = 0f;
        /// <summary>
        /// Must match one of the names in the switch below; any other value logs an error and
        /// leaves the needle unmoved.
        /// </summary>
        public string selectedGauge;
        public float minGaugeValue = 0f;
        public float scaleDifferenceGaugeValue = 10f;
        public float maxGaugeValue = 160f;

        private IGauge gaugeBehaviour;
        private LocomotiveAirSystem locomotiveAirSystem;
        /// <summary>
        /// Id of the Car above this object, used to pick this locomotive's hookup or air system out
        /// of every instance in the scene.
        /// </summary>
        private string carId;

        private void Start()
        {
            if (needle == null)
            {
                Debug.LogError("Needle is not assigned.");
                return;
            }

            var car = GetComponentInParent<Car>();

            if (car == null)
            {
                Debug.LogError("AirBrakeGaugeController is not attached to a Car!");
                return;
            }

            carId = car.id;

            StartCoroutine(FindGaugeOrAirSystem());
        }

        private IEnumerator FindGaugeOrAirSystem()
        {
            // Both sources are looked up only after this wait; until then gaugeBehaviour and
            // locomotiveAirSystem are null and Update does nothing.
            yield return new WaitForSeconds(0.5f);

            switch (selectedGauge)
            {
                case "boilerPressure":
                case "brakeCylinder":
                case "brakePipe":
                case "equalizingReservoir":
                case "mainReservoir":
                case "speedometer":
                    gaugeBehaviour = FindGaugeForCurrentLocomotive(selectedGauge);
                    break;
                case "trainBrakePressure":
                    locomotiveAirSystem = FindLocomotiveAirSystem();
                    break;
                default:
                    Debug.LogError("Gauge " + selectedGauge + " not recognized.");
                    break;
            }

            // An unrecognized name reaches here with gaugeBehaviour null, so it logs this error as
            // well as the one from the default case.
            if (gaugeBehaviour == null && selectedGauge != "trainBrakePressure")
                Debug.LogError("GaugeBehaviour for " + selectedGauge + " not found.");
            if (locomotiveAirSystem == null && selectedGauge == "trainBrakePressure")
                Debug.LogError("LocomotiveAirSystem not found.");
        }

        private void Update()
        {
            if (needle != null)
            {
                if (gaugeBehaviour != null) // For most gauges
                    UpdateNeedleRotation(gaugeBehaviour.Value);
                else if (locomotiveAirSystem != null && selectedGauge == "trainBrakePressure") // Train brake pressure is from a different script
                    UpdateNeedleRotation(locomotiveAirSystem.trainBrakePressure);
            }
        }

        private void UpdateNeedleRotation(float gaugeValue)
        {
            float zRotation;

            // Two linear segments: values up to scaleDifferenceGaugeValue span minRotation to
            // scaleDifferenceRotation, and the rest span to maxRotation. With the defaults 10 and
            // 160, a reading of 85 gives t = (85 - 10) / 150 = 0.5, halfway between
            // scaleDifferenceRotation and maxRotation. Mathf.Lerp clamps t, so readings below zero
            // or above 160 pin the needle at the end marks.
            if (gaugeValue <= scaleDifferenceGaugeValue)
                zRotation = Mathf.Lerp(minRotation, scaleDifferenceRotation, gaugeValue / scaleDifferenceGaugeValue);
            else
                zRotation = Mathf.Lerp(scaleDifferenceRotation, maxRotation, (gaugeValue - scaleDifferenceGaugeValue) / (maxGaugeValue - scaleDifferenceGaugeValue));

            // The computed angle is applied about the local X axis and replaces any previous
            // rotation.
            needle.localRotation = Quaternion.Euler(zRotation, 0, 0);
        }

        // Find the gauge for the current locomotive
        // Unfortunately we have to match them based on the CarID because the KeyValue stuff can be overwritten and we find that when running MU.
        private IGauge FindGaugeForCurrentLocomotive(string gaugeName)
        {
            // Every hookup in the scene is scanned, not just this car's. The first one with this
            // car's id and a non-null gauge of the requested kind wins.
            var hookups = Object.FindObjectsOfType<LocomotiveCabControlsHookup>();
            bool foundValidHookup = false;

            foreach (var hookup in hookups)
            {
                // A hookup with no Car above it yields a null id here rather than throwing.
                if (hookup.GetComponentInParent<Car>()?.id != carId)
                    continue;

                foundValidHookup = true;

                IGauge gauge = null;
                switch (gaugeName)
                {
                    case "boilerPressure":
                        gauge = hookup.boilerPressure;
                        break;
                    case "brakeCylinder":
                        gauge = hookup.brakeCylinder;
                        break;
                    case "brakePipe":
                        gauge = hookup.brakePipe;
                        break;
                    case "equalizingReservoir":
                        gauge = hookup.equalizingReservoir;
                        break;
                    case "mainReservoir":
                        gauge = hookup.mainReservoir;
                        break;
                    case "speedometer":
                        gauge = hookup.speedometer;
                        break;
                }

                if (gauge != null)
                    return gauge;
            }

            // The two warnings tell apart two cases: no hookup exists for this car at all, or a
            // matching hookup has a null field for the requested gauge.
            if (!foundValidHookup)
                Debug.LogWarning("AirBrakeGaugeController - No Valid Hookups Found for carId: " + carId);
            else
                Debug.LogWarning("AirBrakeGaugeController - Gauge '" + gaugeName + "' not found for carId: " + carId);

            return null;
        }

        private LocomotiveAirSystem FindLocomotiveAirSystem()
        {
            // Returns the first air system whose parent Car has this car's id; with several
            // matches, the order returned by FindObjectsOfType decides.
            var locomotiveAirSystems = Object.FindObjectsOfType<LocomotiveAirSystem>();
            foreach (var lAirSystem in locomotiveAirSystems)
            {
                if (lAirSystem.GetComponentInParent<Car>()?.id == carId)
                    return lAirSystem;
            }
            Debug.LogWarning("AirBrakeGaugeController - No LocomotiveAirSystem found for carId: " + carId);
            return null;
        }
    }
}
