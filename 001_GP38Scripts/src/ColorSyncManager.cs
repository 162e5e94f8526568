using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using Model;
using GP38Scripts;
using KeyValue.Runtime;
using RollingStock;
using UI.Builder;
using UI.CarCustomizeWindow;

/// <summary>
/// Pushes a single color to the car's colorizers, stores each one under colorizer_&lt;name&gt; and
/// colorizer_&lt;name&gt;_sync, and after a preset load re-applies each colorizer's own key.
/// </summary>
public class ColorSyncManager : MonoBehaviour
{
    // Properties/Fields
    private Car car;
    private UIPanelBuilder partsBuilder;
    private MaterialPropertyBlock _propertyBlock;
    
    private HashSet<string> lastKnownColorizers = new HashSet<string>();
    private bool _isRestoringPreset = false;
    /// <summary>
    /// Color work waits this long before starting, leaving other handlers time to finish writing
    /// their values.
    /// </summary>
    private const float COLOR_UPDATE_DELAY = 0.25f;
    private const int MAX_RETRY_ATTEMPTS = 3;

    public void Initialize(Car car, UIPanelBuilder partsBuilder)
    {
        this.car = car;
        this.partsBuilder = partsBuilder;
        _propertyBlock = new MaterialPropertyBlock();
        UpdateKnownColorizers();
    }

    private void UpdateKnownColorizers()
    {
        lastKnownColorizers.Clear();
        var existingColorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in existingColorizers)
        {
            lastKnownColorizers.Add(colorizer.colorizerName);
        }
    }

    public bool HasColorizersChanged()
    {
        var currentColorizers = new HashSet<string>();
        var existingColorizers = car.GetComponentsInChildren<CustomColorizer>();
    
        foreach (var colorizer in existingColorizers)
        {
            currentColorizers.Add(colorizer.colorizerName);
        }
    
        bool hasChanged = !currentColorizers.SetEquals(lastKnownColorizers);
        if (hasChanged)
        {
            // The new set is stored only on a change, so a change is reported once and then
            // treated as current.
            lastKnownColorizers = currentColorizers;
        }
        return hasChanged;
    }

    public static void RebuildEntireCustomizeWindow()
    {
        // Get the existing CarCustomizeWindow instance
        var customizeWindow = FindObjectOfType<CarCustomizeWindow>();
        if (customizeWindow != null)
        {
            // Get the current scroll position
            float savedPosition = 0f;
            var scrollRect = customizeWindow.GetComponentInChildren<UnityEngine.UI.ScrollRect>();
            if (scrollRect != null)
            {
                savedPosition = scrollRect.verticalNormalizedPosition;
            }

            // Access the _panel field directly using reflection
            var panelField = typeof(CarCustomizeWindow).GetField("_panel", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            
            if (panelField != null)
            {
                var panel = panelField.GetValue(customizeWindow) as UIPanel;
                if (panel != null)
                {
                    // Invoke the private Rebuild method
                    var rebuildMethod = typeof(UIPanel).GetMethod("Rebuild", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    
                    if (rebuildMethod != null)
                    {
                        rebuildMethod.Invoke(panel, null);
                        // The coroutine runs on the window, since this static method has no
                        // component of its own to host it.
                        customizeWindow.StartCoroutine(RestoreScrollPositionCoroutine(savedPosition));
                    }
                }
            }
        }
    }

    private static IEnumerator RestoreScrollPositionCoroutine(float savedPosition)
    {
        // Wait for a frame to let the UI update
        yield return null;

        // Get the customize window again in case it was recreated
        var customizeWindow = FindObjectOfType<CarCustomizeWindow>();
        if (customizeWindow != null)
        {
            // Find the ScrollRect in the rebuilt UI
            var scrollRect = customizeWindow.GetComponentInChildren<UnityEngine.UI.ScrollRect>();
            if (scrollRect != null)
            {
                // Restore the scroll position
                scrollRect.verticalNormalizedPosition = savedPosition;
            }
        }
    }

    public void SyncSelectedPartsToBaseColor()
    {
        var colorScheme = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);
        if (ColorUtility.TryParseHtmlString(colorScheme.BaseHex, out Color baseColor))
        {
            StartCoroutine(SyncColorsCoroutine(true, baseColor)); // true for selected parts only
        }
    }
    
    public void SyncAllPartsToBaseColor()
    {
        var colorScheme = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);
        if (ColorUtility.TryParseHtmlString(colorScheme.BaseHex, out Color baseColor))
        {
            StartCoroutine(SyncColorsCoroutine(false, baseColor)); // false for all parts
        }
    }
    
    public void SyncSelectedPartsToColor(Color color)
    {
        StartCoroutine(SyncColorsCoroutine(true, color)); // true for selected parts only
    }
    private IEnumerator SyncColorsCoroutine(bool selectedOnly, Color targetColor)
    {
        yield return new WaitForSeconds(COLOR_UPDATE_DELAY);

        var colorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in colorizers)
        {
            // With selectedOnly, only colorizers linked to the car color are changed; otherwise
            // every one is.
            if (!selectedOnly || colorizer.isLinkedToCarColor)
            {
                var renderer = colorizer.GetComponent<Renderer>();
                if (renderer != null)
                {
                    // Update renderer
                    renderer.GetPropertyBlock(_propertyBlock);
                    _propertyBlock.SetColor("_Color", targetColor);
                    renderer.SetPropertyBlock(_propertyBlock);
                }

                // Update colorizer and persist changes
                string colorHex = "#" + ColorUtility.ToHtmlStringRGB(targetColor);
                
                // Set the color directly
                colorizer.ApplyColor(targetColor);
                colorizer.SetColor(car, colorHex);

                // Store values in KeyValueObject
                string colorKey = $"colorizer_{colorizer.colorizerName}";
                car.KeyValueObject.Set(colorKey, Value.String(colorHex));
                // The link flag is saved alongside the color so that RestoreFromPreset can bring
                // back both.
                car.KeyValueObject.Set(colorKey + "_sync", Value.Bool(colorizer.isLinkedToCarColor));

                // Yields after each colorizer, spreading the work across frames.
                yield return null;
            }
        }

        // Additional updates
        var carColorController = car.GetComponentInChildren<CarColorController>();
        if (carColorController != null)
        {
            var method = typeof(CarColorController).GetMethod("UpdateForColorScheme",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            method?.Invoke(carColorController, new object[] { car.KeyValueObject["_colorScheme"] });
        }

        foreach (var renderer in car.GetComponentsInChildren<Renderer>())
        {
            // Toggling each renderer off and on forces it to redraw with the new property blocks.
            renderer.enabled = false;
            renderer.enabled = true;
        }

        // Requires Initialize to have been given a builder; a null one fails here after every
        // color has already been applied.
        partsBuilder.Rebuild();
    }

    public void RestoreFromPreset()
    {
        StartCoroutine(RestoreColorsFromPresetCoroutine());
    }

    private IEnumerator RestoreColorsFromPresetCoroutine()
    {
        yield return new WaitForSeconds(COLOR_UPDATE_DELAY);

        var colorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in colorizers)
        {
            // The colour the preset load just stored under the colorizer's own key (colorizer_<name>
            // is written only by a sync, and would put back its older colour and link flag).
            string colorKey = colorizer.colorizerName;
        
            // Get the stored color from KeyValueObject
            var colorValue = car.KeyValueObject.Get(colorKey);
            // A missing key leaves that colorizer as it is, and a stored value that cannot be
            // parsed is skipped.
            if (!colorValue.IsNull)
            {
                // Directly apply the stored color without any CarColorScheme mappings
                if (ColorUtility.TryParseHtmlString(colorValue.StringValue, out Color color))
                {
                    colorizer.ApplyColor(color);
                    colorizer.SetColor(car, colorValue.StringValue);
                }
            }
        
            // Restore sync state
            var syncValue = car.KeyValueObject.Get(colorKey + "_sync");
            if (!syncValue.IsNull)
            {
                colorizer.isLinkedToCarColor = syncValue.BoolValue;
            }

            yield return null;
        }

        yield return null;
        RebuildEntireCustomizeWindow();
    }
}
