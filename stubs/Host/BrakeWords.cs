// Host word for the player's hand on the selected locomotive's brake handles, and what its air gauges show.
using System;
using KeyValue.Runtime;
using Model;
using Model.Physics;

namespace Host
{
    public sealed partial class Session
    {
        /// <summary>The automatic brake handle as psi the equalising reservoir stands below the feed valve (0 release, up
        /// to the feed valve: the pipe vented), and the independent's psi (below 0 bailing off; its cab control writes
        /// it to the key locoBrake), else kept.</summary>
        [HostWord("brake")]
        private string Brake(string value) => WithLocomotive(locomotive =>
        {
            string[] handles = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (handles.Length is < 1 or > 2 || locomotive.air is not LocomotiveAirSystem air)
            {
                throw new FormatException("brake <automatic psi reduction> [independent psi]");
            }
            air.automaticBrakeReduction = Math.Clamp(float.Parse(handles[0], Invariant), 0f, air.brakeFeedValvePressure);
            if (handles.Length == 2)
            {
                air.locomotiveBrakePressure = float.Parse(handles[1], Invariant);
                locomotive.KeyValueObject["locoBrake"] = Value.Float(air.locomotiveBrakePressure);
            }
        });

        /// <summary>The locomotive's air: main reservoir and compressor, equalising, brake pipe and cylinder, the
        /// independent brake, the flow through its anglecocks.</summary>
        private static string AirGauges(BaseLocomotive locomotive) => locomotive.air is LocomotiveAirSystem air
            ? string.Format(Invariant, "  air: main reservoir {0:F1} psi, compressor {1}, equalising {2:F1}, brake pipe {3:F1}, brake cylinder {4:F1}, loco brake {5:F1}, flow A {6:F1} B {7:F1}",
                air.MainReservoir.Pressure, air.compressorRunning ? "on" : "off", air.EqualizingReservoirPressure, air.BrakeLine.Pressure, air.BrakeCylinder.Pressure,
                air.locomotiveBrakePressure, air.anglecockFlowA, air.anglecockFlowB)
            : "  air: none";
    }
}
