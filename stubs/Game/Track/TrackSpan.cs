// Stand-in for a span of track between two locations on one segment (where a stop's or an interchange's cars stand).
namespace Track
{
    public class TrackSpan
    {
        public TrackSpan(Location lower, Location upper)
        {
            this.lower = lower;
            this.upper = upper;
        }

        public Location lower { get; }

        public Location upper { get; }

        /// <summary>True when the location lies on the span's segment between its ends.</summary>
        public bool Contains(Location location)
        {
            if (location.segment != lower.segment)
            {
                return false;
            }
            float a = lower.DistanceFromA, b = upper.DistanceFromA, at = location.DistanceFromA;
            return at >= System.Math.Min(a, b) - 0.001f && at <= System.Math.Max(a, b) + 0.001f;
        }

        public override string ToString() => $"{lower}..{upper}";
    }
}
