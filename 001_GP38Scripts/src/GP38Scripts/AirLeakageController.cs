using UnityEngine;
using System.Collections;
using Model.Physics;
using KeyValue.Runtime;

namespace GP38Scripts
{
    /// <summary>
    /// Bleeds main reservoir air at a per-locomotive rate that is kept in the car's key-value store
    /// so it survives reloads.
    /// </summary>
    public class AirLeakageController : MonoBehaviour
    {
        private LocomotiveAirSystem locomotiveAirSystem;
        private Reservoir mainReservoir;
        private float leakageRate;
        private KeyValueObject keyValueObject;

        private const string AirLeakageRateKey = "airleakagerate";
        private const float StartDelay = 3f; // Delay before starting

        private void Start()
        {
            // Initial delay before starting the logic (in case we start messing with the air system too early and it packs up)
            StartCoroutine(DelayedStart());
        }

        private IEnumerator DelayedStart()
        {
            yield return new WaitForSeconds(StartDelay);

            // Found only once; a later air system never gets leakage applied.
            locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();
            if (locomotiveAirSystem != null)
            {
                mainReservoir = locomotiveAirSystem.MainReservoir;

                keyValueObject = GetComponentInParent<KeyValueObject>();
                if (keyValueObject != null)
                {
                    // Initialize leakage rate
                    InitializeLeakageRate();

                    // Start the coroutine to apply air leakage
                    StartCoroutine(ApplyAirLeakage());
                }
                else
                {
                    Debug.LogError("AirLeakageController cannot find KeyValueObject (Is this attached to the engine GameObject on the prefab?");
                }
            }
            else
            {
                Debug.LogError("AirLeakageController cannot find LocomotiveAirSystem (Is this attached to the engine GameObject on the prefab? Did the game update?)");
            }
        }

        private void InitializeLeakageRate()
        {
            // Check if a leakage rate is already stored
            Value storedLeakageRate = keyValueObject[AirLeakageRateKey];
            // First run draws a rate in 0.1 to 1.0 and stores it, so the same locomotive always
            // leaks at the same rate afterwards.
            if (storedLeakageRate.IsNull) // If null, generate and store a new leakage rate
            {
                leakageRate = Random.Range(0.1f, 1.0f);
                keyValueObject[AirLeakageRateKey] = Value.Float(leakageRate);
            }
            else // Otherwise, retrieve the stored leakage rate
            {
                leakageRate = storedLeakageRate.FloatValue;
            }
        }

        private IEnumerator ApplyAirLeakage()
        {
            while (true)
            {
                if (mainReservoir != null && mainReservoir.Pressure > 0)
                {
                    // The rate is divided by 60 but applied every 0.15 s, so a rate of 0.6 removes
                    // 0.01 per tick, about 0.067 per second.
                    float leakPerTick = leakageRate / 60f;
                    // Clamped so pressure never drops below zero.
                    mainReservoir.Pressure = Mathf.Max(0, mainReservoir.Pressure - leakPerTick);
                }

                yield return new WaitForSeconds(0.15f); // small delay so we're not calling it too often.
            }
        }
    }
}
