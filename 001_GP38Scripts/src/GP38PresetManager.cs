/*
 * Saves, lists, loads and deletes locomotive presets as plain text files under the persistent data
 * folder, with one subfolder per model identifier and one key=value line per setting. Saving
 * collects the car's handler-declared keys plus a fixed key list, the colour scheme, each
 * CustomColorizer's colour and link flag, and the custom palette. Typed values are written as
 * Type:text and parsed back by DeserializeValue. Loading applies part keys at once, then starts
 * coroutines on the car that restore colours after 0.5 s and call
 * ColorSyncManager.RestoreFromPreset after 0.3 s. The public file operations catch exceptions, log
 * them and return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using GP38Scripts;
using KeyValue.Runtime;
using System.Reflection;
using RollingStock;
using Newtonsoft.Json;
using ValueType = KeyValue.Runtime.ValueType;

public static class GP38PresetManager
{
    private const string PRESET_DIRECTORY = "LocoPresets";
    private const string FILE_EXTENSION = ".preset";
    /// <summary>
    /// Root folder LocoPresets inside Unity's persistent data path; it is recomputed on every
    /// access.
    /// </summary>
    private static string PresetBasePath => Path.Combine(Application.persistentDataPath, PRESET_DIRECTORY);
    
    static GP38PresetManager()
    {
        // Runs once, on first use of the class, so the root folder exists before any listing or
        // save.
        EnsureDirectoryExists(PresetBasePath);
    }

    /// <summary>
    /// Gets a combined set of preset keys from both KeyValueObjectHandler, KeyValueIntObjectHandler components and static keys.
    /// </summary>
    private static HashSet<string> GetDynamicPresetKeys(Model.Car car)
    {
        // A set, so a key declared by several handlers, or by a handler and the static list, is
        // stored only once.
        var keys = new HashSet<string>();

        // Get keys from KeyValueObjectHandler components
        var stringHandlers = car.GetComponentsInChildren<KeyValueObjectHandler>(true);
        // Passing true includes handlers on inactive child objects as well, so their keys are
        // saved and loaded too.
        var intHandlers = car.GetComponentsInChildren<KeyValueIntObjectHandler>(true);

        foreach (var handler in stringHandlers)
        {
            // Handlers with an empty key are skipped.
            if (!string.IsNullOrEmpty(handler.keyValue))
            {
                keys.Add(handler.keyValue);
            }
        }

        foreach (var handler in intHandlers)
        {
            if (!string.IsNullOrEmpty(handler.keyValue))
            {
                keys.Add(handler.keyValue);
            }
        }

        // Add static keys
        keys.UnionWith(StaticPresetKeys);

        return keys;
    }

    /// <summary>
    /// Keys added to every preset, whether or not a handler on the car declares them.
    /// </summary>
    private static readonly string[] StaticPresetKeys = new string[]
    {
        // These keys are ones that we need to store and load but are not unique
        "stbcx",
        "stbcy",
        "stbcz",
        "stbz",
        "hornoffX",
        "hornoffY",
        "hornoffZ"
    };

    // Method to get the model-specific preset directory
    private static string GetModelPresetPath(Model.Car car)
    {
        // One folder per model, so presets from different models never mix in one listing.
        var modelIdentifier = car.DefinitionInfo.Definition.ModelIdentifier;
        return Path.Combine(PresetBasePath, modelIdentifier);
    }

    // Helper method to get preset path for specific model
    private static string GetModelPresetPath(string modelId)
    {
        return Path.Combine(PresetBasePath, modelId);
    }

    private static void EnsureDirectoryExists(string path)
    {
        if (!Directory.Exists(path)) //Checks if the location exists. If not, it will create the preset directory
        {
            Directory.CreateDirectory(path);
        }
    }

    // Get all available locomotive model IDs that have presets
    public static string[] GetAvailableLocomotiveModels()
    {
        try
        {
            EnsureDirectoryExists(PresetBasePath);
            // Keeps only subfolders that hold at least one .preset file, sorted by name; empty
            // model folders are left out.
            return Directory.GetDirectories(PresetBasePath)
                .Select(Path.GetFileName)
                .Where(modelId => !string.IsNullOrEmpty(modelId) && Directory.GetFiles(GetModelPresetPath(modelId), "*" + FILE_EXTENSION).Length > 0)
                .OrderBy(modelId => modelId)
                .ToArray();
        }
        catch (Exception e)
        {
            Debug.LogError($"Error getting available locomotive models: {e.Message}");
            return new string[0];
        }
    }

    // Get available presets for a specific model
    public static string[] GetAvailablePresetsForModel(string modelId)
    {
        try
        {
            string modelPath = GetModelPresetPath(modelId);
            // Asking for a model with no folder creates that empty folder and returns an empty
            // array.
            EnsureDirectoryExists(modelPath);  // This will create the directory if it doesn't exist
            return Directory.GetFiles(modelPath, "*" + FILE_EXTENSION)
                .Select(Path.GetFileNameWithoutExtension)
                .ToArray();
        }
        catch (Exception e)
        {
            Debug.LogError($"Error getting presets for model {modelId}: {e.Message}");
            return new string[0];
        }
    }

    // Modified LoadPreset to accept a specific model ID
    public static void LoadPreset(Model.Car car, string presetName, bool loadParts = true, bool loadColors = true)
    {
        // Loads from the car's own model folder.
        LoadPresetFromModel(car, car.DefinitionInfo.Definition.ModelIdentifier, presetName, loadParts, loadColors);
    }

    // New method to load preset from specific model
    public static void LoadPresetFromModel(Model.Car car, string sourceModelId, string presetName, bool loadParts = true, bool loadColors = true)
    {
        try
        {
            string modelPath = GetModelPresetPath(sourceModelId);
            // The name is sanitized the same way as in SavePreset and DeletePreset, so the same
            // entered name maps to the same file.
            string presetPath = Path.Combine(modelPath, SanitizeFileName(presetName) + FILE_EXTENSION);
            if (!File.Exists(presetPath))
            {
                Debug.LogError($"Preset file not found: {presetPath}");
                return;
            }

            // Each non-blank line is split at the first '=' only, so values may contain '=': e.g.
            // a=b=c gives key a and value b=c. Lines without '=' are dropped, and a repeated key
            // makes ToDictionary throw, which the catch below logs.
            var preset = File.ReadAllLines(presetPath)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1]);

            if (loadParts)
            {
                // Parts are applied synchronously, before either colour coroutine starts.
                LoadParts(car, preset);
            }

            if (loadColors)
            {
                //Optional coroutine to load colors with an added time delay of 'delay'
                car.StartCoroutine(LoadColorsWithDelay(car, preset, 0.5f));              

                // Also restore custom palette overrides from preset
                ColorSyncManager colorManager = car.GetComponent<ColorSyncManager>();
                
                if (colorManager == null)
                {
                    // Added on demand, so palette overrides can be restored even on cars that lack
                    // the component.
                    colorManager = car.gameObject.AddComponent<ColorSyncManager>();
                }

                // Starts after 0.3 s and waits 0.25 s more, so it runs after the 0.5 s colour load.
                car.StartCoroutine(DelayedColorRestore(colorManager));
            }

            Debug.Log($"Loaded preset {presetName} from {sourceModelId} to {car.DefinitionInfo.Definition.ModelIdentifier}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading preset: {e.Message}");
        }
    }

    /// <summary>
    /// Waits 0.3 s of game time, then calls RestoreFromPreset on the given manager.
    /// </summary>
    private static System.Collections.IEnumerator DelayedColorRestore(ColorSyncManager colorManager)
    {
        yield return new WaitForSeconds(0.3f);
        colorManager.RestoreFromPreset();
    }

    private static void LoadParts(Model.Car car, Dictionary<string, string> preset)
    {
        var keyValueObject = car.KeyValueObject;
        // Only keys the car currently declares, plus the static list, are read from the preset.
        // Other lines are ignored, and declared keys missing from the file keep their current
        // values.
        var allKeys = GetDynamicPresetKeys(car);
        
        foreach (var key in allKeys)
        {
            if (preset.TryGetValue(key, out string serializedValue))
            {
                // A saved null line has no ':' and deserializes to Value.Null, so the key is
                // written back as null.
                keyValueObject.Set(key, DeserializeValue(serializedValue), KeyValue.Runtime.SetValueOrigin.Import);
            }
        }
    }

    private static System.Collections.IEnumerator LoadColorsWithDelay(Model.Car car, Dictionary<string, string> preset, float delay)
    {
        yield return new WaitForSeconds(delay);  // Wait for the specified amount of time

        // Restore color scheme if exists
        string colorSchemeStr;
        if (preset.TryGetValue("_colorScheme", out colorSchemeStr))
        {
            var schemeValue = DeserializeValue(colorSchemeStr);
            if (!schemeValue.IsNull)
            {
                // The scheme is stored on the car first and then pushed to the colour controller
                // through reflection.
                car.KeyValueObject["_colorScheme"] = schemeValue;
                InvokeUpdateForColorScheme(car, schemeValue);
            }
        }

        // Restore individual colorizers
        var colorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in colorizers)
        {
            // Preset keys are colorizer_ plus the colorizer name, with _sync appended for its link
            // flag.
            string colorKey = $"colorizer_{colorizer.colorizerName}";
            string colorValue;

            if (preset.TryGetValue(colorKey, out colorValue))
            {
                // Colours that don't parse as HTML colours are skipped, which leaves that
                // colorizer unchanged.
                if (ColorUtility.TryParseHtmlString(colorValue, out Color color))
                {
                    colorizer.ApplyColor(color);
                    // Both the shown colour and the stored string are updated, so a later save
                    // reads the same value.
                    colorizer.SetColor(car, colorValue);
                }
            }

            string syncValue;
            // Restore sync state
            if (preset.TryGetValue($"{colorKey}_sync", out syncValue))
            {
                colorizer.isLinkedToCarColor = bool.Parse(syncValue);
            }
        }

        // Restore custom palette
        var carColorController = car.GetComponentInChildren<CarColorController>();
        if (carColorController != null)
        {
            // The palette is cleared even when the preset holds no palette entries, so loading
            // such a preset empties it.
            carColorController.palette.Clear();  // Clear the palette before restoring
            int index = 0;
            // Reads palette_0, palette_1 and so on until the first missing index, e.g. entries 0,
            // 1 and 3 load only 0 and 1. Entries that fail to parse are skipped, but the index
            // keeps counting.
            while (true)
            {
                string customColorKey = $"palette_{index}";
                string colorHex;

                if (!preset.TryGetValue(customColorKey, out colorHex))
                {
                    break;  // No more colors in the preset
                }

                // Saved palette entries are RGBA hex without '#', so '#' is added before parsing.
                if (ColorUtility.TryParseHtmlString("#" + colorHex, out Color color))
                {
                    carColorController.palette.Add(color);
                }

                index++;
            }
        }
    }

    public static void SavePreset(Model.Car car, string presetName)
    {
        try
        {
            string modelPath = GetModelPresetPath(car);
            EnsureDirectoryExists(modelPath);
            
            var preset = new Dictionary<string, string>();
            var keyValueObject = car.KeyValueObject;
            
            // Save scheme first using the same format as parts
            var scheme = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);
            // The scheme is written as Dictionary: plus the JSON of its base and decal hex
            // strings. This is the form that DeserializeValue's Dictionary case rebuilds as a
            // dictionary of string values.
            var colors = new Dictionary<string, string>
            {
                { "base", scheme.BaseHex },
                { "decal", scheme.DecalHex }
            };
            preset["_colorScheme"] = $"{ValueType.Dictionary}:{JsonConvert.SerializeObject(colors)}";

            // Save dynamic parts (works the same for both static and dynamic)
            var allKeys = GetDynamicPresetKeys(car);
            foreach (var key in allKeys)
            {
                var value = keyValueObject.Get(key);
                // A null value is written as the bare word null; any other value is written as its
                // type name, a colon and its ToString text.
                preset[key] = value.IsNull ? "null" : SerializeValue(value);
            }

            // Save colorizer colors
            var colorizers = car.GetComponentsInChildren<CustomColorizer>();
            foreach (var colorizer in colorizers)
            {
                string colorKey = $"colorizer_{colorizer.colorizerName}";
                // Falls back to #808080 when the car has nothing stored under the colorizer's
                // name.
                string colorValue = colorizer.GetCurrentColorString(car);

                if (!string.IsNullOrEmpty(colorValue))
                {
                    preset[colorKey] = colorValue;
                }

                // Save linked state
                preset[$"{colorKey}_sync"] = colorizer.isLinkedToCarColor.ToString();
            }

            // Save custom palette
            var carColorController = car.GetComponentInChildren<CarColorController>();
            if (carColorController != null)
            {
                // One line per palette colour, from palette_0 upward with no gaps, which is the
                // run the loader expects.
                for (int i = 0; i < carColorController.palette.Count; i++)
                {
                    preset[$"palette_{i}"] = ColorUtility.ToHtmlStringRGBA(carColorController.palette[i]);
                }
            }

            string presetPath = Path.Combine(modelPath, SanitizeFileName(presetName) + FILE_EXTENSION);
            // Overwrites any existing preset of the same sanitized name; line order doesn't
            // matter, because loading reads the lines into a dictionary.
            File.WriteAllLines(presetPath, preset.Select(kvp => $"{kvp.Key}={kvp.Value}"));
            Debug.Log($"Saved preset to {presetPath}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Error saving preset: {e.Message}");
        }
    }


    public static string[] GetAvailablePresets(Model.Car car)
    {
        return GetAvailablePresetsForModel(car.DefinitionInfo.Definition.ModelIdentifier);
    }

    public static void DeletePreset(Model.Car car, string presetName)
    {
        try
        {
            string modelPath = GetModelPresetPath(car);
            string presetPath = Path.Combine(modelPath, SanitizeFileName(presetName) + FILE_EXTENSION);
            // A missing file is ignored without logging.
            if (File.Exists(presetPath))
            {
                File.Delete(presetPath);
                Debug.Log($"Deleted preset: {presetPath}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error deleting preset: {e.Message}");
        }
    }

    private static void InvokeUpdateForColorScheme(Model.Car car, Value schemeValue)
    {
        var carBodyController = car.GetComponentInChildren<CarColorController>();
        if (carBodyController == null) return;

        // UpdateForColorScheme is non-public, so it is looked up by name through reflection on
        // each call.
        MethodInfo updateMethod = typeof(CarColorController).GetMethod("UpdateForColorScheme", 
            BindingFlags.NonPublic | BindingFlags.Instance);

        if (updateMethod != null)
        {
            updateMethod.Invoke(carBodyController, new object[] { schemeValue });
        }
        else
        {
            Debug.LogError("Failed to find UpdateForColorScheme method in CarColorController.");
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        // Remove invalid characters from the filename
        char[] invalidChars = Path.GetInvalidFileNameChars();
        // Strips characters the platform rejects in file names, e.g. GP38/Blue becomes GP38Blue.
        return new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray());
    }

    private static string SerializeValue(Value value)
    {
        // The type's enum name, a colon, then the value's ToString text.
        return $"{value.Type}:{value.ToString()}";
    }
    
    private static Value DeserializeValue(string serialized)
    {
        // Splits at the first ':' only, so string values may contain colons, e.g. String:a:b
        // yields a:b.
        var parts = serialized.Split(new[] { ':' }, 2);
        // Input without a colon, such as a saved null, yields a null value.
        if (parts.Length != 2) return Value.Null();

        if (Enum.TryParse<ValueType>(parts[0], out var type))
        {
            switch (type)
            {
                // A parse failure in the Bool, Int or Float case breaks out to the null result at
                // the end.
                case ValueType.Bool:
                    if (bool.TryParse(parts[1], out bool boolVal))
                        return Value.Bool(boolVal);
                    break;
                case ValueType.Int:
                    if (int.TryParse(parts[1], out int intVal))
                        return Value.Int(intVal);
                    break;
                case ValueType.Float:
                    if (float.TryParse(parts[1], out float floatVal))
                        return Value.Float(floatVal);
                    break;
                case ValueType.String:
                    return Value.String(parts[1]);
                case ValueType.Dictionary:
                    try
                    {
                        // Each JSON entry becomes a string Value; a malformed JSON body is logged
                        // and yields a null value.
                        var dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(parts[1]);
                        var valueDict = new Dictionary<string, Value>();
                        foreach (var kvp in dict)
                        {
                            valueDict[kvp.Key] = Value.String(kvp.Value);
                        }
                        return Value.Dictionary(valueDict);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"Failed to deserialize dictionary value: {serialized}. Error: {ex.Message}");
                    }
                    break;
            }
        }
        // Type names that match no ValueType member also end here as null.
        return Value.Null();
    }
}
