using System.Collections.Generic;
using UI.CarCustomizeWindow;
using UI.Builder;
using UnityEngine;
using Model;

/// <summary>
/// A reusable UI builder for locomotive customization, configured through the Unity Inspector.
/// Builds labelled sections of dropdowns, toggles and sliders from the configured elements.
/// </summary>
public class LocomotivePartsUIBuilder : AbstractLocomotiveCustomization
{
    /// <summary>
    /// The name of the locomotive type that matches the LocomotiveName property
    /// </summary>
    public string locomotiveTypeName = "Default";

    /// <summary>
    /// One header plus optional description, followed by controls that are each bound to a key
    /// value.
    /// </summary>
    [System.Serializable]
    public class UISection
    {
        public string sectionTitle;
        [TextArea(2, 3)]
        public string sectionDescription;
        [SerializeField]
        public List<UIElement> elements = new List<UIElement>();
    }
    
    [System.Serializable]
    public class UIElement
    {
        public enum ElementType
        {
            Dropdown,
            Toggle,
            Slider
        }
        
        public string label;            // Display label
        public string keyName;          // KeyValue name (e.g., "_hornType")
        public ElementType type;        // Type of control
        
        [TextArea(1, 2)]
        public string tooltip;          // Optional tooltip text
        
        // Dropdown settings
        [SerializeField] public List<string> dropdownOptions = new List<string>(); // Options (e.g., "Single", "Double", "Triple")
        /// <summary>
        /// Paired by position with dropdownOptions, so both lists should have the same length.
        /// </summary>
        [SerializeField] public List<int> dropdownValues = new List<int>();        // Values (e.g., 0, 1, 2)
        public int defaultDropdownValue;                    // Default value
        
        // Toggle settings
        public bool defaultToggleValue;                     // Default value
        
        // Slider settings
        public float minValue;                              // Minimum value
        public float maxValue;                              // Maximum value
        public float defaultSliderValue;                    // Default value
        
        // Control logic
        public string dependentKey;                         // Optional: Only show if another key has the dependent value
        /// <summary>
        /// The element is shown only while the bool stored under dependentKey equals this value; a
        /// missing key reads as false.
        /// </summary>
        public bool dependentValue;                         // The value the dependent key must have
    }

    /// <summary>
    /// The name of the script type to look for on the locomotive for installation check.
    /// </summary>
    public string locomotiveScriptTypeName;

    /// <summary>
    /// UI sections containing elements to be displayed in the customization menu.
    /// </summary>
    [SerializeField]
    public List<UISection> uiSections = new List<UISection>();
    
    
    /// <summary>
    /// Gets the name of the locomotive type this builder is designed for.
    /// </summary>
    public override string LocomotiveName => locomotiveTypeName;

    /// <summary>
    /// Determines if this locomotive can be customized by this builder.
    /// </summary>
    public override bool CanCustomize(Car car)
    {
        // Without a type name there is nothing to check for, so no car is claimed by this builder.
        if (string.IsNullOrEmpty(locomotiveScriptTypeName)) return false;
        
        // Type.GetType resolves a short name only within the calling assembly or core library;
        // other types need an assembly-qualified name, else no car is claimed.
        var locomotiveScriptType = System.Type.GetType(locomotiveScriptTypeName);
        return locomotiveScriptType != null && car.GetComponentInChildren(locomotiveScriptType) != null;
    }
    
    
    /// <summary>
    /// Builds the custom parts UI for the locomotive.
    /// </summary>
    public override void BuildCustomPartsUI(UIPanelBuilder builder, Car car)
    {
        // Must run before the loop, since the dependency check reads targetCar, which this sets.
        Initialize(car);
        
        foreach (var section in uiSections)
        {
            // Create section header
            if (!string.IsNullOrEmpty(section.sectionTitle))
            {
                AddSection(builder, section.sectionTitle, 15f);
            }
            
            if (!string.IsNullOrEmpty(section.sectionDescription))
            {
                builder.AddLabel(section.sectionDescription);
                AddSpacer(builder, 5f);
            }
            
            foreach (var element in section.elements)
            {
                // Skip elements that depend on other keys if conditions aren't met
                if (!string.IsNullOrEmpty(element.dependentKey))
                {
                    // Check if the dependent key has the required value
                    bool value = KeyValueObjectExtensions.GetBool(targetCar.KeyValueObject, element.dependentKey, false);
                    // The condition is evaluated only when the UI is built, so changing the
                    // dependent key has no effect until the menu is rebuilt.
                    if (value != element.dependentValue)
                        continue;
                }
                
                // Create the appropriate UI element based on type
                switch (element.type)
                {
                    case UIElement.ElementType.Dropdown:
                        AddDropdownOption<int>(builder, new DropdownOption<int>
                        {
                            Label = element.label,
                            Key = element.keyName,
                            Options = element.dropdownOptions,
                            Values = element.dropdownValues,
                            DefaultValue = element.defaultDropdownValue,
                            Tooltip = element.tooltip
                        });
                        break;
                        
                    case UIElement.ElementType.Toggle:
                        AddToggleOption(builder, new ToggleOption
                        {
                            Label = element.label,
                            Key = element.keyName,
                            DefaultValue = element.defaultToggleValue,
                            Tooltip = element.tooltip
                        });
                        break;
                        
                    case UIElement.ElementType.Slider:
                        AddSliderOption(builder, new SliderOption
                        {
                            Label = element.label,
                            Key = element.keyName,
                            MinValue = element.minValue,
                            MaxValue = element.maxValue,
                            DefaultValue = element.defaultSliderValue,
                            Tooltip = element.tooltip
                        });
                        break;
                }
            }
            
            // Add space after each section
            AddSpacer(builder, 10f);
        }
    }
}
