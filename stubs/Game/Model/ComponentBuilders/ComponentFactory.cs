// Stand-in for the game's component builders: the factory builds each component of a car's definition
// as a child object named after it, through the builder registered for the component's type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Effects.Decals;
using Model.Definition;
using Model.Definition.Components;
using Serilog;
using UnityEngine;
using Component = Model.Definition.Component;

namespace Model.ComponentBuilders
{
    public interface IComponentBuilder
    {
        Type ComponentType { get; }

        void Build(ComponentBuilderContext ctx, Component component);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentBuilderAttribute : Attribute
    {
    }

    public class ComponentBuilderContext
    {
        public ComponentBuilderContext(GameObject gameObject)
        {
            GameObject = gameObject;
        }

        /// <summary>The object built for the component, a child of the car.</summary>
        public GameObject GameObject { get; }
    }

    public static class ComponentFactory
    {
        private static Dictionary<Type, IComponentBuilder>? _builders;

        /// <summary>The game's builders: one of each [ComponentBuilder] class of the game.</summary>
        private static void PrepareBuildersIfNeeded()
        {
            _builders ??= typeof(ComponentFactory).Assembly.GetTypes()
                .Where(type => type.GetCustomAttribute<ComponentBuilderAttribute>() != null)
                .Select(type => (IComponentBuilder)Activator.CreateInstance(type)!)
                .ToDictionary(builder => builder.ComponentType);
        }

        public static void Build(GameObject parent, IEnumerable<Component> components)
        {
            PrepareBuildersIfNeeded();
            foreach (var component in components)
            {
                var child = new GameObject(component.Name);
                child.transform.SetParent(parent.transform);
                if (_builders!.TryGetValue(component.GetType(), out var builder))
                {
                    builder.Build(new ComponentBuilderContext(child), component);
                }
                else
                {
                    Log.Warning("No builder for component {Kind} {Name}", component.Kind, component.Name);
                }
            }
        }
    }

    [ComponentBuilder]
    public class DecalComponentBuilder : IComponentBuilder
    {
        public Type ComponentType => typeof(DecalComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            ctx.GameObject.AddComponent<DecalProjectorHelper>().SetDecalRegistered(true);
        }
    }
}
