// Stand-in for the game's cab gauges: each shows a value; a locomotive's cab hookup holds its gauges and controls and
// feeds the gauges each frame.
using UnityEngine;

namespace RollingStock
{
    public interface IGauge
    {
        float Value { get; }
    }

    public class LocomotiveCabControlsHookup : MonoBehaviour
    {
        public IGauge? boilerPressure;
        public IGauge? brakeCylinder;
        public IGauge? brakePipe;
        public IGauge? equalizingReservoir;
        public IGauge? mainReservoir;
        public IGauge? speedometer;
        public Component? throttle;

        /// <summary>Each frame the cab's gauges show their locomotive's air pressures and speed.</summary>
        private void Update()
        {
            var car = GetComponentInParent<Model.Car>();
            var air = car?.air;
            Show(brakeCylinder, air?.BrakeCylinder.Pressure);
            Show(brakePipe, air?.BrakeLine.Pressure);
            Show(equalizingReservoir, (air as Model.Physics.LocomotiveAirSystem)?.EqualizingReservoirPressure);
            Show(mainReservoir, (air as Model.Physics.LocomotiveAirSystem)?.MainReservoir.Pressure);
            Show(speedometer, car?.VelocityMphAbs);
        }

        private static void Show(IGauge? gauge, float? value)
        {
            if (gauge is Gauge dial && value is { } reading)
            {
                dial.Value = reading;
            }
        }
    }

    /// <summary>A cab dial: shows what its locomotive's hookup reads for it.</summary>
    public class Gauge : MonoBehaviour, IGauge
    {
        public float Value { get; internal set; }
    }
}
