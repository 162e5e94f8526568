// Stand-in for the engine controls' orders helper: reads and changes a locomotive's autopilot orders.
using Model;
using Model.AI;
using Track;

namespace UI.EngineControls
{
    public class AutoEngineerOrdersHelper
    {
        private readonly AutoEngineerPersistence _persistence;

        public AutoEngineerOrdersHelper(Car locomotive, AutoEngineerPersistence persistence)
        {
            _persistence = persistence;
        }

        public Orders Orders => _persistence.Orders;

        public AutoEngineerMode Mode => Orders.Mode;

        /// <summary>Each value given replaces the order's; null leaves it as it is.</summary>
        public void SetOrdersValue(AutoEngineerMode? mode = null, bool? forward = null, int? maxSpeedMph = null, float? distance = null,
            (Location, string?)? maybeWaypoint = null)
        {
            Orders orders = Orders;
            OrderWaypoint? waypoint = maybeWaypoint is var (location, carId) ? new OrderWaypoint(location.ToString(), carId) : orders.Waypoint;
            _persistence.Orders = new Orders(mode ?? orders.Mode, forward ?? orders.Forward, maxSpeedMph ?? orders.MaxSpeedMph,
                distance ?? orders.Distance, waypoint);
        }

        public void SetWaypoint(Location location, string? coupleToCarId)
        {
            SetOrdersValue(null, null, null, null, (location, coupleToCarId));
        }

        public void ClearWaypoint()
        {
            Orders orders = Orders;
            _persistence.Orders = new Orders(orders.Mode, orders.Forward, orders.MaxSpeedMph, orders.Distance, null);
        }
    }
}
