// Stand-in for UnityEngine.Random: integer ranges exclude the upper bound, as the engine's do; float ranges take any value between.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : Source.Next(minInclusive, maxExclusive);

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
    }
}
