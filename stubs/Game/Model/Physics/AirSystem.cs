// Stand-in for the game's air brakes: each car's brake line and cylinder, a locomotive's main reservoir, brake valves
// and compressor, kept as the game and the crew set them.
using UnityEngine;

namespace Model.Physics
{
    /// <summary>A volume of air at a pressure (psi).</summary>
    public class Reservoir
    {
        public float Pressure { get; set; }
    }

    public class CarAirSystem : MonoBehaviour
    {
        public Reservoir BrakeLine { get; } = new();

        public Reservoir BrakeCylinder { get; } = new();

        public float anglecockFlowA;

        public float anglecockFlowB;

        /// <summary>How far the car's brakes are applied, 0 to 1.</summary>
        public float brakePercent => Mathf.Clamp01(BrakeCylinder.Pressure / 50f);
    }

    public class LocomotiveAirSystem : CarAirSystem
    {
        public Reservoir MainReservoir { get; } = new();

        public float brakeFeedValvePressure = 90f;

        public float trainBrakePressure;

        public float locomotiveBrakePressure;

        public float compressorRate = 1f;

        public float compressorLimitLower = 130f;

        public float compressorLimitUpper = 140f;

        public bool compressorRunning;

        /// <summary>Set while the multiple-unit valve is in: the unit follows the lead.</summary>
        public bool IsMuEnabled { get; set; }

        public bool IsCutOut { get; set; }
    }
}
