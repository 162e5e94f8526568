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

        /// <summary>A span of a segment, in meters from its A end.</summary>
        public TrackSpan(string segment, float lower, float upper)
            : this(new Location(Graph.Shared.SegmentForId(segment)!, lower, TrackSegment.End.A), new Location(Graph.Shared.SegmentForId(segment)!, upper, TrackSegment.End.A))
        {
        }

        public string id => $"{lower.segment?.id}:{lower.DistanceFromA}-{upper.DistanceFromA}";

        public float Length => System.Math.Abs(upper.DistanceFromA - lower.DistanceFromA);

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

        /// <summary>Whether the car's middle stands on this span.</summary>
        public bool Contains(Model.Car car)
        {
            Location a = car.LocationA, b = car.LocationB;
            if (a.segment != lower.segment)
            {
                return false;
            }
            var middle = new Location(a.segment!, (a.DistanceFromA + (b.segment == a.segment ? b.DistanceFromA : a.DistanceFromA)) / 2, TrackSegment.End.A);
            return Contains(middle);
        }

        public System.Collections.Generic.IEnumerable<TrackSegment> GetSegments() =>
            lower.segment is { } segment ? new[] { segment } : System.Array.Empty<TrackSegment>();

        public override string ToString() => $"{lower}..{upper}";
    }
}
