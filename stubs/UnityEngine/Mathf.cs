// Stand-in for UnityEngine.Mathf: the float helpers the parts call.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Sqrt(float f) => MathF.Sqrt(f);

        public static float Abs(float f) => Math.Abs(f);

        public static float Min(float a, float b) => Math.Min(a, b);
    }
}
