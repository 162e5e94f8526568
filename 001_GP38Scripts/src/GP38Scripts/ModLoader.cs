/*
 * Connects the mod to Unity Mod Manager. Load reads the saved Settings, hooks the toggle, GUI and
 * update callbacks, and creates a Harmony instance named by the mod id. Enabling applies every
 * Harmony patch in this assembly, creates three persistent UI and debug objects once, and passes
 * the AI headlight modes to AIHeadlightAccessoryController. Disabling removes the patches, but the
 * created objects stay. OnGUI edits the static settings object in place, and those values are
 * written to disk only when Save Settings is pressed. ModLoaderHelper creates its own persistent
 * object on first access.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityModManagerNet;
using HarmonyLib;
using Serilog;
using GP38Scripts.GameUI;
using GP38Scripts.F11GUI;
using GP38Scripts.QOL;

namespace GP38Scripts
{
    public static class ModLoader
    {
        public static Settings settings;
        private static Harmony harmony;
        private static ILogger _logger;

        /// <summary>
        /// This must run before OnToggle, which uses harmony and settings and has no null checks.
        /// </summary>
        public static void Load(UnityModManager.ModEntry modEntry)
        {
            _logger = Log.ForContext(typeof(ModLoader));

            settings = UnityModManager.ModSettings.Load<Settings>(modEntry);

            modEntry.OnToggle = OnToggle;
            modEntry.OnGUI = OnGUI;
            modEntry.OnUpdate = OnUpdate;

            harmony = new Harmony(modEntry.Info.Id);

            _logger.Information($"GP38Scripts ModLoader initialized");
        }

        private static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
        {
            if (value)
            {
                // PatchAll scans this assembly for Harmony patch classes and applies all of them.
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                ApplyPatches();
                ApplyAIHeadlightSettings();
                _logger.Information("GP38 Scripts Mod Enabled");
                Debug.Log("GP38 Sound Mod Enabled");
            }
            else
            {
                // Unpatching by this instance's id removes only patches made under this mod's id.
                harmony.UnpatchAll(harmony.Id);
                _logger.Information("GP38 Scripts Mod Disabled");
                Debug.Log("GP38 Sound Mod Disabled");
            }
            // Returning true accepts the toggle in either direction.
            return true;
        }

        private static void OnGUI(UnityModManager.ModEntry modEntry)
        {
            // The styles are built again on every OnGUI call, because they depend on GUI.skin,
            // which is only available during GUI calls.
            var headingStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = true
            };

            var subheadStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleCenter,
                richText = true
            };

            // Sound Settings Section
            GUILayout.Label("Sound Volume and Settings", headingStyle);

            settings.showSoundSettings = GUILayout.Toggle(settings.showSoundSettings, "Air Dryer Settings");
            if (settings.showSoundSettings)
            {
                IndentedBlock(() =>
                {
                    GUILayout.Label("Volume Control:");
                    settings.volume = GUILayout.HorizontalSlider(settings.volume, 0.0f, 1.0f);
                    // The 0–1 value is shown as a whole percent: 0.75 displays as "Current Volume:
                    // 75%".
                    GUILayout.Label($"Current Volume: {settings.volume * 100:F0}%");

                    GUILayout.Space(10);

                    GUILayout.Label("Minimum Interval (seconds):");
                    // Each slider is bounded by the other value, which keeps min ≤ max. With the
                    // defaults 15 and 45, the minimum can move from 3 to 45 and the maximum from
                    // 15 to 300.
                    settings.minInterval = GUILayout.HorizontalSlider(settings.minInterval, 3f, settings.maxInterval);
                    GUILayout.Label($"Current Minimum Interval: {settings.minInterval:F1} seconds");

                    GUILayout.Label("Maximum Interval (seconds):");
                    settings.maxInterval = GUILayout.HorizontalSlider(settings.maxInterval, settings.minInterval, 300f);
                    GUILayout.Label($"Current Maximum Interval: {settings.maxInterval:F1} seconds");
                });
            }

            // Visual separator
            GUILayout.Space(20);
            // An empty box one pixel high, stretched to full width, draws a horizontal rule.
            GUILayout.Box("", GUILayout.ExpandWidth(true), GUILayout.Height(1));
            GUILayout.Space(10);

            // QOL Features Section
            GUILayout.Label("Quality of Life Features", headingStyle);

            // Locomotive Initializer
            GUILayout.Space(20);
            GUILayout.Label("Auto-Initialize Locomotives to Running Condition", subheadStyle);
            GUILayout.Space(5);
            
            IndentedBlock(() =>
            {
                settings.enableLocomotiveInitializer = GUILayout.Toggle(
                    settings.enableLocomotiveInitializer,
                    "Enable Auto-Initialize"
                );
            });

            if (settings.enableLocomotiveInitializer)
            {
                IndentedBlock(() =>
                {
                    GUILayout.BeginVertical("box");
                    GUILayout.Label("Locomotives will now start on initial spawn (i.e. when first placed, or purchased)");
                    GUILayout.Space(10);
                    GUILayout.Label("<color=#FFD700><i>NOTE: IF THIS IS THE FIRST TIME WITH THIS RUNNING ON YOUR SAVE ALL LOCOMOTIVES WILL AUTOMATICALLY START</i></color>");
                    GUILayout.EndVertical();
                });
            }

            // AI Headlight Accessory Controller Settings
            IndentedBlock(() =>
            {
                GUILayout.Label("AI Controlled Ditch/Gyra Light Options:", subheadStyle);
                GUILayout.Space(5);

                // The toggle returns a new value each frame, so the controller is updated only
                // when it actually changes.
                bool newRoadMode = GUILayout.Toggle(settings.enableAIRoadMode, "Road Mode");
                if (newRoadMode != settings.enableAIRoadMode)
                {
                    settings.enableAIRoadMode = newRoadMode;
                    AIHeadlightAccessoryController.SetRoadModeEnabled(newRoadMode);
                    _logger.Debug("Road mode setting changed: {Enabled}", newRoadMode);
                }

                bool newYardMode = GUILayout.Toggle(settings.enableAIYardMode, "Yard Mode");
                if (newYardMode != settings.enableAIYardMode)
                {
                    settings.enableAIYardMode = newYardMode;
                    AIHeadlightAccessoryController.SetYardModeEnabled(newYardMode);
                    _logger.Debug("Yard mode setting changed: {Enabled}", newYardMode);
                }

                bool newWaypointMode = GUILayout.Toggle(settings.enableAIWaypointMode, "Waypoint Mode");
                if (newWaypointMode != settings.enableAIWaypointMode)
                {
                    settings.enableAIWaypointMode = newWaypointMode;
                    AIHeadlightAccessoryController.SetWaypointModeEnabled(newWaypointMode);
                    _logger.Debug("Waypoint mode setting changed: {Enabled}", newWaypointMode);
                }

                GUILayout.Space(10);
                // This flag only shows or hides the Force Update button below.
                settings.showAIDebugInfo = GUILayout.Toggle(settings.showAIDebugInfo, "Advanced:");
                if (settings.showAIDebugInfo)
                {
                    GUILayout.Label("Use this if you experience issues with ditch/ gyra lighting not working");
                    if (GUILayout.Button("Force Update"))
                    {
                        // Every AIHeadlightAccessoryController currently found in the loaded
                        // scenes has its accessories refreshed.
                        var controllers = UnityEngine.Object.FindObjectsOfType<AIHeadlightAccessoryController>();
                        foreach (var controller in controllers)
                        {
                            controller.ForceUpdateAccessories();
                        }
                        _logger.Information("Force updated {Count} AI headlight controllers", controllers.Length);
                        Debug.Log($"Force updated {controllers.Length} AI headlight controllers");
                    }
                }
            });

            // Save settings
            GUILayout.Space(15);
            // Until this button is pressed, edits live only in the static settings object, which
            // ApplyAIHeadlightSettings also reads.
            if (GUILayout.Button("Save Settings"))
            {
                settings.Save(modEntry);
                _logger.Debug("Settings saved");
            }
        }

        /// <summary>
        /// Indents content by 20 pixels inside a horizontal group. The Begin and End calls must
        /// stay paired, or IMGUI reports a layout error.
        /// </summary>
        private static void IndentedBlock(Action content)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(20);
            GUILayout.BeginVertical();
            content?.Invoke();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        private static void ApplyPatches()
        {
            // Checked by name, like the two below, so re-enabling the mod does not create a second
            // Build Shop.
            if (GameObject.Find("{[GP38UI]}") == null)
            {
                var gameUI = new GameObject("{[GP38UI]}");
                // DontDestroyOnLoad keeps the object across scene loads, so GameObject.Find still
                // sees it on the next enable.
                UnityEngine.Object.DontDestroyOnLoad(gameUI);
                gameUI.AddComponent<BasicWindow>();
                Debug.Log("TestInteface initialized");
            }

            if (GameObject.Find("F11Menu") == null)
            {
                var menu = new GameObject("F11Menu");
                menu.AddComponent<F11MenuMain>();
                UnityEngine.Object.DontDestroyOnLoad(menu);
            }

            if (GameObject.Find("PrintPrefabs") == null)
            {
                var printPrefabsObj = new GameObject("PrintPrefabs");
                printPrefabsObj.AddComponent<PrefabDebugger>();
                UnityEngine.Object.DontDestroyOnLoad(printPrefabsObj);
            }
        }

        /// <summary>
        /// The setters are static, so one call sets the mode for every controller.
        /// </summary>
        private static void ApplyAIHeadlightSettings()
        {
            AIHeadlightAccessoryController.SetRoadModeEnabled(settings.enableAIRoadMode);
            AIHeadlightAccessoryController.SetYardModeEnabled(settings.enableAIYardMode);
            AIHeadlightAccessoryController.SetWaypointModeEnabled(settings.enableAIWaypointMode);
            _logger.Debug("Applied AI headlight settings: Road={Road}, Yard={Yard}, Waypoint={Waypoint}",
                settings.enableAIRoadMode, settings.enableAIYardMode, settings.enableAIWaypointMode);
        }

        private static void OnUpdate(UnityModManager.ModEntry modEntry, float deltaTime)
        {
        }
    }

    /// <summary>
    /// These are the fields UnityModManager saves and loads. The defaults apply when Settings is
    /// first created.
    /// </summary>
    public class Settings : UnityModManager.ModSettings
    {
        public float volume = 1.0f;
        public float minInterval = 15f;
        public float maxInterval = 45f;
        public bool showSoundSettings = false;
        public bool enableLocomotiveInitializer = true;
        public bool showAIHeadlightSettings = false;
        public bool enableAIRoadMode = true;
        public bool enableAIYardMode = false;
        public bool enableAIWaypointMode = true;
        public bool showAIDebugInfo = false;

        public override void Save(UnityModManager.ModEntry modEntry)
        {
            // Calls the static ModSettings.Save with this instance, which serializes the public
            // fields.
            Save(this, modEntry);
        }
    }

    public class ModLoaderHelper : MonoBehaviour
    {
        private static ModLoaderHelper _instance;

        public static ModLoaderHelper Instance
        {
            get
            {
                // A destroyed Unity object compares equal to null, so a destroyed helper is
                // replaced by a new GameObject.
                if (_instance == null)
                {
                    GameObject go = new GameObject("ModLoaderHelper");
                    _instance = go.AddComponent<ModLoaderHelper>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }
    }
}
