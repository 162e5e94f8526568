// Host word for the player at the repair track: what the track says of a car before an overhaul.
using System.Globalization;
using Model.Ops;

namespace Host
{
    public sealed partial class Session
    {
        /// <summary>The car's condition, kilometres since its overhaul, how far repairs can restore it, and whether
        /// it needs a minimal repair (to what) before an overhaul.</summary>
        [HostWord("repair")]
        private static string Repair(string name)
        {
            var car = FindCar(name);
            if (car == null)
            {
                return $"No car {name}.";
            }
            bool needs = RepairTrack.NeedsMinimalRepairBeforeOverhaul(car, out float target);
            return string.Create(CultureInfo.InvariantCulture,
                $"{car.id}: condition {car.Condition:P2}, {car.OdometerService:0.#} km since overhaul, repairs restore up to {RepairTrack.RepairCapForKilometersSinceOverhaul(car.OdometerService):P2}; ")
                + (needs ? string.Create(CultureInfo.InvariantCulture, $"needs repair to {target:P0} before an overhaul") : $"no minimal repair needed before an overhaul (target {target:P0})");
        }
    }
}
