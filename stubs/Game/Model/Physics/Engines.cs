// Stand-in for the game's locomotive engines: a diesel's prime mover (each frame its power and rpm follow the notch
// while it runs with fuel, its amps come from CalculateAmps and its effort from the starting effort and the speed) and
// a steam engine (the reverser and regulator the crew sets, its boiler and cylinder figures); both burn fuel, coal and
// water at their rates while the locomotive moves (each frame, PeriodicUpdate).
using Game;
using UnityEngine;

namespace Model.Physics
{
    public class PrimeMover : MonoBehaviour
    {
        private float[] _notchToPowerPercent = { 0f, 0.125f, 0.25f, 0.375f, 0.5f, 0.625f, 0.75f, 0.875f, 1f };
        private int[] _notchToRpm = { 300, 300, 375, 450, 525, 600, 675, 750, 825 };
        private float actualPowerPercent;

        /// <summary>Pounds at a standstill, from the locomotive's definition.</summary>
        public int startingTractiveEffort;

        public int notch;

        /// <summary>-1 reverse, 0 neutral, 1 forward.</summary>
        public int reverser;

        public bool running = true;

        public float rpms;

        public float amps;

        public float tractiveEffort;

        public bool HasFuel => GetComponent<BaseLocomotive>()?.HasFuel ?? true;

        /// <summary>Gallons of fuel per game second while working.</summary>
        public float FuelConsumptionRate => 0.01f;

        /// <summary>Gallons burned so far.</summary>
        public float FuelUsed { get; private set; }

        /// <summary>The game's step: power and rpm at the notch's values (none when stopped or out of fuel), then amps and
        /// effort; then the fuel burned.</summary>
        private void Update()
        {
            float absMph = Mathf.Abs(GetComponent<Car>()?.VelocityMphAbs ?? 0f);
            bool powered = running && HasFuel;
            actualPowerPercent = powered ? _notchToPowerPercent[notch] : 0f;
            rpms = powered ? _notchToRpm[notch] : 0f;
            amps = CalculateAmps(absMph);
            tractiveEffort = TractiveEffortAt(absMph);
            PeriodicUpdate(Time.deltaTime * TimeWeather.TimeMultiplier);
        }

        private void PeriodicUpdate(float dt)
        {
            if (GetComponent<Car>() is { VelocityMphAbs: > 0 })
            {
                FuelUsed += FuelConsumptionRate * dt;
            }
        }

        private float CalculateAmps(float absMph) => actualPowerPercent * 1000f;

        /// <summary>Full starting effort up to 10 mph, then falling as 10/mph (constant power).</summary>
        private static float CalculateTractiveEffort(float mph, float startingTractiveEffort) =>
            startingTractiveEffort * Mathf.Min(1f, 10f / Mathf.Max(mph, 0.001f));

        internal float TractiveEffortAt(float absMph) => actualPowerPercent * CalculateTractiveEffort(absMph, startingTractiveEffort);
    }

    public class SteamEngine : MonoBehaviour
    {
        public float reverser;

        public float regulator;

        /// <summary>Boiler pressure, psi.</summary>
        public float pressure;

        /// <summary>Pounds now, and the most the engine can give.</summary>
        public float tractiveEffort;

        public float MaximumTractiveEffort { get; set; }

        public float NormalizedTractiveEffort => MaximumTractiveEffort > 0 ? tractiveEffort / MaximumTractiveEffort : 0f;

        public float totalHeatingSurface;

        public float weightOnDrivers;

        public float driverDiameterInches;

        public float pistonStrokeInches;

        public float pistonDiameterInches;

        /// <summary>Pounds of coal per game second while working.</summary>
        public float CoalConsumptionRate => 0.5f;

        /// <summary>Pounds of water per game second while working.</summary>
        public float WaterConsumptionRate => 4f;

        public float CoalUsed { get; private set; }

        public float WaterUsed { get; private set; }

        private void Update() => PeriodicUpdate(Time.deltaTime * TimeWeather.TimeMultiplier);

        private void PeriodicUpdate(float dt)
        {
            if (GetComponent<Car>() is { VelocityMphAbs: > 0 })
            {
                CoalUsed += CoalConsumptionRate * dt;
                WaterUsed += WaterConsumptionRate * dt;
            }
        }
    }
}
