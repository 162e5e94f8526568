using System;
using System.IO;
using System.Linq;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mods.Tests
{
    /// <summary>Starts the game as the host does, over a copy of Mods/ and of the world that a test may change first.</summary>
    public static class Start
    {
        public static string Root { get; } = Session.RepoRoot();

        public static string CopyMods()
        {
            // Named Mods, as the game's folder is: parts find "Mods/..." from the folder holding it.
            string target = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"), "Mods");
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "Mods"), "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(Path.Combine(Root, "Mods"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            return target;
        }

        public static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        /// <summary>The world with prefab parts (type names, or objects with fields) on a car.</summary>
        public static Action<JObject> WithParts(string carId, params object[] parts) => world =>
            world["cars"]!.First(car => (string)car["id"]! == carId)["parts"] = JArray.FromObject(parts);

        /// <summary>What the game prints while the actions run.</summary>
        public static string Printed(params Action[] actions)
        {
            var console = Console.Out;
            var seen = new StringWriter();
            Console.SetOut(seen);
            try
            {
                Array.ForEach(actions, action => action());
            }
            finally
            {
                Console.SetOut(console);
            }
            return seen.ToString();
        }

        public static Session Game(string? mods = null, Action<JObject>? changeWorld = null, Action<Host.ModLoadContext>? beforeMap = null)
        {
            string world = Path.Combine(Root, "stubs", "Host", "world.json");
            if (changeWorld != null)
            {
                var json = JObject.Parse(File.ReadAllText(world));
                changeWorld(json);
                world = Path.Combine(Path.GetTempPath(), "world-" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(world, json.ToString());
            }
            return new Session(world, mods ?? CopyMods(), beforeMap);
        }
    }
}
