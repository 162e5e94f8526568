// Stand-in for a definition's component: a named part of a car, chosen in JSON by its "kind".
using System;
using JsonSubTypes;
using Model.Definition.Components;
using Newtonsoft.Json;

namespace Model.Definition
{
    [JsonConverter(typeof(JsonSubtypes), "kind")]
    [JsonSubtypes.KnownSubType(typeof(DecalComponent), "Decal")]
    public abstract class Component
    {
        public abstract string Kind { get; }

        public string Name { get; set; } = "";
    }

    [Flags]
    public enum ComponentDefinitionMask
    {
        Car = 1,
        Grouping = 2
    }

    public enum ComponentLifetime
    {
        Entity,
        Persistent,
        Static
    }

    /// <summary>Marks a component kind: which definitions may hold it and how long what it builds lives.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute
    {
        public ComponentAttribute(ComponentDefinitionMask mask, ComponentLifetime lifetime)
        {
            Mask = mask;
            Lifetime = lifetime;
        }

        public ComponentDefinitionMask Mask { get; }

        public ComponentLifetime Lifetime { get; }
    }
}

namespace Model.Definition.Components
{
    /// <summary>A decal on the car's body.</summary>
    [Component(ComponentDefinitionMask.Car, ComponentLifetime.Entity)]
    public class DecalComponent : Component
    {
        public override string Kind => "Decal";
    }
}
