using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts.Common
{
    /// <summary>
    /// IMGUI buttons bound to a bool key: a click flips the key, and the button is tinted by the
    /// key's state (GUI.color is put back to white after each).
    /// </summary>
    public static class GUIButtonHelpers
    {
        /// <summary>Tinted with color while the key equals value.</summary>
        public static void RenderColoredButton(KeyValueObject keyValueObject, string text, string key, bool value, Color color, int width)
        {
            bool on = keyValueObject[key].BoolValue == value;
            Render(keyValueObject, text, key, on ? color : Color.white, width);
        }

        /// <summary>Tinted with onColor while the key differs from value (the switch reads on when its key is off), else offColor.</summary>
        public static void RenderInvertedColoredButton(KeyValueObject keyValueObject, string text, string key, bool value, Color onColor, Color offColor)
        {
            bool on = keyValueObject[key].BoolValue != value;
            Render(keyValueObject, text, key, on ? onColor : offColor, 150);
        }

        /// <summary>Tinted with onColor while the key equals value, else offColor.</summary>
        public static void RenderTwoColorButton(KeyValueObject keyValueObject, string text, string key, bool value, Color offColor, Color onColor)
        {
            bool on = keyValueObject[key].BoolValue == value;
            Render(keyValueObject, text, key, on ? onColor : offColor, 150);
        }

        /// <summary>A toggle for whether the lights of this group cast shadows, kept in the bool key.</summary>
        public static void DrawLightShadowControl(KeyValueObject keyValueObject, string key)
        {
            bool shadows = keyValueObject[key].BoolValue;
            bool set = GUILayout.Toggle(shadows, "Cast Shadows");
            if (set != shadows)
            {
                keyValueObject.Set(key, set, SetValueOrigin.User);
            }
        }

        private static void Render(KeyValueObject keyValueObject, string text, string key, Color tint, int width)
        {
            GUI.color = tint;
            if (GUILayout.Button(text, GUILayout.Width(width)))
            {
                keyValueObject.Set(key, !keyValueObject[key].BoolValue, SetValueOrigin.User);
            }
            GUI.color = Color.white;
        }
    }
}
