// Host words for operations: the passenger stops as the station agent shows them, and what inspect tells
// of a car's passengers and waybill.
using System.Collections.Generic;
using System.Linq;
using Model;
using Model.Ops;
using UnityEngine;

namespace Host
{
    public sealed partial class Session
    {
        /// <summary>Each passenger stop: milepost, fares taken, the passenger cars standing there and who waits.</summary>
        [HostWord("stops")]
        private static string Stops(string _) => string.Join("\n", PassengerStop.FindAll().Select(stop =>
            $"{stop.name} ({stop.identifier}), mile {stop.milepost}, fares {stop.Revenue}, cars " +
            $"[{string.Join(", ", TrainController.Shared.Cars.Where(c => c.GetPassengerMarker() != null && stop.span.Contains(c.LocationA)).Select(c => c.id))}]" +
            string.Concat(stop.Waiting.Select(g => $"\n  waiting {g}"))));

        /// <summary>What inspect adds for a car: its passengers and its waybill.</summary>
        private static IEnumerable<string> OpsLines(Car car)
        {
            if (car.GetPassengerMarker() is { } marker)
            {
                yield return $"passengers {marker.TotalPassengers}/{car.Definition.Seats} to [{string.Join(", ", marker.Destinations)}]" +
                             string.Concat(marker.Groups.Select(g => $"\n  riding {g}"));
            }
            if (car.Waybill is { } waybill)
            {
                yield return $"waybill {waybill}";
            }
        }
    }
}
