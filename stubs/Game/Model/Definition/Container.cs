// Stand-in for the game's definition container: items (identifier, metadata, definition) read from
// JSON by ContainerSerialization, definitions and their components chosen by "kind" (JsonSubTypes).
using System;
using System.Collections.Generic;
using JsonSubTypes;
using Model.Definition.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace Model.Definition
{
    [JsonConverter(typeof(JsonSubtypes), "kind")]
    [JsonSubtypes.KnownSubType(typeof(CarDefinition), "Car")]
    [JsonSubtypes.KnownSubType(typeof(SteamLocomotiveDefinition), "SteamLocomotive")]
    [JsonSubtypes.KnownSubType(typeof(DieselLocomotiveDefinition), "DieselLocomotive")]
    public abstract class ObjectDefinition
    {
        public abstract string Kind { get; }

        public List<Component> Components { get; set; } = new();
    }

    public class Metadata
    {
        public string Name { get; set; } = "";

        public string Description { get; set; } = "";
    }

    public class ContainerItem
    {
        public string Identifier { get; set; } = "";

        public Metadata Metadata { get; set; } = new();

        public ObjectDefinition Definition { get; set; } = null!;
    }

    public class Container
    {
        public List<ContainerItem> Objects { get; set; } = new();
    }

    public static class ContainerSerialization
    {
        public static Container Deserialize(string json)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = new List<JsonConverter> { new Vec3Conv(), new QuaternionConv() }
            };
            return JsonConvert.DeserializeObject<Container>(json, settings) ?? throw new InvalidOperationException("Empty definition container");
        }
    }

    /// <summary>A Vector3 as {"x","y","z"}.</summary>
    public class Vec3Conv : JsonConverter<Vector3>
    {
        public override void WriteJson(JsonWriter writer, Vector3 value, JsonSerializer serializer) =>
            serializer.Serialize(writer, new { value.x, value.y, value.z });

        public override Vector3 ReadJson(JsonReader reader, Type objectType, Vector3 existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var xyz = serializer.Deserialize<Dictionary<string, float>>(reader)!;
            return new Vector3(xyz.GetValueOrDefault("x"), xyz.GetValueOrDefault("y"), xyz.GetValueOrDefault("z"));
        }
    }

    /// <summary>A Quaternion as {"x","y","z","w"}.</summary>
    public class QuaternionConv : JsonConverter<Quaternion>
    {
        public override void WriteJson(JsonWriter writer, Quaternion value, JsonSerializer serializer) =>
            serializer.Serialize(writer, new { value.x, value.y, value.z, value.w });

        public override Quaternion ReadJson(JsonReader reader, Type objectType, Quaternion existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var xyzw = serializer.Deserialize<Dictionary<string, float>>(reader)!;
            return new Quaternion(xyzw.GetValueOrDefault("x"), xyzw.GetValueOrDefault("y"), xyzw.GetValueOrDefault("z"), xyzw.GetValueOrDefault("w", 1f));
        }
    }
}
