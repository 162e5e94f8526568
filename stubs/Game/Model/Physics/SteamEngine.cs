// Stand-in for the game's steam engine: the reverser (cut-off, -1..1) and regulator (0..1) the crew sets, its boiler
// pressure, effort, consumption and the cylinder and driver sizes of its definition.
using UnityEngine;

namespace Model.Physics
{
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

        /// <summary>Pounds of coal and gallons of water per second.</summary>
        public float CoalConsumptionRate { get; set; }

        public float WaterConsumptionRate { get; set; }

        public float totalHeatingSurface;

        public float weightOnDrivers;

        public float driverDiameterInches;

        public float pistonStrokeInches;

        public float pistonDiameterInches;
    }
}
