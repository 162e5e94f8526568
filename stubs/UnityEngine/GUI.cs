// Stand-in for Unity's immediate-mode GUI at fixed places: the tint, the skin, labels and windows.
namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; set; } = new();

        public static void Label(Rect position, string text) => DrawnControls.Add("Label", text, null);

        /// <summary>Dragging is the player's mouse; nothing to keep.</summary>
        public static void DragWindow()
        {
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new();
    }

    /// <summary>How a control's text looks: kept as set, shown nowhere.</summary>
    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool richText { get; set; }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter
    }
}
