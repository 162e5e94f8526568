// Stand-in for the game's track graph, its distances: along the track between two places, segments
// meeting where their ends stand at the same point.
using System.Collections.Generic;
using System.Linq;
using Model.Ops;
using UnityEngine;

namespace Track
{
    /// <summary>A stretch of one segment, in meters from the segment's A end.</summary>
    public readonly struct TrackSpan
    {
        public readonly string segment;
        public readonly float lowerDistance;
        public readonly float upperDistance;

        public TrackSpan(string segment, float lower, float upper)
        {
            this.segment = segment;
            lowerDistance = lower;
            upperDistance = upper;
        }

        public string id => $"{segment}:{lowerDistance}-{upperDistance}";

        public float Length => upperDistance - lowerDistance;

        public Location? lower => Graph.Shared.SegmentForId(segment) is { } s ? new Location(s, lowerDistance, TrackSegment.End.A) : null;

        public Location? upper => Graph.Shared.SegmentForId(segment) is { } s ? new Location(s, upperDistance, TrackSegment.End.A) : null;

        /// <summary>Whether the car's middle stands on this span.</summary>
        public bool Contains(Model.Car car)
        {
            Location a = car.LocationA, b = car.LocationB;
            if (a.segment?.id != segment)
            {
                return false;
            }
            float middle = (a.DistanceFromA + (b.segment == a.segment ? b.DistanceFromA : a.DistanceFromA)) / 2;
            return middle >= lowerDistance && middle <= upperDistance;
        }

        public IEnumerable<TrackSegment> GetSegments() =>
            Graph.Shared.SegmentForId(segment) is { } s ? new[] { s } : Enumerable.Empty<TrackSegment>();
    }

    public partial class Graph
    {
        /// <summary>The shortest distance along the track between the middles of the two places' spans;
        /// false when no track joins them. The second figure is the caller's own and is left as given.</summary>
        public bool TryFindDistance(OpsCarPosition from, OpsCarPosition to, ref float distance, ref float secondary)
        {
            float best = float.PositiveInfinity;
            foreach (var a in from.Spans ?? new TrackSpan[0])
            {
                foreach (var b in to.Spans ?? new TrackSpan[0])
                {
                    best = Mathf.Min(best, Between(a, b));
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            distance = best;
            return true;
        }

        /// <summary>The distance as TryFindDistance finds it; throws when no track joins the places.</summary>
        public float FindDistance(OpsCarPosition from, OpsCarPosition to)
        {
            float distance = 0f, secondary = 0f;
            return TryFindDistance(from, to, ref distance, ref secondary)
                ? distance
                : throw new KeyNotFoundException($"No track between {from.DisplayName} and {to.DisplayName}");
        }

        private float Between(TrackSpan a, TrackSpan b)
        {
            if (!_segments.TryGetValue(a.segment, out var sa) || !_segments.TryGetValue(b.segment, out var sb))
            {
                return float.PositiveInfinity;
            }
            float atA = (a.lowerDistance + a.upperDistance) / 2, atB = (b.lowerDistance + b.upperDistance) / 2;
            if (a.segment == b.segment)
            {
                return Mathf.Abs(atA - atB);
            }
            var fromA = new[] { (sa.A, atA), (sa.B, sa.Length - atA) };
            var fromB = new[] { (sb.A, atB), (sb.B, sb.Length - atB) };
            return fromA.SelectMany(x => fromB.Select(y => x.Item2 + NodeDistance(x.Item1, y.Item1) + y.Item2)).Min();
        }

        /// <summary>Dijkstra over the segments, from one segment end point to another.</summary>
        private float NodeDistance(Vector3 start, Vector3 goal)
        {
            var best = new Dictionary<Vector3, float> { [start] = 0f };
            var open = new HashSet<Vector3> { start };
            while (open.Count > 0)
            {
                var node = open.OrderBy(n => best[n]).First();
                open.Remove(node);
                if (node == goal)
                {
                    return best[node];
                }
                foreach (var segment in _segments.Values)
                {
                    Vector3? next = segment.A == node ? segment.B : segment.B == node ? segment.A : null;
                    if (next is { } reached && best[node] + segment.Length < best.GetValueOrDefault(reached, float.PositiveInfinity))
                    {
                        best[reached] = best[node] + segment.Length;
                        open.Add(reached);
                    }
                }
            }
            return float.PositiveInfinity;
        }
    }
}
