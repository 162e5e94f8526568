// Stand-in for UnityEngine.Random: integer ranges exclude the upper bound, as the engine's do.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : Source.Next(minInclusive, maxExclusive);

        /// <summary>A number from 0 to 1.</summary>
        public static float value => Source.NextSingle();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + Source.NextSingle() * (maxInclusive - minInclusive);
    }
}
