// Stand-in for the game's track graph: the segments of the map, by id, and its nodes (none are made here).
using System.Collections.Generic;

namespace Track
{
    public class TrackNode
    {
        public string id = "";

        public UnityEngine.Vector3 Position;

        /// <summary>For a switch: whether it is thrown to the reversed branch.</summary>
        public bool isThrown;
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
