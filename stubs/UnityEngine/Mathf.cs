// Stand-in for UnityEngine.Mathf: the float helpers the parts call.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }
}
