// Stand-in for UnityEngine.Random: integer ranges exclude the upper bound, as the engine's do; float ranges include it.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : Source.Next(minInclusive, maxExclusive);

        /// <summary>A number from 0 to 1.</summary>
        public static float value => Source.NextSingle();

        /// <summary>A float from min up to max (both included).</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
    }
}
