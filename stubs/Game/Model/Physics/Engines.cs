// Stand-in for the game's locomotive engines: a diesel's prime mover and a steam engine burn fuel,
// coal and water at their rates while the locomotive moves (each frame, PeriodicUpdate).
using Game;
using UnityEngine;

namespace Model.Physics
{
    public class PrimeMover : MonoBehaviour
    {
        /// <summary>Gallons of fuel per game second while working.</summary>
        public float FuelConsumptionRate => 0.01f;

        /// <summary>Gallons burned so far.</summary>
        public float FuelUsed { get; private set; }

        private void Update() => PeriodicUpdate(Time.deltaTime * TimeWeather.TimeMultiplier);

        private void PeriodicUpdate(float dt)
        {
            if (GetComponent<Car>() is { VelocityMph: > 0 })
            {
                FuelUsed += FuelConsumptionRate * dt;
            }
        }
    }

    public class SteamEngine : MonoBehaviour
    {
        /// <summary>Pounds of coal per game second while working.</summary>
        public float CoalConsumptionRate => 0.5f;

        /// <summary>Pounds of water per game second while working.</summary>
        public float WaterConsumptionRate => 4f;

        public float CoalUsed { get; private set; }

        public float WaterUsed { get; private set; }

        private void Update() => PeriodicUpdate(Time.deltaTime * TimeWeather.TimeMultiplier);

        private void PeriodicUpdate(float dt)
        {
            if (GetComponent<Car>() is { VelocityMph: > 0 })
            {
                CoalUsed += CoalConsumptionRate * dt;
                WaterUsed += WaterConsumptionRate * dt;
            }
        }
    }
}
