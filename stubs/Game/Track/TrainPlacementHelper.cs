// Stand-in for the game's search for room on the track for new cars: the first stretch of track, from a
// track's A end, long enough for the cars and clear of the cars standing on it.
using System.Collections.Generic;
using System.Linq;
using Model;
using Model.Ops;

namespace Track
{
    public static class TrainPlacementHelper
    {
        /// <summary>One placement (the first car's A end, facing the track's B end) for all the cars, or none when no
        /// track has room; no interchange is used.</summary>
        public static IEnumerable<(Location, List<CarDescriptor>)> FindTracksForCars(TrainController trainController, List<CarDescriptor> cars, out Interchange? interchange, OpsController? opsController)
        {
            interchange = null;
            float length = cars.Sum(car => car.DefinitionInfo.Definition.Length);
            foreach (var segment in Graph.Shared.Segments)
            {
                var taken = trainController.Cars
                    .Select(car => new[] { car.LocationA, car.LocationB }.Where(l => l.segment == segment).Select(l => l.DistanceFromA).ToList())
                    .Where(ends => ends.Count > 0)
                    .Select(ends => (From: ends.Min(), To: ends.Max()))
                    .OrderBy(span => span.From);
                float start = 0;
                foreach (var (from, to) in taken)
                {
                    if (from - start >= length)
                    {
                        break;
                    }
                    start = System.Math.Max(start, to);
                }
                if (start + length <= segment.Length)
                {
                    return new[] { (new Location(segment, start + length, TrackSegment.End.A), cars) };
                }
            }
            return Enumerable.Empty<(Location, List<CarDescriptor>)>();
        }
    }
}
