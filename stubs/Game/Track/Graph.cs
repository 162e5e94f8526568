// Stand-in for the game's track graph: its nodes and segments, made by the map (none are loaded yet).
using System.Collections.Generic;
using UnityEngine;

namespace Track
{
    public class TrackNode
    {
    }

    public class Graph : MonoBehaviour
    {
        public static Graph? Shared { get; private set; }

        public List<TrackNode> Nodes { get; } = new();

        public List<TrackSegment> Segments { get; } = new();

        private void Awake()
        {
            Shared = this;
        }
    }
}
