// Stand-in for the game's diesel prime mover: each frame its power and rpm follow the notch while it runs with fuel,
// its amps come from CalculateAmps and its effort from the starting effort and the speed.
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

        /// <summary>The game's step: power and rpm at the notch's values (none when stopped or out of fuel), then amps and effort.</summary>
        private void Update()
        {
            float absMph = Mathf.Abs(GetComponent<Car>()?.VelocityMphAbs ?? 0f);
            bool powered = running && HasFuel;
            actualPowerPercent = powered ? _notchToPowerPercent[notch] : 0f;
            rpms = powered ? _notchToRpm[notch] : 0f;
            amps = CalculateAmps(absMph);
            tractiveEffort = TractiveEffortAt(absMph);
        }

        private float CalculateAmps(float absMph) => actualPowerPercent * 1000f;

        /// <summary>Full starting effort up to 10 mph, then falling as 10/mph (constant power).</summary>
        private static float CalculateTractiveEffort(float mph, float startingTractiveEffort) =>
            startingTractiveEffort * Mathf.Min(1f, 10f / Mathf.Max(mph, 0.001f));

        internal float TractiveEffortAt(float absMph) => actualPowerPercent * CalculateTractiveEffort(absMph, startingTractiveEffort);
    }
}
