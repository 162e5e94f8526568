// Stand-in for what the engine shows on screen, as text: the controls drawn in the last GUI pass,
// those of the open retained panels, and the player's clicks and values waiting for the next pass.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>One control on screen. A retained control (a panel's) takes input through Input; an
    /// immediate-mode one reads it on the next pass (TakeClick, TakeValue).</summary>
    public record DrawnControl(string Kind, string Text, string? Value, Action<string?>? Input = null)
    {
        public override string ToString() => Value == null ? $"[{Kind}] {Text}" : $"[{Kind}] {Text} = {Value}";
    }

    public static class DrawnControls
    {
        private static readonly List<DrawnControl> Current = new();
        private static readonly Dictionary<string, string?> Pending = new();
        private static readonly Dictionary<(string Kind, string Text), int> Drawn = new();

        /// <summary>The immediate-mode controls of the last GUI pass.</summary>
        public static IReadOnlyList<DrawnControl> LastPass { get; private set; } = new List<DrawnControl>();

        /// <summary>Retained controls (open panels and windows), listed by whoever keeps them.</summary>
        public static readonly List<Func<IEnumerable<DrawnControl>>> RetainedSources = new();

        public static IEnumerable<DrawnControl> Screen => LastPass.Concat(RetainedSources.SelectMany(source => source()));

        public static void BeginPass()
        {
            Current.Clear();
            Drawn.Clear();
        }

        public static IReadOnlyList<DrawnControl> EndPass()
        {
            LastPass = Current.ToList();
            return LastPass;
        }

        public static void Add(string kind, string text, string? value, Action<string?>? input = null) =>
            Current.Add(new DrawnControl(kind, text, value, input));

        /// <summary>The player's click or value for a control on screen, found by its text (exact, else the first containing it).
        /// A retained control takes it at once; an immediate-mode one on its next pass. False when no control has that text.</summary>
        public static bool Input(string text, string? value)
        {
            var controls = Screen.ToList();
            var control = controls.FirstOrDefault(c => c.Text == text) ?? Nth(controls, text) ?? controls.FirstOrDefault(c => c.Text.Contains(text));
            if (control == null)
            {
                return false;
            }
            if (control.Input != null)
            {
                control.Input(value);
            }
            else
            {
                Pending[control.Text] = value;
            }
            return true;
        }

        /// <summary>"text #N": the Nth control of a panel that reads text (immediate-mode ones are numbered when drawn).</summary>
        private static DrawnControl? Nth(List<DrawnControl> controls, string text)
        {
            int mark = text.LastIndexOf(" #", StringComparison.Ordinal);
            return mark > 0 && int.TryParse(text[(mark + 2)..], out int n) && n > 0
                ? controls.Where(c => c.Text == text[..mark]).ElementAtOrDefault(n - 1)
                : null;
        }

        /// <summary>True once when the player clicked the control with this text.</summary>
        public static bool TakeClick(string text) => Pending.Remove(text);

        /// <summary>The value the player set for the control with this text, once.</summary>
        public static bool TakeValue(string text, out string value)
        {
            if (Pending.Remove(text, out var set) && set != null)
            {
                value = set;
                return true;
            }
            value = "";
            return false;
        }

        public static void Reset()
        {
            Current.Clear();
            Drawn.Clear();
            Pending.Clear();
            LastPass = new List<DrawnControl>();
            RetainedSources.Clear();
        }

        /// <summary>The text an immediate-mode control is listed and found under: its own text, with " #n" added when
        /// it is the n-th control of that kind with that text in this pass (so each can be clicked or set).</summary>
        public static string Unique(string kind, string text)
        {
            int count = Drawn.GetValueOrDefault((kind, text)) + 1;
            Drawn[(kind, text)] = count;
            return count == 1 ? text : $"{text} #{count}";
        }

        /// <summary>The text of the last control of this kind drawn in this pass, if any.</summary>
        public static string? LastText(string kind) => Current.LastOrDefault(c => c.Kind == kind)?.Text;
    }
}
