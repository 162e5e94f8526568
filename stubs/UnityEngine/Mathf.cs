// Stand-in for UnityEngine.Mathf: the float helpers the parts call.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
