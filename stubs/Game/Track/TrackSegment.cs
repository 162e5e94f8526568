// Stand-in for the game's track segment: a straight piece of track between two points (game coordinates).
using UnityEngine;

namespace Track
{
    public class TrackSegment
    {
        public enum End
        {
            A,
            B
        }

        public TrackSegment(string id, Vector3 a, Vector3 b)
        {
            this.id = id;
            A = a;
            B = b;
        }

        public string id { get; }

        public Vector3 A { get; }

        public Vector3 B { get; }

        public float Length => Vector3.Distance(A, B);

        public Vector3 PointAt(End end) => end == End.A ? A : B;

        public TrackNode a => Graph.Shared.NodeAt(A);

        public TrackNode b => Graph.Shared.NodeAt(B);
    }
}
