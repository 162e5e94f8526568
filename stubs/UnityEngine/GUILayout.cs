// Stand-in for Unity's immediate-mode GUI layout: each control drawn is kept as a text line; layout draws nothing.
using System.Globalization;

namespace UnityEngine
{
    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => DrawnControls.Add("Label", text, null);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text, options);

        public static void Box(string text, params GUILayoutOption[] options) => DrawnControls.Add("Box", text, null);

        /// <summary>True on the pass after the player clicked it.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            string key = DrawnControls.Unique("Button", text);
            DrawnControls.Add("Button", key, null);
            return DrawnControls.TakeClick(key);
        }

        /// <summary>Flips the value on the pass after the player clicked it.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            string key = DrawnControls.Unique("Toggle", text);
            if (DrawnControls.TakeClick(key))
            {
                value = !value;
            }
            DrawnControls.Add("Toggle", key, value ? "On" : "Off");
            return value;
        }

        /// <summary>The value the player set (within the slider's ends), else the value passed in. A slider has no
        /// text of its own: it is listed under the label drawn last before it.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            string key = DrawnControls.Unique("Slider", DrawnControls.LastText("Label") ?? "Slider");
            if (DrawnControls.TakeValue(key, out string set) && float.TryParse(set, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                value = System.Math.Clamp(parsed, System.Math.Min(leftValue, rightValue), System.Math.Max(leftValue, rightValue));
            }
            DrawnControls.Add("Slider", key, value.ToString(CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>The index of the option the player clicked, else the one selected.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            int result = selected;
            var keys = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                keys[i] = DrawnControls.Unique("Toolbar", texts[i]);
                if (DrawnControls.TakeClick(keys[i]) && result == selected)
                {
                    result = i;
                }
            }
            for (int i = 0; i < texts.Length; i++)
            {
                DrawnControls.Add("Toolbar", keys[i], i == result ? "On" : "Off");
            }
            return result;
        }

        /// <summary>Lists the window by its title, draws its contents in this pass and keeps its place.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            DrawnControls.Add("Window", text, null);
            func(id);
            return screenRect;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(string style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static GUILayoutOption Width(float width) => new();

        public static GUILayoutOption Height(float height) => new();

        public static GUILayoutOption ExpandWidth(bool expand) => new();

        public static GUILayoutOption ExpandHeight(bool expand) => new();
    }
}
