// Stand-in for the game's track graph: locations on it, their points, moving along the track (from a
// segment's end onto the segment whose end meets it) and a location's string form read back.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Track
{
    public partial class Graph
    {
        public Vector3 GetPosition(Location location) => location.GetPosition();

        /// <summary>The nearest point of track within the radius of a game point, facing from its segment's A end to B.</summary>
        public bool TryGetLocationFromGamePoint(Vector3 gamePoint, float radius, out Location location)
        {
            location = default;
            float best = radius;
            foreach (var segment in Segments)
            {
                var along = segment.B - segment.A;
                float t = Math.Clamp(Vector3.Dot(gamePoint - segment.A, along) / (segment.Length * segment.Length), 0f, 1f);
                float distance = Vector3.Distance(gamePoint, segment.A + along * t);
                if (distance <= best)
                {
                    best = distance;
                    location = new Location(segment, t * segment.Length, TrackSegment.End.A);
                }
            }
            return location.IsValid;
        }

        /// <summary>Moves along the track the way the location faces (back for a negative distance), keeping its facing;
        /// where the track ends, it stops there. It takes a switch the way it is set; checkSwitchAgainstMovement changes nothing.</summary>
        public Location LocationByMoving(Location location, float distance, bool checkSwitchAgainstMovement = false, bool stopAtEndOfTrack = false)
        {
            if (distance < 0)
            {
                return LocationByMoving(location.Flipped(), -distance, checkSwitchAgainstMovement, stopAtEndOfTrack).Flipped();
            }
            for (int crossed = 0; crossed <= _segments.Count; crossed++)
            {
                float left = location.segment.Length - location.distance;
                var farEnd = location.end == TrackSegment.End.A ? TrackSegment.End.B : TrackSegment.End.A;
                if (distance <= left || SegmentMeeting(location.segment, farEnd) is not { } next)
                {
                    return new Location(location.segment, location.distance + Math.Min(distance, left), location.end);
                }
                distance -= left;
                location = new Location(next.segment, 0, next.end);
            }
            return location;
        }

        /// <summary>The location a waypoint keeps as "segment|distance|end".</summary>
        public Location ResolveLocationString(string locationString)
        {
            string[] parts = locationString.Split('|');
            if (parts.Length != 3 || !_segments.TryGetValue(parts[0], out var segment))
            {
                throw new ArgumentException($"No track location {locationString}");
            }
            return new Location(segment, float.Parse(parts[1], CultureInfo.InvariantCulture), Enum.Parse<TrackSegment.End>(parts[2]));
        }

        /// <summary>How far ahead (the way `from` faces) the point of `to` lies along the track; null when it is not ahead.</summary>
        internal float? DistanceAhead(Location from, Location to)
        {
            float travelled = 0;
            for (int crossed = 0; crossed <= _segments.Count; crossed++)
            {
                if (to.segment == from.segment)
                {
                    float ahead = from.end == TrackSegment.End.A ? to.DistanceFromA - from.distance : from.segment.Length - to.DistanceFromA - from.distance;
                    if (ahead >= -0.001f)
                    {
                        return travelled + Math.Max(ahead, 0);
                    }
                }
                var farEnd = from.end == TrackSegment.End.A ? TrackSegment.End.B : TrackSegment.End.A;
                if (SegmentMeeting(from.segment, farEnd) is not { } next)
                {
                    return null;
                }
                travelled += from.segment.Length - from.distance;
                from = new Location(next.segment, 0, next.end);
            }
            return null;
        }

        /// <summary>The other segment whose end meets this segment's end, and that end; at a switch, the branch it is set
        /// to when coming from its entering segment, else the entering segment.</summary>
        private (TrackSegment segment, TrackSegment.End end)? SegmentMeeting(TrackSegment segment, TrackSegment.End end)
        {
            var point = segment.PointAt(end);
            if (IsSwitch(NodeAt(point)))
            {
                DecodeSwitchAt(NodeAt(point), out var enter, out var normal, out var reversed);
                var next = segment != enter ? enter : NodeAt(point).isThrown ? reversed : normal;
                return (next, next.A == point ? TrackSegment.End.A : TrackSegment.End.B);
            }
            foreach (var other in Segments.Where(s => s != segment))
            {
                foreach (var otherEnd in new[] { TrackSegment.End.A, TrackSegment.End.B })
                {
                    if (Vector3.Distance(other.PointAt(otherEnd), point) < 0.01f)
                    {
                        return (other, otherEnd);
                    }
                }
            }
            return null;
        }
    }
}
