// Stand-in for the autopilot driving: each frame a locomotive's orders move its train (no physics: at the ordered
// top speed at once). In Waypoint mode it runs to the waypoint, the end that can reach it sooner leading, throwing the
// switches on its way (and first backing its whole train past a switch when the waypoint lies on another branch of
// it); on arrival it stops, couples to the waypoint's car and clears the waypoint. In Road and Yard modes it runs the
// way Forward says (toward the locomotive's front). Off, it leaves its train standing, and a train that the player
// gives a speed runs at it. It pushes cars without a locomotive that stand against its leading end, and stops at any
// other car in the way and where the track ends.
using System.Collections.Generic;
using System.Linq;
using Game.Messages;
using Track;
using UnityEngine;

namespace Model.AI
{
    public class AutoEngineer : MonoBehaviour
    {
        /// <summary>Where a train backs to (its leading end: 1 front, -1 back) before it runs to its waypoint, by locomotive.</summary>
        private readonly Dictionary<Car, (string waypoint, int lead, Location point)> _reversals = new();

        /// <summary>The locomotives it drives: turned off, it leaves their trains standing.</summary>
        private readonly HashSet<Car> _driven = new();

        private void Update()
        {
            var driven = new HashSet<Car>();
            // A train with two locomotives is driven by one that has orders.
            foreach (var locomotive in TrainController.Shared.Cars.OfType<BaseLocomotive>().Where(l => l.LocationA.IsValid)
                         .OrderBy(l => new AutoEngineerPersistence(l.KeyValueObject).Orders.Mode == AutoEngineerMode.Off).ToList())
            {
                var cars = locomotive.EnumerateCoupled().ToList();
                if (cars.Any(driven.Contains))
                {
                    continue;
                }
                driven.UnionWith(cars);
                float step = Step(locomotive, cars);
                foreach (var car in cars.ToList())
                {
                    car.LocationA = Graph.Shared.LocationByMoving(car.LocationA, step, false, true);
                    car.LocationB = Graph.Shared.LocationByMoving(car.LocationB, step, false, true);
                    car.velocity = (car.FrontIsA ? step : -step) / Time.deltaTime;
                }
            }
        }

        /// <summary>How far the train moves this frame toward its cars' A ends (negative: toward their B ends).</summary>
        private float Step(BaseLocomotive locomotive, List<Car> cars)
        {
            var persistence = new AutoEngineerPersistence(locomotive.KeyValueObject);
            Orders orders = persistence.Orders;
            if (orders.Mode != AutoEngineerMode.Off)
            {
                _driven.Add(locomotive);
            }
            Location front = cars[0].LocationA, back = cars[^1].LocationB.Flipped();
            float reach = orders.MaxSpeedMph * 0.44704f * Time.deltaTime;
            int lead;
            if (orders.Mode == AutoEngineerMode.Waypoint && orders.Waypoint is { } waypoint)
            {
                if (CoupleTo(cars, waypoint.CoupleToCarId, 0.05f))
                {
                    persistence.Orders = new Orders(orders.Mode, orders.Forward, orders.MaxSpeedMph, orders.Distance, null);
                    return 0;
                }
                var target = Graph.Shared.ResolveLocationString(waypoint.LocationString);
                var ahead = Graph.Shared.RouteAhead(front, target);
                var behind = Graph.Shared.RouteAhead(back, target);
                lead = ahead != null && (behind == null || ahead.Value.distance <= behind.Value.distance) ? 1 : -1;
                var route = lead == 1 ? ahead : behind;
                if (route == null)
                {
                    if (!_reversals.TryGetValue(locomotive, out var reversal) || reversal.waypoint != waypoint.LocationString)
                    {
                        var (way, point) = Reversal(cars, front, 1, target) ?? Reversal(cars, back, -1, target) ?? (0, default);
                        _reversals[locomotive] = reversal = (waypoint.LocationString, way, point);
                    }
                    lead = reversal.lead;
                    route = lead == 0 ? null : Graph.Shared.RouteAhead(lead == 1 ? front : back, reversal.point);
                    if (route is { distance: < 0.01f })
                    {
                        _reversals.Remove(locomotive);
                        return 0;
                    }
                }
                else
                {
                    _reversals.Remove(locomotive);
                    if (route.Value.distance < 0.01f)
                    {
                        CoupleTo(cars, waypoint.CoupleToCarId, 1.5f);
                        persistence.Orders = new Orders(orders.Mode, orders.Forward, orders.MaxSpeedMph, orders.Distance, null);
                        return 0;
                    }
                }
                if (route == null)
                {
                    return 0;
                }
                foreach (var (node, thrown) in route.Value.switches.Where(s => s.node.isThrown != s.thrown))
                {
                    TrainController.Shared.HandleRequestSetSwitch(new RequestSetSwitch(node.id, thrown), default);
                }
                reach = System.Math.Min(reach, route.Value.distance);
            }
            else if (orders.Mode is AutoEngineerMode.Road or AutoEngineerMode.Yard)
            {
                lead = orders.Forward == locomotive.FrontIsA ? 1 : -1;
            }
            else if (orders.Mode == AutoEngineerMode.Off && !_driven.Remove(locomotive) && cars[0].velocity != 0)
            {
                float speed = cars[0].FrontIsA ? cars[0].velocity : -cars[0].velocity;
                lead = speed > 0 ? 1 : -1;
                reach = System.Math.Abs(speed) * Time.deltaTime;
            }
            else
            {
                return 0;
            }
            // Cars without a locomotive standing against the leading end are pushed along.
            Location leading = lead == 1 ? front : back;
            while (Graph.Shared.CarAhead(leading, cars, reach) is { } ahead)
            {
                var pushed = ahead.car.EnumerateCoupled().ToList();
                if (ahead.distance > 0.001f || pushed.Any(car => car.IsLocomotive))
                {
                    return lead * ahead.distance;
                }
                cars.AddRange(pushed);
                leading = lead == 1 ? pushed[0].LocationA : pushed[^1].LocationB.Flipped();
            }
            return lead * Graph.Shared.Clear(leading, reach);
        }

        /// <summary>Where the train's end (1 front, -1 back) backs to so that its whole train clears the first switch it
        /// trails through beyond which the target lies on the other branch; null when there is none.</summary>
        private static (int lead, Location point)? Reversal(List<Car> cars, Location end, int lead, Location target)
        {
            float length = cars.Sum(car => car.Definition.Length), travelled = 0;
            var at = end;
            for (int i = 0; i < Graph.Shared.Segments.Count(); i++)
            {
                var farEnd = at.end == TrackSegment.End.A ? TrackSegment.End.B : TrackSegment.End.A;
                travelled += at.segment.Length - at.distance;
                var node = Graph.Shared.NodeAt(at.segment.PointAt(farEnd));
                var past = Graph.Shared.LocationByMoving(end, travelled + 1, false, true);
                if (past.segment == at.segment)
                {
                    return null;
                }
                if (Graph.Shared.IsSwitch(node) && Graph.Shared.RouteAhead(past.Flipped(), target) != null)
                {
                    return (lead, Graph.Shared.LocationByMoving(end, travelled + length + 1, false, true));
                }
                at = new Location(past.segment, 0, past.segment.A == node.Position ? TrackSegment.End.A : TrackSegment.End.B);
            }
            return null;
        }

        /// <summary>Couples the train's end within that many metres of the car's free end to it (one standing against the
        /// train at once, else on arrival at the waypoint beside it); false when none is.</summary>
        private static bool CoupleTo(List<Car> cars, string? carId, float within)
        {
            if (string.IsNullOrEmpty(carId) || TrainController.Shared.CarForId(carId) is not { } car || cars.Contains(car))
            {
                return false;
            }
            foreach (var (own, ownEnd, at) in new[] { (cars[0], Car.LogicalEnd.A, cars[0].LocationA), (cars[^1], Car.LogicalEnd.B, cars[^1].LocationB) })
            {
                foreach (var (end, place) in new[] { (Car.LogicalEnd.A, car.LocationA), (Car.LogicalEnd.B, car.LocationB) })
                {
                    if (own.CoupledTo(ownEnd) == null && car.CoupledTo(end) == null && Vector3.Distance(at.GetPosition(), place.GetPosition()) <= within)
                    {
                        own.CoupleTo(ownEnd, car, end);
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
