// Stand-in for the game's track graph, its switches: a node where one segment meets two others.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Track
{
    public partial class Graph
    {
        /// <summary>The node at each end point where segments meet; made as segments are looked up.</summary>
        private readonly Dictionary<Vector3, TrackNode> _nodes = new();

        public TrackSegment? SegmentForId(string id) => _segments.TryGetValue(id, out var segment) ? segment : null;

        public TrackNode NodeAt(Vector3 point)
        {
            if (!_nodes.TryGetValue(point, out var node))
            {
                _nodes[point] = node = new TrackNode { id = $"N{_nodes.Count}", Position = point };
            }
            return node;
        }

        private List<TrackSegment> SegmentsAt(TrackNode node) => Segments.Where(s => s.A == node.Position || s.B == node.Position).ToList();

        public TrackNode? NodeForId(string id) => _nodes.Values.FirstOrDefault(node => node.id == id);

        public bool IsSwitch(TrackNode node) => SegmentsAt(node).Count == 3;

        /// <summary>The switch's three segments: the one the other two branch from, then the straighter branch (normal)
        /// and the other (reversed).</summary>
        public void DecodeSwitchAt(TrackNode node, out TrackSegment enter, out TrackSegment normal, out TrackSegment reversed)
        {
            Vector3 Out(TrackSegment s) => (s.A == node.Position ? s.B - s.A : s.A - s.B).normalized;
            var segments = SegmentsAt(node);
            var from = enter = segments.OrderBy(s => segments.Where(t => t != s).Sum(t => Vector3.Dot(Out(s), Out(t)))).First();
            var branches = segments.Where(s => s != from).OrderBy(s => Vector3.Dot(Out(from), Out(s))).ToList();
            normal = branches[0];
            reversed = branches[1];
        }

        public float GetDistanceBetweenClose(Location a, Location b) => Vector3.Distance(a.GetPosition(), b.GetPosition());
    }
}
