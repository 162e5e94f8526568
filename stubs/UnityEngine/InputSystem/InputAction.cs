// Stand-in for the input system's action: a key binding path such as "<Keyboard>/f11", enabled or not, and its
// performed callbacks.
using System;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public InputAction(string? name = null, string? binding = null)
        {
            this.binding = binding ?? "";
        }

        public string binding { get; }

        public bool enabled { get; private set; }

        public event Action<CallbackContext>? performed;

        public void Enable() => enabled = true;

        public void Disable() => enabled = false;

        public readonly struct CallbackContext
        {
        }
    }
}
