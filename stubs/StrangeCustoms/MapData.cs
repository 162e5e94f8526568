// Stand-in for the map-data mod's loading of a map file: tracks, and areas with industries whose components it creates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Model.Ops;
using Newtonsoft.Json.Linq;
using StrangeCustoms.Tracks;
using StrangeCustoms.Tracks.Industries;
using Track;
using UnityEngine;

namespace StrangeCustoms
{
    public static class MapData
    {
        /// <summary>Reads the map file: {"tracks": [{id, from, to}], "areas": [{identifier, name, industries: [{identifier,
        /// name, components: [{type, subIdentifier, name, trackSpans: [[segment, lower, upper] or [segment, lower, segment, upper]],
        /// extra fields}]}]}]}.
        /// findType finds a component's type by its full name.</summary>
        public static void Load(string path, Func<string, Type?> findType)
        {
            var map = JObject.Parse(File.ReadAllText(path));
            foreach (var track in map["tracks"] ?? new JArray())
            {
                Graph.Shared.AddSegment(new TrackSegment((string)track["id"]!, Point(track["from"]!), Point(track["to"]!)));
            }
            foreach (var areaJson in map["areas"] ?? new JArray())
            {
                var area = new GameObject((string)areaJson["name"]!).AddComponent<Area>();
                area.identifier = (string)areaJson["identifier"]!;
                foreach (var industryJson in areaJson["industries"] ?? new JArray())
                {
                    var industryObject = new GameObject((string)industryJson["name"]!);
                    industryObject.transform.SetParent(area.transform);
                    var industry = industryObject.AddComponent<Industry>();
                    industry.identifier = (string)industryJson["identifier"]!;
                    foreach (var json in industryJson["components"] ?? new JArray())
                    {
                        AddComponent(industry, (JObject)json, findType);
                    }
                }
            }
        }

        /// <summary>The component wakes only once its industry, spans and sub-identifier are set; then it reads its extra fields.</summary>
        private static void AddComponent(Industry industry, JObject json, Func<string, Type?> findType)
        {
            string typeName = (string)json["type"]!;
            var type = findType(typeName) ?? throw new InvalidDataException($"Unknown industry component type {typeName}");
            var child = new GameObject((string)json["subIdentifier"]!);
            child.SetActive(false);
            child.transform.SetParent(industry.transform);
            var component = (IndustryComponent)child.AddComponent(type);
            var spans = (json["trackSpans"] ?? new JArray()).Select(Span).ToArray();
            component.Industry = industry;
            component.subIdentifier = (string)json["subIdentifier"]!;
            component.DisplayName = (string?)json["name"] ?? component.subIdentifier;
            component.trackSpans = spans;
            industry.Components.Add(component);
            child.SetActive(true);
            if (component is ICustomIndustryComponent custom)
            {
                var known = new[] { "type", "subIdentifier", "name", "trackSpans" };
                custom.DeserializeComponent(new SerializedComponent
                {
                    Type = typeName,
                    TrackSpans = spans.Select(s => s.id).ToArray(),
                    ExtraData = json.Properties().Where(p => !known.Contains(p.Name)).ToDictionary(p => p.Name, p => p.Value)
                }, new PatchingContext());
            }
        }

        /// <summary>[segment, lower, upper] (metres from its A end), or [segment, lower, other segment, upper] across a switch.</summary>
        private static TrackSpan Span(JToken s)
        {
            Location At(JToken segment, JToken metres) => new(Graph.Shared.SegmentForId((string)segment!)!, (float)metres!, TrackSegment.End.A);
            return s.Count() == 4 ? new TrackSpan(At(s[0]!, s[1]!), At(s[2]!, s[3]!)) : new TrackSpan((string)s[0]!, (float)s[1]!, (float)s[2]!);
        }

        private static Vector3 Point(JToken json) => new((float)json[0]!, (float)json[1]!, (float)json[2]!);
    }
}
