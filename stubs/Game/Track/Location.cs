// Stand-in for the game's track location: a point on a segment, `distance` metres from its `end`,
// facing away from that end. Its string form "segment|distance|end" is what waypoints keep.
using System.Globalization;
using UnityEngine;

namespace Track
{
    public readonly struct Location
    {
        public readonly TrackSegment segment;
        public readonly float distance;
        public readonly TrackSegment.End end;

        public Location(TrackSegment segment, float distance, TrackSegment.End end)
        {
            this.segment = segment;
            this.distance = distance;
            this.end = end;
        }

        public float Distance => distance;

        /// <summary>False for the default location, on no segment (a car that stands on no track).</summary>
        public bool IsValid => segment != null;

        internal float DistanceFromA => end == TrackSegment.End.A ? distance : segment.Length - distance;

        /// <summary>The same point, facing the other way.</summary>
        public Location Flipped() => new(segment, segment.Length - distance, end == TrackSegment.End.A ? TrackSegment.End.B : TrackSegment.End.A);

        public Vector3 GetPosition() => segment.A + (segment.B - segment.A) * (DistanceFromA / segment.Length);

        /// <summary>The rotation facing the way this location faces.</summary>
        public Quaternion GetRotation() => Quaternion.LookRotation(end == TrackSegment.End.A ? segment.B - segment.A : segment.A - segment.B);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}|{1:0.###}|{2}", segment?.id, distance, end);
    }
}
