// Reads the world file (the map and save) and builds the game's objects from it: the game at start,
// the map once the parts have loaded (industries register with operations as they wake).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game;
using Game.AccessControl;
using Game.State;
using Model;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;
using Newtonsoft.Json.Linq;
using Track;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Host
{
    public static partial class World
    {
        public static Dictionary<string, TypedContainerItem<CarDefinition>> Definitions { get; } = new();

        private static JObject _world = new();

        /// <summary>The game starts: its clock, controllers and UI, before the parts load.</summary>
        public static void Load(string path)
        {
            var world = _world = JObject.Parse(File.ReadAllText(path));
            var game = new GameObject("Game");
            TimeWeather.Now = new GameDateTime((double)world["time"]!["hour"]! * 3600);
            TimeWeather.TimeMultiplier = (float)world["time"]!["multiplier"]!;
            game.AddComponent<TimeWeather>();
            game.AddComponent<TrainController>();
            game.AddComponent<StateManager>().PlayerAccess = Enum.Parse<AuthorizationRequirement>((string?)world["player"]?["access"] ?? "LeadPartner");
            game.AddComponent<EventSystem>();
            game.AddComponent<Audio.AudioController>();
            game.AddComponent<CarShaderHelper>();
            LoadPlayer(world, game);
        }

        /// <summary>The map loads, after the parts: the car definitions (a container, read through
        /// ContainerSerialization), cars (with their prefab parts; partType finds a part's type by its full name),
        /// consists, track and industries; then the map-loaded event.</summary>
        public static void LoadMap(Func<string, Type?> partType)
        {
            var world = _world;
            Definitions.Clear();
            var container = new JObject
            {
                ["objects"] = new JArray(((JObject)world["definitions"]!).Properties()
                    .Select(p => new JObject { ["identifier"] = p.Name, ["metadata"] = p.Value["metadata"], ["definition"] = p.Value }))
            };
            foreach (var item in ContainerSerialization.Deserialize(container.ToString()).Objects)
            {
                if (item.Definition is CarDefinition definition)
                {
                    Definitions[item.Identifier] = new TypedContainerItem<CarDefinition>(item.Identifier, definition, item.Metadata);
                    TrainController.Shared.PrefabStore.Add(Definitions[item.Identifier]);
                }
            }

            foreach (var json in world["cars"]!)
            {
                var ident = new CarIdent((string)json["mark"]!, (string)json["number"]!);
                TrainController.Shared.CreateCar(Definitions[(string)json["definition"]!], ident, (string)json["id"]!,
                    addParts: car => AddParts(car, json["parts"], partType));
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

            LoadTrack(world, TrainController.Shared.gameObject);
            LoadOps(world, TrainController.Shared.gameObject);
            OpsWorld.LoadLoads();

            foreach (var json in world["industries"]!)
            {
                var industryObject = new GameObject((string?)json["name"] ?? (string)json["identifier"]!);
                var industry = industryObject.AddComponent<Industry>();
                industry.identifier = (string)json["identifier"]!;
                PlaceIndustry(industry, json);
                OpsWorld.SetUp(industry, json);
                foreach (var componentJson in json["components"]!)
                {
                    var child = new GameObject((string)componentJson["subIdentifier"]!);
                    child.transform.SetParent(industryObject.transform);
                    IndustryComponent component = (string)componentJson["kind"]! switch
                    {
                        "interchange" => AddInterchange(child, componentJson),
                        "formulaic" => AddFormulaic(child, componentJson),
                        var kind => OpsWorld.AddComponent(child, componentJson, kind)
                    };
                    component.subIdentifier = (string)componentJson["subIdentifier"]!;
                    component.Industry = industry;
                    OpsWorld.SetUp(component, componentJson);
                    industry.Components.Add(component);
                }
            }
            LoadMapData(partType);
            OpsWorld.PlaceCars(world);
            LoadStations(world);
            StateManager.Shared.OnMapDidLoad();
        }

        /// <summary>
        /// The components a car's prefab carries besides the game's own (a part's scripts): each a type name, or an
        /// object {"type", optional "child" (put on a child object of that name), field: value...}. A string given for
        /// an engine object field (a clip, texture, material...) is a blank placeholder of that name; for a component, interface or
        /// GameObject field (a light, a source...), the car's child of that name carrying it.
        /// A child may be a path ("Handbrake/Wheel"); "localPosition": [x, y, z] places it.
        /// </summary>
        private static void AddParts(Car car, JToken? parts, Func<string, Type?> partType)
        {
            foreach (var part in parts ?? new JArray())
            {
                var spec = part as JObject ?? new JObject { ["type"] = part };
                string typeName = (string)spec["type"]!;
                var type = partType(typeName) ?? throw new InvalidDataException($"No type {typeName} for a part of {car.id}");
                var target = car.gameObject;
                if (spec["child"] is { } child)
                {
                    target = Child(car.transform, (string)child!).gameObject;
                }
                if (spec["localPosition"] is JArray at && type.GetField("localPosition") == null)
                {
                    target.transform.localPosition = new Vector3((float)at[0], (float)at[1], (float)at[2]);
                }
                var component = target.AddComponent(type);
                foreach (var (name, value) in spec)
                {
                    if (name is "type" or "child" || name == "localPosition" && value is JArray)
                    {
                        continue;
                    }
                    // A field (serialized private ones too), else a property such as a renderer's sharedMaterial.
                    var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var property = field == null ? type.GetProperty(name) ?? throw new InvalidDataException($"{typeName} has no field {name}") : null;
                    var fieldValue = FieldValue(field?.FieldType ?? property!.PropertyType, value!, car.transform);
                    if (field != null)
                    {
                        field.SetValue(component, fieldValue);
                    }
                    else
                    {
                        property!.SetValue(component, fieldValue);
                    }
                }
            }
        }

        private static object? FieldValue(Type type, JToken value, Transform car)
        {
            if (type.IsArray && value is JArray array)
            {
                var element = type.GetElementType()!;
                var values = Array.CreateInstance(element, array.Count);
                for (int i = 0; i < array.Count; i++)
                {
                    values.SetValue(FieldValue(element, array[i], car), i);
                }
                return values;
            }
            if ((typeof(UnityEngine.Component).IsAssignableFrom(type) || type == typeof(GameObject) || type.IsInterface) && value.Type == JTokenType.String)
            {
                // A component, interface or object field names the car's child that carries it.
                var child = Child(car, (string)value!).gameObject;
                return type == typeof(GameObject) ? child
                    : child.GetComponents<UnityEngine.Component>().OrderBy(c => c is Transform).FirstOrDefault(type.IsInstanceOfType) ?? child.AddComponent(type);
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type) && value.Type == JTokenType.String)
            {
                var placeholder = (UnityEngine.Object)Activator.CreateInstance(type, true)!;
                placeholder.name = (string)value!;
                return placeholder;
            }
            return value.ToObject(type);
        }

        /// <summary>The car's child at that path of names split by '/', made where missing.</summary>
        private static Transform Child(Transform car, string path)
        {
            var parent = car;
            foreach (string name in path.Split('/'))
            {
                var next = parent.Find(name);
                if (next == null)
                {
                    next = new GameObject(name).transform;
                    next.SetParent(parent);
                }
                parent = next;
            }
            return parent;
        }

        private static Interchange AddInterchange(GameObject gameObject, JToken json)
        {
            var interchange = gameObject.AddComponent<Interchange>();
            interchange.reportingMark = (string)json["reportingMark"]!;
            interchange.DisplayName = (string?)json["name"] ?? "";
            interchange.Orders.AddRange(json["orders"]!.Select(id => Definitions[(string)id!]));
            return interchange;
        }
    }
}
