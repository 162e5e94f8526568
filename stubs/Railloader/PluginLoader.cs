// Stand-in for the plugin loader itself: definition.json, the plugin's constructor arguments by type, enable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UI.Console;

namespace Railloader
{
    public class ModDefinition : IModDefinition
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("version")] public string Version { get; set; } = "";
        [JsonProperty("assemblies")] public string[] Assemblies { get; set; } = Array.Empty<string>();

        [JsonIgnore] public string Directory { get; set; } = "";
    }

    public class ModdingContext : IModdingContext
    {
        /// <summary>The loader's settings folder: one JSON file per mod id.</summary>
        public string SettingsDirectory { get; }

        public ModdingContext(string settingsDirectory)
        {
            SettingsDirectory = settingsDirectory;
        }

        public void RegisterConsoleCommand(IConsoleCommand command) => ConsoleCommands.Register(command);

        private string SettingsFile(string id) => Path.Combine(SettingsDirectory, id + ".json");

        public T? LoadSettingsData<T>(string id) where T : class =>
            File.Exists(SettingsFile(id)) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(SettingsFile(id))) : null;

        public void SaveSettingsData<T>(string id, T settings)
        {
            System.IO.Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(SettingsFile(id), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }

    public class UIHelper : IUIHelper
    {
        public UI.Common.Window CreateWindow(int width, int height, UI.Common.Window.Position position = UI.Common.Window.Position.Center) =>
            UI.Common.WindowCreatorHelper.Shared.CreateWindow(width, height, position);

        public UI.Builder.UIPanel PopulateWindow(UI.Common.Window window, System.Action<UI.Builder.UIPanelBuilder> build) =>
            UI.Common.WindowCreatorHelper.Shared.PopulateWindow(window, build);
    }

    public static class PluginLoader
    {
        public static List<(ModDefinition Definition, PluginBase Plugin)> Plugins { get; } = new();

        /// <summary>Builds and enables the plugin of every Mods/*/definition.json; a plugin that throws is reported and skipped.
        /// Settings data is kept beside the mods folder, in a folder named after it with ".Settings" (Mods.Settings).</summary>
        public static void LoadAll(string modsDirectory, Func<string, Assembly> loadAssembly)
        {
            Plugins.Clear();
            string mods = Path.TrimEndingDirectorySeparator(Path.GetFullPath(modsDirectory));
            var context = new ModdingContext(Path.Combine(Path.GetDirectoryName(mods)!, Path.GetFileName(mods) + ".Settings"));
            var uiHelper = new UIHelper();
            foreach (var dir in System.IO.Directory.GetDirectories(modsDirectory).OrderBy(d => d, StringComparer.Ordinal))
            {
                var file = Path.Combine(dir, "definition.json");
                if (!File.Exists(file))
                {
                    continue;
                }
                var definition = JsonConvert.DeserializeObject<ModDefinition>(File.ReadAllText(file))!;
                definition.Directory = dir;
                try
                {
                    var assemblies = definition.Assemblies.Select(name => loadAssembly(Path.Combine(dir, name + ".dll"))).ToList();
                    var type = assemblies.SelectMany(a => a.GetTypes()).Single(t => typeof(PluginBase).IsAssignableFrom(t) && !t.IsAbstract);
                    var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
                    var arguments = constructor.GetParameters().Select(p => p.ParameterType switch
                    {
                        var t when t == typeof(IModdingContext) => (object)context,
                        var t when t == typeof(IModDefinition) => definition,
                        var t when t == typeof(IUIHelper) => uiHelper,
                        var t => throw new ArgumentException($"No {t} to hand a plugin")
                    }).ToArray();
                    var plugin = (PluginBase)constructor.Invoke(arguments);
                    Plugins.Add((definition, plugin));
                    plugin.IsEnabled = true;
                    Console.WriteLine($"[Railloader] {definition.Id} loaded.");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[Railloader] {definition.Id} failed to load: {(e is TargetInvocationException { InnerException: { } inner } ? inner : e)}");
                }
            }
        }

        public static PluginBase? FindPlugin(string id) => Plugins.FirstOrDefault(p => p.Definition.Id == id).Plugin;

        /// <summary>Runs IUpdateHandler.Update of each enabled plugin; the host calls it once per frame.</summary>
        public static void Update()
        {
            foreach (var (_, plugin) in Plugins)
            {
                if (plugin.IsEnabled && plugin is IUpdateHandler handler)
                {
                    handler.Update();
                }
            }
        }
    }
}
