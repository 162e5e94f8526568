// Reads the world file's operations: the controller and passenger expiration (woken with the map, after
// its loads), passenger stops with the passengers waiting there, and who rides each passenger car.
using System.Linq;
using Game;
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

        private static void LoadOps(JObject world, GameObject game)
        {
            game.AddComponent<OpsController>();
            game.AddComponent<PassengerExpiration>();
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
