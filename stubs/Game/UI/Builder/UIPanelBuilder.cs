// Stand-in for the game's panel builder: each control a part adds is kept as a text line of its panel
// (kind, text, value) with the player's input going to the part's action or setter.
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace UI.Builder
{
    public class UIPanelBuilder
    {
        private readonly UIPanel _panel;
        private RectTransform _container;
        private UIBuilderAssets _assets;

        public int currentLineTail;

        internal UIPanelBuilder(UIPanel panel)
        {
            _panel = panel;
            _container = panel.Container;
            _assets = new UIBuilderAssets();
        }

        public class ListItem<T>
        {
            public ListItem(string identifier, T value, string section, string text)
            {
                Identifier = identifier;
                Value = value;
                Section = section;
                Text = text;
            }

            public string Identifier { get; }

            public T Value { get; }

            public string Section { get; }

            public string Text { get; }
        }

        private PanelLine Add(string kind, string text, Func<string?>? value = null, Action<string?>? input = null)
        {
            var line = new PanelLine(kind, text, value, input);
            _panel.Lines.Add(line);
            return line;
        }

        private static bool TryParse(string? value, out float number) =>
            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

        public void AddSection(string title, Action<UIPanelBuilder>? build = null, float spacing = 0f)
        {
            Add("Section", title);
            build?.Invoke(this);
        }

        public IConfigurableElement AddField(string label, RectTransform control)
        {
            if (!PanelLine.Of.TryGetValue(control, out var line))
            {
                line = Add("Field", label);
            }
            line.Label(label);
            return line;
        }

        public IConfigurableElement AddField(string label, string value) => Add("Field", label, () => value);

        public RectTransform AddLabel(string text, Action<TMP_Text>? configure = null)
        {
            var label = new TMP_Text { name = text, text = text };
            configure?.Invoke(label);
            return Add("Label", label.text).RectTransform;
        }

        public RectTransform AddSelectableControl(bool selectable, string text, MessageSeverity? severity) =>
            Add("Selectable", severity == null ? text : $"{text} ({severity})").RectTransform;

        public IConfigurableElement AddButton(string text, Action action) => Add("Button", text, input: _ => action());

        /// <summary>A click flips the toggle; a value (true/false) sets it.</summary>
        public RectTransform AddToggle(Func<bool> isOn, Action<bool> setter) =>
            Add("Toggle", "", () => isOn().ToString(), value =>
            {
                if (value == null)
                {
                    setter(!isOn());
                }
                else if (bool.TryParse(value, out bool on))
                {
                    setter(on);
                }
            }).RectTransform;

        /// <summary>Shows the part's text for the value; a value set is kept within min..max, whole when asked.</summary>
        public RectTransform AddSlider(Func<float> value, Func<string> text, Action<float> setter, float min, float max, bool wholeNumbers = false, object? options = null) =>
            Add("Slider", "", text, input =>
            {
                if (TryParse(input, out float number))
                {
                    number = Math.Clamp(number, min, max);
                    setter(wholeNumbers ? MathF.Round(number) : number);
                }
            }).RectTransform;

        /// <summary>Shows the chosen option and the options; a value is an option's text or its index.</summary>
        public RectTransform AddDropdown(List<string> options, int selected, Action<int> onSelect)
        {
            int index = selected;
            return Add("Dropdown", "", () => $"{(index >= 0 && index < options.Count ? options[index] : "")} [{string.Join(" | ", options)}]", value =>
            {
                int chosen = options.IndexOf(value ?? "");
                if (chosen < 0 && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out chosen))
                {
                    return;
                }
                if (chosen >= 0 && chosen < options.Count)
                {
                    index = chosen;
                    onSelect(chosen);
                }
            }).RectTransform;
        }

        public RectTransform AddInputField(string text, Action<string> onChange)
        {
            string current = text;
            return Add("Input", "", () => current, value =>
            {
                if (value != null)
                {
                    current = value;
                    onChange(value);
                }
            }).RectTransform;
        }

        /// <summary>The items by section, each selected by a click; then the detail of the selected item (default when none is).</summary>
        public void AddListDetail<T>(IEnumerable<ListItem<T>> items, UIState<string> selectedItem, Action<UIPanelBuilder, T?> buildDetail, object? options = null)
        {
            ListItem<T>? selected = null;
            string? section = null;
            foreach (var item in items)
            {
                if (item.Section != section && !string.IsNullOrEmpty(item.Section))
                {
                    Add("Group", item.Section);
                }
                section = item.Section;
                bool isSelected = item.Identifier == selectedItem.Value;
                if (isSelected)
                {
                    selected = item;
                }
                Add("Item", item.Text, () => isSelected ? "selected" : null, _ =>
                {
                    selectedItem.Value = item.Identifier;
                    Rebuild();
                });
            }
            buildDetail(this, selected == null ? default : selected.Value);
        }

        public void Spacer(float height = 0f)
        {
        }

        public void HStack(Action<UIPanelBuilder> build) => build(this);

        public void Rebuild() => _panel.Rebuild();

        public void RebuildOnInterval(float seconds) => _panel.RebuildAfter(seconds);
    }
}
