// The map-data mod's part of the map: stubs/Host/map.json, read by its stand-in (StrangeCustoms), which creates
// the areas, industries and custom industry components (part 003's yards) it names; then the save's cars on that map
// (the map file's "cars", each waybilled "to" a component, and "consists" standing behind their first car's location).
using System;
using System.IO;
using System.Linq;
using Game;
using Model;
using Model.Ops;
using Newtonsoft.Json.Linq;
using Track;

namespace Host
{
    public static partial class World
    {
        private static void LoadMapData(Func<string, Type?> partType)
        {
            string path = Path.Combine(Session.RepoRoot(), "stubs", "Host", "map.json");
            if (!File.Exists(path))
            {
                return;
            }
            StrangeCustoms.MapData.Load(path, partType);
            var map = JObject.Parse(File.ReadAllText(path));
            foreach (var json in map["cars"] ?? new JArray())
            {
                var car = TrainController.Shared.CreateCar(Definitions[(string)json["definition"]!], new CarIdent((string)json["mark"]!, (string)json["number"]!), (string)json["id"]!);
                if (json["to"] is { } to)
                {
                    OpsCarPosition destination = OpsController.Shared.AllIndustries.SelectMany(i => i.Components).First(c => c.subIdentifier == (string)to!);
                    car.SetWaybill(new Waybill(TimeWeather.Now, null, destination, 0, false, null, 1));
                }
            }
            foreach (var consist in map["consists"] ?? new JArray())
            {
                var cars = consist["cars"]!.Select(id => TrainController.Shared.CarForId((string)id!)!).ToList();
                for (int i = 0; i + 1 < cars.Count; i++)
                {
                    cars[i].CoupleTo(Car.LogicalEnd.B, cars[i + 1], Car.LogicalEnd.A);
                }
                Place(cars[0], Graph.Shared.ResolveLocationString((string)consist["location"]!));
            }
        }
    }
}
