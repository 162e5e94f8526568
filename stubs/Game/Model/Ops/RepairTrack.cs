// Stand-in for the game's repair track: how far repairs can restore a car after the distance it has run
// since its last overhaul, and whether it must be repaired some way before an overhaul.
using Game.State;
using UnityEngine;

namespace Model.Ops
{
    public class RepairTrack
    {
        /// <summary>1 up to the overhaul distance, then falling evenly to 0 at five times it.</summary>
        public static float RepairCapForKilometersSinceOverhaul(float kilometers)
        {
            float overhaul = StateManager.Shared.Storage.OverhaulMiles * 1.60934f;
            return Mathf.Clamp01(1f - (kilometers - overhaul) / (4f * overhaul));
        }

        /// <summary>A car in worse condition than half must be repaired to half before an overhaul.</summary>
        public static bool NeedsMinimalRepairBeforeOverhaul(Car car, out float minRepairTarget)
        {
            minRepairTarget = 0.5f;
            return car.Condition < minRepairTarget;
        }
    }
}
