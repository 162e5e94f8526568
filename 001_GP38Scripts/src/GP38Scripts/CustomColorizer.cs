using UnityEngine;
using KeyValue.Runtime;
using RollingStock;
using System;

namespace GP38Scripts
{
    /// <summary>
    /// Tints all materials on this renderer through "_BaseColor", stores the hex colour under
    /// colorizerName, and follows the car's base colour while the stored value still equals the
    /// previous base colour.
    /// </summary>
    public class CustomColorizer : MonoBehaviour
    {
        [Header("Colorizer Settings")]
        public string colorizerName;
        /// <summary>
        /// Whether ColorSyncManager's linked-only sync repaints this part in the car's base colour.
        /// </summary>
        public bool isLinkedToCarColor = true;

        private string previousBaseColorHex;
        private Material[] targetMaterials;
        private Color? currentColor;
        private KeyValueObject keyValueObject;
        private IDisposable colorObserver;
        private CarColorController colorController;

        void Start()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer != null)
            {
                // renderer.materials gives per-renderer instances, so tinting does not touch the
                // shared material.
                targetMaterials = renderer.materials;
            }
            else
            {
                Debug.LogWarning($"{colorizerName}: No Renderer found on {gameObject.name}. CustomColorizer will not function.");
            }

            keyValueObject = GetComponent<KeyValueObject>()
                  ?? GetComponentInChildren<KeyValueObject>()
                  ?? GetComponentInParent<KeyValueObject>();

            if (keyValueObject == null)
            {
                Debug.LogError($"{colorizerName}: No KeyValue found for {gameObject.name}. CustomColorizer will not function.");
                return;
            }

            // The initial colour is applied before the observer is registered. The SetString calls
            // here therefore do not trigger OnColorValueChanged a second time.
            ApplyInitialColor();

            // Observe changes to the colorizer's color
            colorObserver = keyValueObject.Observe(colorizerName, OnColorValueChanged);

            // Observe changes to the base color scheme
            colorController = GetComponentInParent<CarColorController>();
            if (colorController != null)
            {
                colorController.ColorSchemeChanged += OnBaseColorChanged;
            }
        }

        void OnDestroy()
        {
            colorObserver?.Dispose();
            // The base-colour handler and the material copies made in Start go with the component.
            if (colorController != null) colorController.ColorSchemeChanged -= OnBaseColorChanged;
            if (targetMaterials != null)
            {
                foreach (Material material in targetMaterials) Destroy(material);
            }
        }

        void ApplyInitialColor()
        {
            string initialColorHex = keyValueObject.GetString(colorizerName);
            if (string.IsNullOrEmpty(initialColorHex))
            {
                // Set default neutral grey if no color is set
                Color neutralGrey = new Color(0.5f, 0.5f, 0.5f);
                // ApplyColor already writes "#808080" for this grey, so the SetString below writes
                // the same value again.
                ApplyColor(neutralGrey);

                // Set the default color in KeyValueObject
                keyValueObject.SetString(colorizerName, "#808080");
            }
            else if (ColorUtility.TryParseHtmlString(initialColorHex, out Color initialColor))
            {
                ApplyColor(initialColor);
            }

            // Initialize previousBaseColorHex with the current _colorScheme
            Value currentSchemeValue = keyValueObject["_colorScheme"];
            // The base hex is remembered so a later scheme change can tell whether this panel
            // still follows the car colour.
            CarColorScheme currentScheme = CarColorScheme.From(currentSchemeValue);
            previousBaseColorHex = currentScheme.BaseHex;
        }

        void OnColorValueChanged(Value value)
        {
            string colorHex = value.StringValue;
            if (ColorUtility.TryParseHtmlString(colorHex, out Color newColor))
            {
                ApplyColor(newColor);
            }
            else
            {
                Debug.LogWarning($"{colorizerName}: Invalid color value received: {colorHex}");
            }
        }

        /// <summary>
        /// Updates only when the stored colour is empty or still equals the old base colour. This
        /// keeps a colour the user chose when the car is repainted.
        /// </summary>
        void OnBaseColorChanged(CarColorScheme newScheme)
        {
            string newBaseColorHex = newScheme.BaseHex;
            string currentCustomColorHex = keyValueObject.GetString(colorizerName);

            // Check if the current color is linked to the base color
            // Update if either it matches the previous base color or was not set
            if (string.IsNullOrEmpty(currentCustomColorHex) || currentCustomColorHex == previousBaseColorHex)
            {
                if (ColorUtility.TryParseHtmlString(newBaseColorHex, out Color newBaseColor))
                {
                    ApplyColor(newBaseColor);
                    previousBaseColorHex = newBaseColorHex;
                }
            }
        }

        /// <summary>
        /// Writing the value back into the store also fires the colorizer observer, which applies
        /// the same colour once more.
        /// </summary>
        public void ApplyColor(Color color)
        {
            currentColor = color;
            if (targetMaterials != null)
            {
                foreach (Material material in targetMaterials)
                {
                    material.SetColor("_BaseColor", color);
                }
                // Stored as "#RRGGBB" with no alpha, so transparency is never kept.
                keyValueObject.SetString(colorizerName, "#" + ColorUtility.ToHtmlStringRGB(color));
            }
            else
            {
                Debug.LogWarning($"{colorizerName}: No target materials found on {gameObject.name}. Could not apply color.");
            }
        }

        public void LinkToCarColor()
        {
            isLinkedToCarColor = true;
            ApplyInitialColor();
            // The part takes the car's base colour, so it follows the base from now on.
            if (ColorUtility.TryParseHtmlString(previousBaseColorHex, out Color baseColor))
            {
                ApplyColor(baseColor);
            }
        }
    }
}
