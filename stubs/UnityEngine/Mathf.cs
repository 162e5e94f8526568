// Stand-in for UnityEngine.Mathf: the float helpers the parts call.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI;

        public const float Deg2Rad = MathF.PI / 180f;

        public const float Rad2Deg = 180f / MathF.PI;

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static float Floor(float f) => MathF.Floor(f);

        public static float Ceil(float f) => MathF.Ceiling(f);

        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);

        public static float Abs(float f) => Math.Abs(f);

        public static int Abs(int value) => Math.Abs(value);

        /// <summary>1 for zero and above, -1 below, as the engine's.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Sin(float f) => MathF.Sin(f);

        public static float Cos(float f) => MathF.Cos(f);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);

        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Sqrt(float f) => MathF.Sqrt(f);
    }
}
