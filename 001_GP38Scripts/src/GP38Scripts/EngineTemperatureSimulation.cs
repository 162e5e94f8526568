using System.Collections.Generic;
using Model.Physics;
using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// The engine's coolant temperature in °F on a locomotive (attached by its prefab), with the
    /// cooling fans that register to cool it; Overheat is set while it is past its limit, and limits the
    /// prime mover to notch 4.
    /// </summary>
    public class EngineTemperatureSimulation : MonoBehaviour
    {
        public float engineTemperature = 70f;
        public bool Overheat;

        [Header("Heating (°F per second)")]
        public float ambientTemperature = 70f;
        public float runningHeatRate = 0.2f;
        /// <summary>Added at full load (1500 A), in proportion to the amps.</summary>
        public float loadHeatRate = 0.6f;
        /// <summary>Loss to the air, per °F above ambient.</summary>
        public float ambientCoolingRate = 0.001f;
        public float overheatTemperature = 250f;

        private readonly List<CoolingFanController> coolingFans = new List<CoolingFanController>();
        private PrimeMover primeMover;

        public void RegisterCoolingFan(CoolingFanController fan)
        {
            if (!coolingFans.Contains(fan))
            {
                coolingFans.Add(fan);
            }
        }

        public void UnregisterCoolingFan(CoolingFanController fan)
        {
            coolingFans.Remove(fan);
        }

        private void Start()
        {
            primeMover = GetComponentInParent<PrimeMover>() ?? GetComponentInChildren<PrimeMover>();
        }

        private void Update()
        {
            float rate = -(engineTemperature - ambientTemperature) * ambientCoolingRate;
            if (primeMover != null && primeMover.running && primeMover.HasFuel)
            {
                rate += runningHeatRate + loadHeatRate * Mathf.Clamp01(primeMover.amps / 1500f);
            }
            // Each fan takes its coolingContribution per second for every 10 rpm it turns.
            foreach (var fan in coolingFans)
            {
                rate -= fan.coolingContribution * fan.CurrentRPM / 10f;
            }
            engineTemperature = Mathf.Max(ambientTemperature, engineTemperature + rate * Time.deltaTime);
            bool wasOverheated = Overheat;
            Overheat = engineTemperature > overheatTemperature;
            // Overheated, the throttle is limited to notch 4 (as the F11 stats say); cooled, the prime mover takes the
            // lever's notch again.
            if (Overheat && primeMover != null && primeMover.notch > 4)
            {
                primeMover.notch = 4;
            }
            else if (wasOverheated && !Overheat && primeMover != null && GetComponentInParent<Model.Car>() is { } car)
            {
                primeMover.notch = Mathf.RoundToInt(Mathf.Clamp01(car.KeyValueObject["throttle"].FloatValueOrDefault(0f)) * 8);
            }
        }
    }
}
