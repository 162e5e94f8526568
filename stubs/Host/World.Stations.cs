// Reads the world file's station areas (a station agent for each, holding its industries), formulaic
// components, and the loading components' rates.
using System.Linq;
using Model.Ops;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Host
{
    public static partial class World
    {
        /// <summary>A formulaic component: "inputs" and "outputs" of load: units per day.</summary>
        private static IndustryComponent AddFormulaic(GameObject gameObject, JToken json)
        {
            var component = gameObject.AddComponent<FormulaicIndustryComponent>();
            var loads = Model.CarPrototypeLibrary.instance.opsLoads;
            FormulaicIndustryComponent.Term Term(string load, JToken? units) =>
                new() { load = loads.First(l => l.id == load), unitsPerDay = (float)units! };
            component.inputTerms = ((JObject?)json["inputs"] ?? new JObject()).Properties().Select(p => Term(p.Name, p.Value)).ToList();
            component.outputTerms = ((JObject?)json["outputs"] ?? new JObject()).Properties().Select(p => Term(p.Name, p.Value)).ToList();
            return component;
        }

        /// <summary>Each area (World.Ops made them, holding their industries): a station agent on the map; and each component's rates
        /// (any other of its fields named in the world file).</summary>
        private static void LoadStations(JObject world)
        {
            var industries = OpsController.Shared.AllIndustries.ToDictionary(industry => industry.identifier);
            foreach (var json in world["industries"]!)
            {
                foreach (var componentJson in json["components"]!)
                {
                    var component = industries[(string)json["identifier"]!].Components.First(c => c.subIdentifier == (string)componentJson["subIdentifier"]!);
                    foreach (var property in ((JObject)componentJson).Properties())
                    {
                        if (component.GetType().GetField(property.Name) is { FieldType.Name: "Single" } field)
                        {
                            field.SetValue(component, (float)property.Value);
                        }
                    }
                }
            }
            foreach (var area in UnityEngine.Object.FindObjectsOfType<Area>())
            {
                area.gameObject.AddComponent<StationAgent>().SetArea(area);
            }
        }
    }
}
