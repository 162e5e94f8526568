// Stand-in for the autopilot driving: each frame a locomotive in Waypoint mode with a waypoint moves its
// train toward it at the ordered top speed (no physics: at that speed at once), the end nearer the waypoint
// leading; on arrival the train stops and the waypoint is cleared. Without that, the train stands.
using System.Linq;
using Track;
using UnityEngine;

namespace Model.AI
{
    public class AutoEngineer : MonoBehaviour
    {
        private void Update()
        {
            foreach (var locomotive in TrainController.Shared.Cars.OfType<BaseLocomotive>().Where(l => l.LocationA.IsValid).ToList())
            {
                var persistence = new AutoEngineerPersistence(locomotive.KeyValueObject);
                Orders orders = persistence.Orders;
                var cars = locomotive.EnumerateCoupled().ToList();
                float step = 0;
                if (orders.Mode == AutoEngineerMode.Waypoint && orders.Waypoint is { } waypoint)
                {
                    var target = Graph.Shared.ResolveLocationString(waypoint.LocationString);
                    float? ahead = Graph.Shared.DistanceAhead(cars[0].LocationA, target);
                    float? behind = Graph.Shared.DistanceAhead(cars[^1].LocationB.Flipped(), target);
                    float? remaining = ahead != null && (behind == null || ahead <= behind) ? ahead : behind;
                    if (remaining < 0.01f)
                    {
                        persistence.Orders = new Orders(orders.Mode, orders.Forward, orders.MaxSpeedMph, orders.Distance, null);
                    }
                    else if (remaining != null)
                    {
                        step = System.Math.Min(remaining.Value, orders.MaxSpeedMph * 0.44704f * Time.deltaTime) * (remaining == ahead ? 1 : -1);
                    }
                }
                foreach (var car in cars)
                {
                    car.LocationA = Graph.Shared.LocationByMoving(car.LocationA, step, false, true);
                    car.LocationB = Graph.Shared.LocationByMoving(car.LocationB, step, false, true);
                    car.velocity = (car.FrontIsA ? step : -step) / Time.deltaTime;
                }
            }
        }
    }
}
