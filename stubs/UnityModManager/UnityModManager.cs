// Stand-in for the mod manager: every mod folder's Info.json, the entry method, the toggle and the settings files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace UnityModManagerNet
{
    /// <summary>
    /// Imitates the mod manager for the tests: LoadMods reads each mod folder's Info.json in
    /// ordinal folder order, then loads each mod after the mods it requires through the host's
    /// assembly loader, marking it Loaded and toggling it on when Enabled. Update then runs the
    /// active mods' OnUpdate, and ModSettings reads and writes Settings.xml in the mod folder with
    /// XmlSerializer.
    /// </summary>
    public interface IDrawable
    {
        void OnChange();
    }

    public partial class UnityModManager
    {
        public static List<ModEntry> modEntries = new();

        public class ModInfo
        {
            public string Id = "";
            public string DisplayName = "";
            public string Version = "";
            public string AssemblyName = "";
            public string EntryMethod = "";
            public string[] Requirements = Array.Empty<string>();
        }

        public class ModEntry
        {
            public class ModLogger
            {
                private readonly string _id;

                public ModLogger(string id)
                {
                    _id = id;
                }

                /// <summary>
                /// Writes only to the console, prefixed with the mod's id, unlike the mod manager,
                /// which also keeps these lines in its own log.
                /// </summary>
                public void Log(string str) => Console.WriteLine($"[{_id}] {str}");

                public void Warning(string str) => Log($"[Warning] {str}");

                public void Error(string str) => Log($"[Error] {str}");

                public void LogException(string key, Exception e) => Log($"[Exception] {key}: {e}");

                public void LogException(Exception e) => Log($"[Exception] {e}");
            }

            public ModEntry(ModInfo info, string path)
            {
                Info = info;
                Path = path;
                Logger = new ModLogger(info.Id);
            }

            public ModInfo Info { get; }

            public string Path { get; }

            public ModLogger Logger { get; }

            public bool Enabled { get; set; } = true;

            /// <summary>True once the entry method has run without failing and the mod is toggled on.</summary>
            public bool Active { get; private set; }

            public bool Loaded { get; private set; }

            public Func<ModEntry, bool, bool>? OnToggle;
            public Action<ModEntry>? OnGUI;
            public Action<ModEntry>? OnSaveGUI;
            public Action<ModEntry, float>? OnUpdate;

            /// <summary>Calls the entry method, then OnToggle(true); false when the mod failed to load.</summary>
            internal bool Load(Func<string, Assembly> loadAssembly)
            {
                try
                {
                    var assembly = loadAssembly(System.IO.Path.Combine(Path, Info.AssemblyName));
                    Assembly = assembly;
                    int split = Info.EntryMethod.LastIndexOf('.');
                    var type = assembly.GetType(Info.EntryMethod[..split], true)!;
                    var method = type.GetMethod(Info.EntryMethod[(split + 1)..], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                 ?? throw new MissingMethodException(Info.EntryMethod);
                    object? result = method.Invoke(null, new object[] { this });
                    if (result is false)
                    {
                        Logger.Error("Entry method returned false.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException("Load", e is TargetInvocationException { InnerException: { } inner } ? inner : e);
                    return false;
                }
                Loaded = true;
                if (Enabled)
                {
                    Toggle(true);
                }
                return true;
            }

            public void Toggle(bool value)
            {
                if (OnToggle == null || OnToggle(this, value))
                {
                    Active = value;
                    Enabled = value;
                }
            }

            /// <summary>The mod's assembly, once loaded.</summary>
            public Assembly? Assembly { get; private set; }
        }

        public class ModSettings
        {
            public virtual void Save(ModEntry modEntry)
            {
                Save(this, modEntry);
            }

            public virtual string GetPath(ModEntry modEntry) => System.IO.Path.Combine(modEntry.Path, "Settings.xml");

            public static void Save<T>(T data, ModEntry modEntry) where T : ModSettings, new()
            {
                using var writer = new StreamWriter(data.GetPath(modEntry));
                new XmlSerializer(typeof(T)).Serialize(writer, data);
            }

            public static T Load<T>(ModEntry modEntry) where T : ModSettings, new()
            {
                var path = new T().GetPath(modEntry);
                if (!File.Exists(path))
                {
                    return new T();
                }
                using var reader = new StreamReader(path);
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader)!;
            }
        }

        /// <summary>
        /// Reads every Mods/*/Info.json, then loads each mod after the mods it requires. A mod whose
        /// entry method throws or returns false stays listed, not active; so do the mods requiring it.
        /// </summary>
        public static void LoadMods(string modsDirectory, Func<string, Assembly> loadAssembly)
        {
            modEntries = Directory.GetDirectories(modsDirectory).OrderBy(d => d, StringComparer.Ordinal)
                .Where(dir => File.Exists(System.IO.Path.Combine(dir, "Info.json")))
                .Select(dir => new ModEntry(JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(System.IO.Path.Combine(dir, "Info.json")))!, dir + System.IO.Path.DirectorySeparatorChar))
                .ToList();
            var done = new HashSet<string>();
            foreach (var entry in modEntries)
            {
                LoadWithRequirements(entry, done, loadAssembly);
            }
        }

        private static void LoadWithRequirements(ModEntry entry, HashSet<string> done, Func<string, Assembly> loadAssembly)
        {
            if (!done.Add(entry.Info.Id))
            {
                return;
            }
            foreach (var required in entry.Info.Requirements)
            {
                var requirement = modEntries.FirstOrDefault(e => e.Info.Id == required);
                if (requirement == null)
                {
                    entry.Logger.Error($"Requires {required}, which is not installed.");
                    return;
                }
                LoadWithRequirements(requirement, done, loadAssembly);
                if (!requirement.Active)
                {
                    entry.Logger.Error($"Requires {required}, which failed to load.");
                    return;
                }
            }
            entry.Logger.Log(entry.Load(loadAssembly) ? "Loaded." : "Failed to load.");
        }

        public static ModEntry? FindMod(string id) => modEntries.FirstOrDefault(e => e.Info.Id == id);

        /// <summary>Runs each active mod's OnUpdate; the host calls it once per frame.</summary>
        public static void Update(float deltaTime)
        {
            foreach (var entry in modEntries.Where(e => e.Active))
            {
                entry.OnUpdate?.Invoke(entry, deltaTime);
            }
        }
    }
}
