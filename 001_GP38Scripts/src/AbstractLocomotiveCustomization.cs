/*
 * Base for locomotive customization components: subclasses name the locomotive, decide which cars
 * they handle and build the options panel. The shared helpers turn option descriptors into
 * dropdown, toggle and slider rows bound to the target car's KeyValueObject. Initialize must store
 * the car before any helper runs, because each helper reads and writes through targetCar. Dropdown
 * and toggle changes write the new value and then rebuild the panel, while slider changes only
 * write.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using KeyValue.Runtime;
using UI.Builder;
using Model;
using Model.Definition;

public abstract partial class AbstractLocomotiveCustomization : MonoBehaviour, ILocomotiveCustomization
{
    /// <summary>
    /// Car whose KeyValueObject every helper reads and writes; it stays null until Initialize runs.
    /// </summary>
    protected Car targetCar;
    
    public abstract string LocomotiveName { get; }
    
    public abstract bool CanCustomize(Car car);
    
    public abstract void BuildCustomPartsUI(UIPanelBuilder builder, Car car);
    
    public virtual void Initialize(Car car)
    {
        targetCar = car;
    }
    
    public virtual void ValidateCustomizations(Car car)
    {
        // Override this method in derived classes if you need custom validation
        // For example: ensuring certain customization combinations are valid,
        // or resetting to default values when certain configurations are not appropriate
    }

    // Helper methods that can be used by implementations
    protected void AddSection(UIPanelBuilder builder, string title, float spacerHeight = 15f)
    {
        builder.Spacer(spacerHeight);
        builder.AddSection(title);
    }
    
    protected void AddDropdownOption<T>(UIPanelBuilder builder, DropdownOption<T> option)
    {
        // Reads the stored value as T, using the option's default when the key is null or the
        // value can't be read as T.
        var currentValue = targetCar.KeyValueObject.Get(option.Key).GetValue<T>(option.DefaultValue);
        int currentIndex = option.Values.IndexOf(currentValue);
        // A stored value not listed in Values selects the default's entry instead.
        if (currentIndex == -1) currentIndex = option.Values.IndexOf(option.DefaultValue);
        
        builder.AddField(option.Label, 
            builder.AddDropdown(
                option.Options,
                currentIndex,
                index => {
                    var newValue = ConvertToKeyValue(option.Values[index]);
                    targetCar.KeyValueObject.Set(option.Key, newValue, KeyValue.Runtime.SetValueOrigin.Import);
                    // Rebuilding redraws the panel, so every row is read again from the car after
                    // the write.
                    builder.Rebuild();
                }
            )
            .Tooltip(option.Label, option.Tooltip));
    }
    
    protected void AddToggleOption(UIPanelBuilder builder, ToggleOption option)
    {
        builder.AddField(option.Label,
            builder.AddToggle(
                () => targetCar.KeyValueObject.GetBool(option.Key, option.DefaultValue),
                value => {
                    targetCar.KeyValueObject.SetBool(option.Key, value);
                    builder.Rebuild();
                }
            )
            .Tooltip(option.Label, option.Tooltip));
    }
    
    protected void AddSliderOption(UIPanelBuilder builder, SliderOption option)
    {
        builder.AddField(option.Label,
            builder.AddSlider(
                () => targetCar.KeyValueObject.GetFloat(option.Key, option.DefaultValue),
                () => targetCar.KeyValueObject.GetFloat(option.Key, option.DefaultValue).ToString("F2"),
                value => targetCar.KeyValueObject.SetFloat(option.Key, value),
                option.MinValue,
                option.MaxValue
            )
            .Tooltip(option.Label, option.Tooltip));
    }
    
    protected void AddSpacer(UIPanelBuilder builder, float height = 10f)
    {
        builder.Spacer(height);
    }

    // Helper classes for UI options
    protected class DropdownOption<T>
    {
        public string Label { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Options holds the display labels and Values the stored values at the same positions,
        /// because the dropdown's chosen index is used to pick Values[index].
        /// </summary>
        public List<string> Options { get; set; }
        public List<T> Values { get; set; }
        public T DefaultValue { get; set; }
        public string Tooltip { get; set; }
    }
    
    protected class ToggleOption
    {
        public string Label { get; set; }
        public string Key { get; set; }
        public bool DefaultValue { get; set; }
        public string Tooltip { get; set; }
    }
    
    protected class SliderOption
    {
        public string Label { get; set; }
        public string Key { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public float DefaultValue { get; set; }
        public string Tooltip { get; set; }
    }
}
