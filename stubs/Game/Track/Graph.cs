// Stand-in for the game's track graph: the segments of the map, by id, and its nodes (none are made here).
using System.Collections.Generic;

namespace Track
{
    public class TrackNode
    {
    }

    public partial class Graph
    {
        private readonly Dictionary<string, TrackSegment> _segments = new();

        public static Graph Shared { get; set; } = new();

        public IEnumerable<TrackNode> Nodes { get; } = new List<TrackNode>();

        public IEnumerable<TrackSegment> Segments => _segments.Values;

        public void AddSegment(TrackSegment segment) => _segments[segment.id] = segment;
    }
}
