// Stand-in for the game console: registered commands, found by the name in their attribute.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UI.Console
{
    public interface IConsoleCommand
    {
        string Execute(string[] components);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ConsoleCommandAttribute : Attribute
    {
        public ConsoleCommandAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }

        public string Description { get; }
    }

    public static class ConsoleCommands
    {
        private static readonly Dictionary<string, IConsoleCommand> Registered = new(StringComparer.OrdinalIgnoreCase);

        public static void Register(IConsoleCommand command)
        {
            var attribute = command.GetType().GetCustomAttribute<ConsoleCommandAttribute>()
                            ?? throw new ArgumentException($"{command.GetType()} has no ConsoleCommand attribute");
            Registered[attribute.Name] = command;
        }

        /// <summary>Runs a line as the player typed it; the first word names the command.</summary>
        public static string Execute(string line)
        {
            string[] components = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (components.Length == 0 || !Registered.TryGetValue(components[0], out var command))
            {
                return $"Unknown command: {components.FirstOrDefault()}";
            }
            return command.Execute(components);
        }

        public static void Clear() => Registered.Clear();
    }
}
