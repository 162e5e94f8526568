// Stand-in for the autopilot's waypoint picker: the player clicks a point of the world; what is under it
// (a car, else the track within 3 m) becomes the locomotive's waypoint, coupling to the car if one was hit.
using System.Linq;
using Helpers;
using Model;
using Model.AI;
using Track;
using UI.EngineControls;
using UnityEngine;

namespace UI
{
    public class AutoEngineerDestinationPicker : MonoBehaviour
    {
        public class Hit
        {
            public Location Location;
            public (Car car, Car.End end)? CarInfo;

            public Hit(Location location, (Car car, Car.End end)? carInfo)
            {
                Location = location;
                CarInfo = carInfo;
            }
        }

        /// <summary>The game point under the player's pointer.</summary>
        private Vector3 _pointer;

        /// <summary>The player's click on a world point while picking the locomotive's waypoint; false when nothing is under it.</summary>
        public bool Click(Car locomotive, Vector3 worldPoint)
        {
            _pointer = WorldTransformer.WorldToGame(worldPoint);
            var hit = HitLocation();
            if (hit == null)
            {
                return false;
            }
            new AutoEngineerOrdersHelper(locomotive, new AutoEngineerPersistence(locomotive.KeyValueObject))
                .SetWaypoint(hit.Location, hit.CarInfo?.car.id);
            return true;
        }

        /// <summary>A car under the pointer (its nearer end), else the track under it, else null.</summary>
        private Hit? HitLocation()
        {
            foreach (var car in TrainController.Shared.Cars.Where(car => car.LocationA.IsValid))
            {
                float toA = Vector3.Distance(_pointer, car.LocationA.GetPosition());
                float toB = Vector3.Distance(_pointer, car.LocationB.GetPosition());
                if (toA + toB <= car.Definition.Length + 0.5f)
                {
                    return toA <= toB ? new Hit(car.LocationA, (car, Car.End.A)) : new Hit(car.LocationB, (car, Car.End.B));
                }
            }
            return Graph.Shared.TryGetLocationFromGamePoint(_pointer, 3, out var location) ? new Hit(location, null) : null;
        }
    }
}
