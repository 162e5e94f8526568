// Stand-in for the game's track graph: segments between nodes, and the distance along the track between two places.
using System.Collections.Generic;
using System.Linq;
using Model.Ops;
using UnityEngine;

namespace Track
{
    /// <summary>A stretch of one segment, in meters from the segment's first node.</summary>
    public readonly struct TrackSpan
    {
        public readonly string segment;
        public readonly float lower;
        public readonly float upper;

        public TrackSpan(string segment, float lower, float upper)
        {
            this.segment = segment;
            this.lower = lower;
            this.upper = upper;
        }
    }

    public class Graph : MonoBehaviour
    {
        private readonly Dictionary<string, (string From, string To, float Length)> _segments = new();

        public static Graph Shared { get; private set; } = null!;

        private void Awake()
        {
            Shared = this;
        }

        /// <summary>Lays a segment between two nodes (the host does this from the world's tracks).</summary>
        public void AddSegment(string id, string from, string to, float length) => _segments[id] = (from, to, length);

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
            float atA = (a.lower + a.upper) / 2, atB = (b.lower + b.upper) / 2;
            if (a.segment == b.segment)
            {
                return Mathf.Abs(atA - atB);
            }
            var fromA = new[] { (sa.From, atA), (sa.To, sa.Length - atA) };
            var fromB = new[] { (sb.From, atB), (sb.To, sb.Length - atB) };
            return fromA.SelectMany(x => fromB.Select(y => x.Item2 + NodeDistance(x.Item1, y.Item1) + y.Item2)).Min();
        }

        /// <summary>Dijkstra over the segments.</summary>
        private float NodeDistance(string start, string goal)
        {
            var best = new Dictionary<string, float> { [start] = 0f };
            var open = new HashSet<string> { start };
            while (open.Count > 0)
            {
                string node = open.OrderBy(n => best[n]).First();
                open.Remove(node);
                if (node == goal)
                {
                    return best[node];
                }
                foreach (var (from, to, length) in _segments.Values)
                {
                    string? next = from == node ? to : to == node ? from : null;
                    if (next != null && best[node] + length < best.GetValueOrDefault(next, float.PositiveInfinity))
                    {
                        best[next] = best[node] + length;
                        open.Add(next);
                    }
                }
            }
            return float.PositiveInfinity;
        }
    }
}
