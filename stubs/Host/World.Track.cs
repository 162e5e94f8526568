// Reads the world file's track: segments, loads (id and description) and loaders beside the track, where cars stand (a
// consist behind its first car) and what their load slots hold; adds the autopilot and its waypoint picker.
using System.Linq;
using Model;
using Model.AI;
using Model.Ops.Definition;
using Newtonsoft.Json.Linq;
using RollingStock;
using Track;
using UI;
using UnityEngine;

namespace Host
{
    public static partial class World
    {
        private static Vector3 Point(JToken json) => new((float)json[0]!, (float)json[1]!, (float)json[2]!);

        private static void LoadTrack(JObject world, GameObject game)
        {
            Graph.Shared = new Graph();
            foreach (var json in world["tracks"] ?? new JArray())
            {
                Graph.Shared.AddSegment(new TrackSegment((string)json["id"]!, Point(json["from"]!), Point(json["to"]!)));
            }

            CarPrototypeLibrary.instance = new CarPrototypeLibrary
            {
                opsLoads = ((JObject?)world["loads"] ?? new JObject()).Properties().Select(load => new Load { name = load.Name, description = (string)load.Value! }).ToArray()
            };
            foreach (var json in world["loaders"] ?? new JArray())
            {
                var loaderObject = new GameObject((string)json["id"]!);
                loaderObject.transform.position = Point(json["position"]!);
                var loader = loaderObject.AddComponent<CarLoadTargetLoader>();
                loader.load = CarPrototypeLibrary.instance.LoadForId((string)json["load"]!)!;
                loader.rate = (float)json["rate"]!;
            }

            foreach (var json in world["cars"]!)
            {
                var car = TrainController.Shared.CarForId((string)json["id"]!)!;
                foreach (var target in car.Definition.LoadTargets ?? new())
                {
                    var targetObject = new GameObject($"{car.id} load target {target.Slot}");
                    targetObject.transform.SetParent(car.transform);
                    targetObject.transform.localPosition = new Vector3(0, 0, target.Z);
                    targetObject.AddComponent<CarLoadTarget>().slotIndex = target.Slot;
                }
                int slot = 0;
                foreach (var quantity in json["loads"] ?? new JArray())
                {
                    var loadId = car.Definition.LoadSlots[slot].RequiredLoadIdentifier;
                    car.SetLoadInfo(slot++, new CarLoadInfo(loadId, (float)quantity!));
                }
                if (json["location"] is { } location)
                {
                    Place(car, Graph.Shared.ResolveLocationString((string)location!));
                }
            }
            game.AddComponent<AutoEngineer>();
            game.AddComponent<AutoEngineerDestinationPicker>();
        }

        /// <summary>Puts the car's A end at the location (facing the way it points) and each car coupled behind it after it.</summary>
        private static void Place(Car first, Location location)
        {
            foreach (var car in first.EnumerateCoupled())
            {
                car.LocationA = location;
                car.LocationB = location = Graph.Shared.LocationByMoving(location, -car.Definition.Length, false, true);
            }
        }
    }
}
