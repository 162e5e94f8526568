// Stand-in for what the engine shows on screen: the controls drawn in the last GUI pass, as text.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public record DrawnControl(string Kind, string Text, string? Value)
    {
        public override string ToString() => Value == null ? $"[{Kind}] {Text}" : $"[{Kind}] {Text} = {Value}";
    }

    public static class DrawnControls
    {
        private static readonly List<DrawnControl> Current = new();

        public static IReadOnlyList<DrawnControl> LastPass { get; private set; } = new List<DrawnControl>();

        public static void BeginPass() => Current.Clear();

        public static IReadOnlyList<DrawnControl> EndPass()
        {
            LastPass = Current.ToList();
            return LastPass;
        }

        public static void Add(string kind, string text, string? value) => Current.Add(new DrawnControl(kind, text, value));
    }
}
