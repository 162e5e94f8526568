// Stand-in for the engine's keyboard input: the keys the player holds down.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        LeftShift,
        RightShift,
        LeftControl,
        RightControl
    }

    public static class Input
    {
        /// <summary>The keys held down now.</summary>
        public static HashSet<KeyCode> Held { get; } = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }
}
