// Reads the world file's operations: the controller and passenger expiration (woken with the map, after
// its loads), the serve hour, areas, passenger stops with the passengers waiting there, and who rides each passenger car.
using System.Linq;
using Game;
using Game.State;
using Model;
using Model.Ops;
using Newtonsoft.Json.Linq;
using Track;
using UnityEngine;

namespace Host
{
    public static partial class World
    {
        private static GameDateTime HoursAgo(JToken json) => TimeWeather.Now.AddingHours(-(float)(json["hoursAgo"] ?? 0));

        private static TrackSpan Span(JToken json) =>
            new(Graph.Shared.ResolveLocationString((string)json[0]!), Graph.Shared.ResolveLocationString((string)json[1]!));

        /// <summary>An industry stands in its area (the area's child).</summary>
        private static void PlaceIndustry(Industry industry, JToken json)
        {
            var area = UnityEngine.Object.FindObjectsOfType<Area>().FirstOrDefault(a => a.identifier == (string?)json["area"]);
            industry.transform.SetParent(area?.transform);
        }

        private static void LoadOps(JObject world, GameObject game)
        {
            game.AddComponent<OpsController>();
            game.AddComponent<PassengerExpiration>();
            StateManager.Shared.Storage.InterchangeServeHour = (int?)world["time"]!["interchangeServeHour"] ?? 6;
            CarPrototypeLibrary.instance.CarDefinitionInfos = Definitions.Values.ToList();
            foreach (var json in world["areas"] ?? new JArray())
            {
                new GameObject((string)json["name"]!).AddComponent<Area>().identifier = (string)json["identifier"]!;
            }
            foreach (var json in world["passengerStops"] ?? new JArray())
            {
                var stop = new GameObject((string)json["name"]!).AddComponent<PassengerStop>();
                stop.identifier = (string)json["identifier"]!;
                stop.milepost = (float)json["milepost"]!;
                stop.span = Span(json["span"]!);
                foreach (var waiting in json["waiting"] ?? new JArray())
                {
                    stop.AddWaiting((string)waiting["destination"]!, (int)waiting["count"]!, HoursAgo(waiting));
                }
            }
            foreach (var json in world["cars"]!.Where(car => car["passengers"] != null))
            {
                var passengers = json["passengers"]!;
                var marker = new PassengerMarker(passengers["destinations"]!.Select(d => (string)d!));
                foreach (var group in passengers["groups"] ?? new JArray())
                {
                    marker.AddPassengers((string)group["origin"]!, (string)group["destination"]!, (int)group["count"]!, HoursAgo(group));
                }
                TrainController.Shared.CarForId((string)json["id"]!)!.SetPassengerMarker(marker);
            }
        }
    }
}
