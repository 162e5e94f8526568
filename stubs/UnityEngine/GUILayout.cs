// Stand-in for Unity's immediate-mode GUI layout: each control drawn is kept as a text line.
namespace UnityEngine
{
    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => DrawnControls.Add("Label", text, null);
    }
}
