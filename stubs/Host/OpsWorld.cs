// Reads the ops half of the world file: tracks, loads, industries' contracts and storage, loading
// components and their track, and where the cars stand with what they hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game;
using Model;
using Model.Ops;
using Model.Ops.Definition;
using Newtonsoft.Json.Linq;
using Track;
using UnityEngine;

namespace Host
{
    public static class OpsWorld
    {
        private static readonly Dictionary<string, Load> Loads = new();
        private static readonly Dictionary<string, IndustryComponent> Components = new();

        /// <summary>The world's loads (World.Track made them), by id.</summary>
        public static void LoadLoads()
        {
            Loads.Clear();
            Components.Clear();
            foreach (var load in CarPrototypeLibrary.instance.opsLoads)
            {
                Loads[load.id] = load;
            }
        }

        public static void SetUp(Industry industry, JToken json)
        {
            industry.ProgressionDisabled = (bool?)json["progressionDisabled"] ?? false;
            if (json["contractDays"] is { } days)
            {
                industry.Contract = new Contract(new GameDateTime((double)days * 86400));
            }
            foreach (var (load, quantity) in (JObject?)json["storage"] ?? new JObject())
            {
                industry.Storage[Loads[load]] = (float)quantity!;
            }
        }

        public static IndustryComponent AddComponent(GameObject gameObject, JToken json, string kind)
        {
            var load = Loads[(string?)json["load"] ?? throw new InvalidDataException($"Unknown industry component kind {kind}")];
            bool orderEmpties = (bool?)json["orderEmpties"] ?? false, orderLoads = (bool?)json["orderLoads"] ?? false;
            float maxStorage = (float)json["maxStorage"]!;
            return kind switch
            {
                "loader" => gameObject.AddComponent<IndustryLoader>().With(c => (c.load, c.orderEmpties, c.maxStorage) = (load, orderEmpties, maxStorage)),
                "teleport" => gameObject.AddComponent<TeleportLoadingIndustry>().With(c => (c.load, c.orderEmpties, c.maxStorage) = (load, orderEmpties, maxStorage)),
                "unloader" => gameObject.AddComponent<IndustryUnloader>().With(c => (c.load, c.orderLoads, c.maxStorage) = (load, orderLoads, maxStorage)),
                _ => throw new InvalidDataException($"Unknown industry component kind {kind}")
            };
        }

        public static void SetUp(IndustryComponent component, JToken json)
        {
            component.carTypeFilter = new CarTypeFilter((string?)json["carTypes"] ?? "");
            component.ProgressionDisabled = (bool?)json["progressionDisabled"] ?? false;
            if (json["track"] is JArray track)
            {
                Location At(JToken distance) => Graph.Shared.ResolveLocationString(FormattableString.Invariant($"{(string)track[0]!}|{(float)distance!}|A"));
                component.trackSpans = new[] { new TrackSpan(At(track[1]), At(track[2])) };
            }
            Components[component.subIdentifier] = component;
        }

        /// <summary>A car may stand at a component ("at"), have come there from another ("from", its waybill's origin) and hold a load.</summary>
        public static void PlaceCars(JObject world)
        {
            foreach (var json in world["cars"]!.Where(json => json["at"] != null))
            {
                var at = Components[(string)json["at"]!];
                var car = OpsController.Shared.OpsCarFor(TrainController.Shared.CarForId((string)json["id"]!)!);
                car.Position = at;
                if (json["from"] is { } from)
                {
                    var origin = Components[(string)from!];
                    car.Waybill = new Waybill(TimeWeather.Now, origin, at, OpsController.Shared.PaymentForMove(origin, at, car.WeightInTons),
                        false, null, OpsController.Shared.CalculateGraceDays(origin, at));
                }
                if (json["load"] is { } load)
                {
                    car.Load = Loads[(string)load!];
                    car.Quantity = (float)json["quantity"]!;
                }
            }
        }

        private static T With<T>(this T component, System.Action<T> set)
        {
            set(component);
            return component;
        }
    }
}
