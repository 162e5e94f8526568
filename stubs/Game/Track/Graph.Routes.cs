// Stand-in for the game's track graph, its routes: how far ahead a place lies when the switches on the way may be
// thrown (as the autopilot throws them), and the nearest car ahead of a place.
using System;
using System.Collections.Generic;
using Model;
using UnityEngine;

namespace Track
{
    public partial class Graph
    {
        /// <summary>How far ahead (the way `from` faces) `to` lies, taking either branch of a switch met from its entering
        /// segment, with the switches to set on the way and the segments it runs over; null when the track ahead does not
        /// lead there.</summary>
        internal (float distance, List<(TrackNode node, bool thrown)> switches, List<TrackSegment> segments)? RouteAhead(Location from, Location to, int depth = 0)
        {
            if (to.segment == from.segment)
            {
                float ahead = from.end == TrackSegment.End.A ? to.DistanceFromA - from.distance : from.segment.Length - to.DistanceFromA - from.distance;
                if (ahead >= -0.001f)
                {
                    return (Math.Max(ahead, 0), new(), new() { from.segment });
                }
            }
            var farEnd = from.end == TrackSegment.End.A ? TrackSegment.End.B : TrackSegment.End.A;
            var point = from.segment.PointAt(farEnd);
            var node = NodeAt(point);
            var ways = new List<(TrackSegment segment, bool? thrown)>();
            if (depth > _segments.Count)
            {
                return null;
            }
            if (IsSwitch(node))
            {
                DecodeSwitchAt(node, out var enter, out var normal, out var reversed);
                ways.AddRange(from.segment == enter ? new[] { (normal, (bool?)false), (reversed, true) } : new[] { (enter, (bool?)null) });
            }
            else if (SegmentMeeting(from.segment, farEnd) is { } next)
            {
                ways.Add((next.segment, null));
            }
            float travelled = from.segment.Length - from.distance;
            (float distance, List<(TrackNode node, bool thrown)> switches, List<TrackSegment> segments)? best = null;
            foreach (var (segment, thrown) in ways)
            {
                if (RouteAhead(new Location(segment, 0, segment.A == point ? TrackSegment.End.A : TrackSegment.End.B), to, depth + 1) is { } rest
                    && (best == null || travelled + rest.distance < best.Value.distance))
                {
                    if (thrown is { } value)
                    {
                        rest.switches.Insert(0, (node, value));
                    }
                    rest.segments.Insert(0, from.segment);
                    best = (travelled + rest.distance, rest.switches, rest.segments);
                }
            }
            return best;
        }

        /// <summary>The nearest end of a car other than `own` ahead of `from` (along the track as its switches are set),
        /// looking no further than `within` metres, and how far ahead it is; null when there is none.</summary>
        internal (float distance, Car car)? CarAhead(Location from, ICollection<Car> own, float within)
        {
            (float distance, Car car)? nearest = null;
            var point = from.GetPosition();
            // Ends met to within 5 cm (rounding as cars move) touch.
            const float touching = 0.05f;
            var behind = LocationByMoving(from, -touching, false, true);
            foreach (var car in TrainController.Shared.Cars)
            {
                if (own.Contains(car) || !car.LocationA.IsValid)
                {
                    continue;
                }
                foreach (var end in new[] { car.LocationA, car.LocationB })
                {
                    if (Vector3.Distance(point, end.GetPosition()) <= within + touching && DistanceAhead(behind, end) is { } distance
                        && distance - touching <= within && (nearest == null || distance - touching < nearest.Value.distance))
                    {
                        nearest = (Math.Max(0, distance - touching), car);
                    }
                }
            }
            return nearest;
        }

        /// <summary>How far a place can move ahead before the track ends, up to `distance`.</summary>
        internal float Clear(Location from, float distance) => DistanceAhead(from, LocationByMoving(from, distance, false, true)) ?? 0f;
    }
}
