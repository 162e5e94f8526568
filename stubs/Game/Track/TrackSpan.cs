// Stand-in for a span of track between two locations (where a stop's or an interchange's cars stand): on one segment,
// or from a place on one segment along the track (through the switches that lead there) to a place on another.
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

        private (float distance, System.Collections.Generic.List<TrackSegment> segments)? _route;

        /// <summary>The segments from lower to upper, and how far apart they are along them (the track stays as loaded).</summary>
        private (float distance, System.Collections.Generic.List<TrackSegment> segments) Route => _route ??=
            lower.segment == upper.segment ? (System.Math.Abs(upper.DistanceFromA - lower.DistanceFromA), new() { lower.segment })
            : Graph.Shared.RouteAhead(lower, upper) is { } route ? (route.distance, route.segments)
            : Graph.Shared.RouteAhead(lower.Flipped(), upper) is { } back ? (back.distance, back.segments) : (0, new());

        public float Length => Route.distance;

        public Location lower { get; }

        public Location upper { get; }

        /// <summary>True when the location lies on the span: between its ends on their segments, anywhere on those between.</summary>
        public bool Contains(Location location)
        {
            if (location.segment == null || !Route.segments.Contains(location.segment))
            {
                return false;
            }
            float at = location.DistanceFromA;
            bool Between(Location end, Location other)
            {
                if (other.segment == end.segment)
                {
                    return at >= System.Math.Min(end.DistanceFromA, other.DistanceFromA) - 0.001f && at <= System.Math.Max(end.DistanceFromA, other.DistanceFromA) + 0.001f;
                }
                // The part of the end's segment toward the rest of the span: from the end to the segment's end it leaves by.
                var toward = Graph.Shared.RouteAhead(end, other) != null ? end : end.Flipped();
                return toward.end == TrackSegment.End.A ? at >= end.DistanceFromA - 0.001f : at <= end.DistanceFromA + 0.001f;
            }
            return location.segment == lower.segment ? Between(lower, upper) : location.segment != upper.segment || Between(upper, lower);
        }

        /// <summary>Whether the car's middle stands on this span (the A end for a car across two segments).</summary>
        public bool Contains(Model.Car car)
        {
            Location a = car.LocationA, b = car.LocationB;
            return a.segment != null && Contains(b.segment == a.segment ? new Location(a.segment, (a.DistanceFromA + b.DistanceFromA) / 2, TrackSegment.End.A) : a);
        }

        public System.Collections.Generic.IEnumerable<TrackSegment> GetSegments() => lower.segment == null ? System.Array.Empty<TrackSegment>() : Route.segments;

        public override string ToString() => $"{lower}..{upper}";
    }
}
