// Reads the world file (the map and save) and builds the game's objects from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game;
using Game.State;
using Model;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;
using Newtonsoft.Json.Linq;
using Track;
using UnityEngine;

namespace Host
{
    public static class World
    {
        public static Dictionary<string, TypedContainerItem<CarDefinition>> Definitions { get; } = new();

        public static void Load(string path)
        {
            var world = JObject.Parse(File.ReadAllText(path));
            var game = new GameObject("Game");
            TimeWeather.Now = new GameDateTime((double)world["time"]!["hour"]! * 3600);
            TimeWeather.TimeMultiplier = (float)world["time"]!["multiplier"]!;
            game.AddComponent<TimeWeather>();
            game.AddComponent<TrainController>();
            game.AddComponent<OpsController>();
            game.AddComponent<Graph>();
            game.AddComponent<StateManager>();
            OpsWorld.LoadTracks(world);

            Definitions.Clear();
            foreach (var (identifier, json) in (JObject)world["definitions"]!)
            {
                CarDefinition definition = (string)json!["kind"]! switch
                {
                    "steam" => json.ToObject<SteamLocomotiveDefinition>()!,
                    "diesel" => json.ToObject<DieselLocomotiveDefinition>()!,
                    _ => json.ToObject<CarDefinition>()!
                };
                Definitions[identifier] = new TypedContainerItem<CarDefinition>(identifier, definition);
            }

            foreach (var json in world["cars"]!)
            {
                var ident = new CarIdent((string)json["mark"]!, (string)json["number"]!);
                TrainController.Shared.CreateCar(Definitions[(string)json["definition"]!], ident, (string)json["id"]!);
            }

            // Each consist lists its cars in order: one car's B end is coupled to the next car's A end.
            foreach (var consist in world["consists"]!)
            {
                var cars = consist.Select(id => TrainController.Shared.CarForId((string)id!)!).ToList();
                for (int i = 0; i + 1 < cars.Count; i++)
                {
                    cars[i].CoupleTo(Car.LogicalEnd.B, cars[i + 1], Car.LogicalEnd.A);
                }
            }

            foreach (var json in world["industries"]!)
            {
                var industryObject = new GameObject((string)json["identifier"]!);
                var industry = industryObject.AddComponent<Industry>();
                industry.identifier = (string)json["identifier"]!;
                OpsWorld.SetUp(industry, json);
                foreach (var componentJson in json["components"]!)
                {
                    var child = new GameObject((string)componentJson["subIdentifier"]!);
                    child.transform.SetParent(industryObject.transform);
                    IndustryComponent component = (string)componentJson["kind"]! switch
                    {
                        "interchange" => AddInterchange(child, componentJson),
                        var kind => OpsWorld.AddComponent(child, componentJson, kind)
                    };
                    component.subIdentifier = (string)componentJson["subIdentifier"]!;
                    component.Industry = industry;
                    OpsWorld.SetUp(component, componentJson);
                    industry.Components.Add(component);
                }
                OpsController.Shared.AddIndustry(industry);
            }
            OpsWorld.PlaceCars(world);
        }

        private static Interchange AddInterchange(GameObject gameObject, JToken json)
        {
            var interchange = gameObject.AddComponent<Interchange>();
            interchange.reportingMark = (string)json["reportingMark"]!;
            interchange.Orders.AddRange(json["orders"]!.Select(id => Definitions[(string)id!]));
            return interchange;
        }
    }
}
