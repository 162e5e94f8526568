using System.Collections.Generic;
using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// The engine's coolant temperature in °F on a locomotive (attached by its prefab), with the
    /// cooling fans that register to cool it; Overheat is set while it is past its limit.
    /// </summary>
    public class EngineTemperatureSimulation : MonoBehaviour
    {
        public float engineTemperature = 70f;
        public bool Overheat;

        private readonly List<CoolingFanController> coolingFans = new List<CoolingFanController>();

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
    }
}
