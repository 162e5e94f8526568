// Stand-in for the game's cab gauges: each shows a value; a locomotive's cab hookup holds its gauges and controls.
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
    }
}
