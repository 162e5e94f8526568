// Host words for the autopilot: the engine controls' mode and top speed, and the waypoint picker's click.
using System;
using System.Globalization;
using System.Linq;
using Game.Notices;
using Helpers;
using Model;
using Model.AI;
using Track;
using UI;
using UI.EngineControls;
using UnityEngine;

namespace Host
{
    public sealed partial class Session
    {
        private static string OrdersLine(Car locomotive)
        {
            Orders orders = new AutoEngineerPersistence(locomotive.KeyValueObject).Orders;
            return $"{locomotive.DisplayName}: {orders.Mode}, max {orders.MaxSpeedMph} mph, waypoint {(orders.Waypoint?.ToString() is { Length: > 0 } w ? w : "none")}";
        }

        /// <summary>`ai [off|road|yard|waypoint] [mph]`: sets the selected locomotive's autopilot mode and top speed; prints its orders.</summary>
        [HostWord("ai")]
        private static string AutoEngineer(string argument)
        {
            if (TrainController.Shared.SelectedCar is not BaseLocomotive locomotive)
            {
                return "No locomotive selected.";
            }
            var helper = new AutoEngineerOrdersHelper(locomotive, new AutoEngineerPersistence(locomotive.KeyValueObject));
            foreach (string word in argument.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse(word, true, out AutoEngineerMode mode) && !int.TryParse(word, out _))
                {
                    helper.SetOrdersValue(mode);
                }
                else if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mph))
                {
                    helper.SetOrdersValue(maxSpeedMph: mph);
                }
                else
                {
                    return $"Usage: ai [off|road|yard|waypoint] [mph]";
                }
            }
            return OrdersLine(locomotive);
        }

        /// <summary>`pick <track> <metres>` or `pick <car>`: with the waypoint picker, the player clicks that point of
        /// track (metres from its first end) or that car's middle for the selected locomotive; prints its orders.</summary>
        [HostWord("pick")]
        private static string Pick(string argument)
        {
            if (TrainController.Shared.SelectedCar is not BaseLocomotive locomotive)
            {
                return "No locomotive selected.";
            }
            string[] words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Vector3 point;
            if (words.Length == 2 && Graph.Shared.Segments.FirstOrDefault(s => s.id == words[0]) is { } segment
                && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float metres))
            {
                point = new Location(segment, metres, TrackSegment.End.A).GetPosition();
            }
            else if (words.Length == 1 && TrainController.Shared.Cars.FirstOrDefault(c => c.id == words[0] || c.DisplayName == argument) is { LocationA.IsValid: true } car)
            {
                point = (car.LocationA.GetPosition() + car.LocationB.GetPosition()) * 0.5f;
            }
            else
            {
                return "Usage: pick <track> <metres> | pick <car on track>";
            }
            var picker = UnityEngine.Object.FindObjectOfType<AutoEngineerDestinationPicker>()!;
            return picker.Click(locomotive, WorldTransformer.GameToWorld(point)) ? OrdersLine(locomotive) : "Nothing there to pick.";
        }
    }
}
