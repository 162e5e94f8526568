// Stand-in for the mod manager's settings drawing: [Draw] fields of an IDrawable and the UI field helpers, as drawn text lines.
using System;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using UnityEngine;

namespace UnityModManagerNet
{
    /// <summary>Marks a settings field that Draw shows under this label; with Min and Max it is a slider.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DrawAttribute : Attribute
    {
        public DrawAttribute(string label)
        {
            Label = label;
        }

        public string Label { get; }

        public double Min { get; set; } = double.MinValue;

        public double Max { get; set; } = double.MaxValue;
    }

    public static class Extensions
    {
        /// <summary>Draws each [Draw] field (bool a toggle, int and float a field or slider), stores what the player
        /// set and calls OnChange when a value changed.</summary>
        public static void Draw<T>(this T instance, UnityModManager.ModEntry mod) where T : class, IDrawable, new()
        {
            bool changed = false;
            foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var draw = field.GetCustomAttribute<DrawAttribute>();
                if (draw == null)
                {
                    continue;
                }
                string kind = draw.Min > double.MinValue && draw.Max < double.MaxValue ? "Slider" : "Field";
                object? old = field.GetValue(instance);
                object? now = old switch
                {
                    bool b => GUILayout.Toggle(b, draw.Label),
                    int i => UnityModManager.UI.Number(kind, draw.Label, i, (int)Math.Max(draw.Min, int.MinValue), (int)Math.Min(draw.Max, int.MaxValue)),
                    float f => UnityModManager.UI.Number(kind, draw.Label, f, (float)Math.Max(draw.Min, float.MinValue), (float)Math.Min(draw.Max, float.MaxValue)),
                    _ => old,
                };
                if (!Equals(now, old))
                {
                    field.SetValue(instance, now);
                    changed = true;
                }
            }
            if (changed)
            {
                instance.OnChange();
            }
        }
    }

    public partial class UnityModManager
    {
        public static class UI
        {
            /// <summary>A labelled number field; true when the player set a new value.</summary>
            public static bool DrawIntField(ref int value, string label)
            {
                int old = value;
                value = Number("Field", label, value, int.MinValue, int.MaxValue);
                return value != old;
            }

            public static bool DrawFloatField(ref float value, string label)
            {
                float old = value;
                value = Number("Field", label, value, float.MinValue, float.MaxValue);
                return value != old;
            }

            /// <summary>The number the player set (parsed with the invariant culture, kept within min..max), else the value given.</summary>
            internal static T Number<T>(string kind, string label, T value, T min, T max) where T : INumber<T>
            {
                string key = DrawnControls.Unique(kind, label);
                if (DrawnControls.TakeValue(key, out string set) && T.TryParse(set, NumberStyles.Float, CultureInfo.InvariantCulture, out T? parsed))
                {
                    value = T.Clamp(parsed, min, max);
                }
                DrawnControls.Add(kind, key, value.ToString(null, CultureInfo.InvariantCulture));
                return value;
            }
        }
    }
}
