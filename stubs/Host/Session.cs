// One start of the game: the world loaded, every part in Mods/ loaded through its loader, and the
// player's lines (console commands and host words) carried out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Game;
using Game.State;
using HarmonyLib;
using Model;
using Railloader;
using Serilog;
using UI.Builder;
using UI.Console;
using UnityEngine;
using UnityModManagerNet;

namespace Host
{
    /// <summary>Marks a method of Session as a host word: it takes the rest of the line and returns what is printed.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HostWordAttribute : Attribute
    {
        public HostWordAttribute(string word)
        {
            Word = word;
        }

        public string Word { get; }
    }

    public sealed partial class Session : IDisposable
    {
        private static readonly Dictionary<string, MethodInfo> Words = typeof(Session)
            .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.GetCustomAttribute<HostWordAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<HostWordAttribute>()!.Word);

        private UnityModManager.ModEntry? _openSettings;
        private IModTabHandler? _openTab;
        private UIPanel? _openTabPanel;
        private readonly string _workingDirectory = Directory.GetCurrentDirectory();

        /// <param name="beforeMap">Runs once the parts have loaded, before the map loads (as a part's own code would).</param>
        public Session(string worldPath, string modsDirectory, Action<ModLoadContext>? beforeMap = null)
        {
            // The game runs in the folder that holds its Mods folder: a part's path "Mods/..." is this session's.
            worldPath = Path.GetFullPath(worldPath);
            modsDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(modsDirectory));
            Directory.SetCurrentDirectory(Path.GetDirectoryName(modsDirectory)!);
            Log.Logger = new LoggerConfiguration().WriteTo.Console(outputTemplate: "[{Level:u3}] {Message:lj}{NewLine}{Exception}").CreateLogger();
            Engine.Reset();
            ConsoleCommands.Clear();
            NewProcess.Reset();
            WallClock.Follow();
            // The player's files (the game's persistent data) go to a folder of this start's, removed at its end.
            Application.persistentDataPath = Directory.CreateTempSubdirectory("host-data-").FullName;
            // As in the game: the game starts (clock, controllers), the mods load, then the map and save (the world).
            World.Load(worldPath);
            Engine.FrameUpdate += () =>
            {
                UnityModManager.Update(Time.deltaTime);
                PluginLoader.Update();
            };
            Engine.GuiPass += () => _openSettings?.OnGUI?.Invoke(_openSettings);
            var context = new ModLoadContext(modsDirectory);
            UnityModManager.LoadMods(modsDirectory, context.LoadMod);
            PluginLoader.LoadAll(modsDirectory, context.LoadMod);
            beforeMap?.Invoke(context);
            World.LoadMap(name => context.Assemblies.Append(typeof(Car).Assembly).Append(typeof(GameObject).Assembly).Select(a => a.GetType(name)).FirstOrDefault(t => t != null));
        }

        /// <summary>The repo's Mods/ and stubs/Host/world.json, found from the current or the program's folder.</summary>
        public static string RepoRoot()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "Mods.sln")))
                    {
                        return dir.FullName;
                    }
                }
            }
            throw new DirectoryNotFoundException("Mods.sln not found above the current folder");
        }

        /// <summary>Carries out one line of the player's and returns what the game shows in answer.</summary>
        public string Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                return "";
            }
            if (line.StartsWith('/'))
            {
                return Logged(() => ConsoleCommands.Execute(line));
            }
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            if (!Words.TryGetValue(words[0], out var method))
            {
                return $"Unknown word: {words[0]}";
            }
            return Logged(() => (string)method.Invoke(method.IsStatic ? null : this, new object[] { argument })!);
        }

        /// <summary>What the player's action answers. As in the engine, an exception out of the code it reaches (an
        /// observer, a button, a rebuild) is logged, and play goes on.</summary>
        private static string Logged(Func<string> action)
        {
            try
            {
                return action();
            }
            catch (Exception e)
            {
                Debug.LogError(e is TargetInvocationException { InnerException: { } inner } ? inner : e);
                return "";
            }
        }

        [HostWord("select")]
        private static string Select(string name)
        {
            var car = TrainController.Shared.Cars.FirstOrDefault(c => c.id == name || c.DisplayName == name);
            if (car == null)
            {
                return $"No car {name}.";
            }
            TrainController.Shared.SelectedCar = car;
            return $"Selected {car.DisplayName}.";
        }

        [HostWord("cars")]
        private static string ListCars(string _) => string.Join("\n", TrainController.Shared.Cars.Select(car =>
            $"{car.id}: {car.DisplayName} ({car.DefinitionInfo.Identifier}), consist {string.Join(" ", car.EnumerateCoupled().Select(c => c.id))}"));

        [HostWord("frames")]
        private string Frames(string count) => RunFrames(int.Parse(count, CultureInfo.InvariantCulture));

        public string RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.RunFrame();
            }
            return $"Time: {TimeWeather.Now}";
        }

        [HostWord("wait")]
        private string Wait(string minutes) => Wait(double.Parse(minutes, CultureInfo.InvariantCulture));

        /// <summary>Runs frames until the given game minutes have passed.</summary>
        public string Wait(double minutes)
        {
            double until = TimeWeather.Now.TotalSeconds + minutes * 60;
            while (TimeWeather.Now.TotalSeconds < until)
            {
                Engine.RunFrame();
            }
            return $"Time: {TimeWeather.Now}";
        }

        [HostWord("settings")]
        private string OpenSettings(string id)
        {
            Close("");
            var entry = UnityModManager.FindMod(id);
            if (entry?.OnGUI == null || !entry.Active)
            {
                return $"{id} has no settings open to the player.";
            }
            _openSettings = entry;
            Engine.RunFrame();
            return Screen("");
        }

        [HostWord("tab")]
        private string OpenTab(string id)
        {
            Close("");
            if (PluginLoader.FindPlugin(id) is not IModTabHandler handler)
            {
                return $"{id} has no mod tab.";
            }
            _openTab = handler;
            _openTabPanel = new UIPanel(handler.ModTabDidOpen);
            Engine.RunFrame();
            return Screen("");
        }

        [HostWord("close")]
        private string Close(string _)
        {
            if (_openSettings != null)
            {
                _openSettings.OnSaveGUI?.Invoke(_openSettings);
                _openSettings = null;
                Engine.DrawGui();
                return "Closed.";
            }
            if (_openTab != null)
            {
                _openTabPanel?.Dispose();
                _openTab.ModTabDidClose();
                _openTab = null;
                return "Closed.";
            }
            if (_openWindow != null)
            {
                _openWindow.Dispose();
                _openWindow = null;
                return "Closed.";
            }
            var shown = UnityEngine.Object.FindObjectsOfType<UI.Common.Window>().Where(window => window.IsShown).ToList();
            shown.ForEach(window => window.CloseWindow());
            return shown.Count > 0 ? "Closed." : "";
        }

        [HostWord("screen")]
        private static string Screen(string _) => string.Join("\n", DrawnControls.Screen);

        /// <summary>The player clicks the control with this text; the next frames show what follows.</summary>
        [HostWord("click")]
        private static string Click(string text) => Input(text, null);

        /// <summary>The player sets the control with this text (up to " = ") to a value.</summary>
        [HostWord("set")]
        private static string Set(string argument)
        {
            // "set = value" ("set #2 = value"): the first (second) control that takes a value but has no label.
            var blank = System.Text.RegularExpressions.Regex.Match(argument, @"^(?:#(\d+) )?= (.*)$");
            if (blank.Success && DrawnControls.Screen.Where(c => c.Text.Length == 0 && c.Value != null && c.Input != null)
                    .ElementAtOrDefault(blank.Groups[1].Success ? int.Parse(blank.Groups[1].Value) - 1 : 0) is { Input: { } field })
            {
                field(blank.Groups[2].Value);
                Engine.RunFrame();
                Engine.RunFrame();
                return Screen("");
            }
            int split = argument.LastIndexOf(" = ", StringComparison.Ordinal);
            return split < 0 ? "Usage: set <control text> = <value>" : Input(argument[..split], argument[(split + 3)..]);
        }

        private static string Input(string text, string? value)
        {
            if (!DrawnControls.Input(text, value))
            {
                return $"Nothing on screen reads {text}.";
            }
            Engine.RunFrame();
            Engine.RunFrame();
            return Screen("");
        }

        public void Dispose()
        {
            Close("");
            StateManager.Shared.UnloadMap();
            Directory.SetCurrentDirectory(_workingDirectory);
            // Every patch goes, whatever its owner, so that the next start in this process begins unpatched.
            var harmony = new Harmony("host");
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                harmony.Unpatch(method, HarmonyPatchType.All, "*");
            }
            Directory.Delete(Application.persistentDataPath, true);
        }
    }
}
