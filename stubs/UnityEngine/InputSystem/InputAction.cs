// Stand-in for the input system's action: a key binding path such as "<Keyboard>/f11", enabled or not, and its
// performed callbacks; the host's key press performs every enabled action bound to that key.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private static readonly List<InputAction> Enabled = new();

        public InputAction(string? name = null, string? binding = null)
        {
            this.binding = binding ?? "";
        }

        public string binding { get; }

        public bool enabled => Enabled.Contains(this);

        public event Action<CallbackContext>? performed;

        public void Enable()
        {
            if (!Enabled.Contains(this))
            {
                Enabled.Add(this);
            }
        }

        public void Disable() => Enabled.Remove(this);

        /// <summary>The player presses a key, named as bound ("&lt;Keyboard&gt;/f11") or by its last part ("f11");
        /// the number of actions performed. A callback that throws is logged, as in the engine.</summary>
        public static int Press(string key)
        {
            var bound = Enabled.Where(a => a.binding == key || a.binding.EndsWith("/" + key, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var action in bound)
            {
                try
                {
                    action.performed?.Invoke(new CallbackContext());
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
            return bound.Count;
        }

        internal static void Reset() => Enabled.Clear();

        public readonly struct CallbackContext
        {
        }
    }
}
