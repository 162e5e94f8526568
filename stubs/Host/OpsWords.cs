// Host words for operations: the passenger stops, the industries by area, the cars' waybills and loads, the
// company window (locations; settings), joining another's game, and what inspect tells of a car's passengers and waybill.
using System.Collections.Generic;
using System.Linq;
using Game.State;
using KeyValue.Runtime;
using Model;
using Model.Ops;
using UI.Builder;
using UI.Common;
using UI.CompanyWindow;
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

        /// <summary>Each area's industries: contract, last service by the interchanges, key values, and each component
        /// (interchange or loader) with its tracks and the orders it has still to fill.</summary>
        [HostWord("industries")]
        private static string Industries(string _) => string.Join("\n", OpsController.Shared.Areas.SelectMany(area =>
            area.GetComponentsInChildren<Industry>().Select(industry =>
                $"{area.identifier}/{industry.identifier} ({industry.name}): contract {(industry.usesContract ? industry.Contract?.Tier.ToString() ?? "none" : "not used")}, " +
                $"last served {industry.Storage.InterchangeLastServiced?.ToString() ?? "never"}" +
                string.Concat(industry.GetComponent<KeyValueObject>()!.Dictionary.Select(pair => $"\n  key {pair.Key} = {pair.Value}")) +
                string.Concat(industry.Components.Select(component => "\n  " + Describe(component))))));

        private static string Describe(IndustryComponent component) => component switch
        {
            Interchange i => $"interchange {i.Identifier} \"{i.DisplayName}\" {i.reportingMark}, tracks [{string.Join(", ", i.trackSpans.AsEnumerable())}], " +
                             $"orders [{string.Join(", ", i.PendingOrders.Select(o => $"{o.Count} {o.Filter} {o.Load?.id ?? "empty"} for {o.Destination.Identifier}"))}]",
            IndustryLoader l => $"loader {l.subIdentifier} {l.carTypeFilter} {l.load?.id ?? "no load"}, empties {l.orderEmpties}, away-loaded {l.orderAwayLoaded}, " +
                                $"tracks [{string.Join(", ", l.trackSpans.AsEnumerable())}]",
            _ => component.GetType().Name
        };

        /// <summary>Opens the company window on its locations: the industries by area; a click on one shows it in detail.</summary>
        [HostWord("company")]
        private string Company(string _)
        {
            OpenCarWindow("Company");
            var window = _carWindow!.AddComponent<Window>();
            window.Title = "Company";
            WindowCreatorHelper.Shared.PopulateWindow(window, new LocationsPanelBuilder().Build);
            window.ShowWindow();
            return Screen("");
        }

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
                yield return $"waybill created {waybill.Created}, pays {waybill.PaymentOnArrival}, grace {waybill.GraceDays} days";
            }
        }

        private UIPanel? _openWindow;

        /// <summary>Each car with ops state: where it stands, what it holds and its waybill.</summary>
        [HostWord("waybills")]
        private static string Waybills(string _) => string.Join("\n", TrainController.Shared.Cars
            .Select(car => (car, ops: OpsController.Shared.OpsCarFor(car)))
            .Where(c => c.ops.Position != null || c.ops.Waybill != null)
            .Select(c => $"{c.car.id} {c.car.DisplayName} at {c.ops.Position?.DisplayName ?? "-"}, "
                         + (c.ops.Quantity > 0f ? $"{c.ops.Quantity} {c.ops.Load}" : "empty")
                         + (c.ops.Waybill == null ? "" : $", waybill {c.ops.Waybill}")));

        /// <summary>Opens a game window: "company" is the company window's settings.</summary>
        [HostWord("window")]
        private string OpenWindow(string name)
        {
            if (name != "company")
            {
                return $"No window {name}.";
            }
            Close("");
            _openWindow = new UIPanel(new SettingsPanelBuilder().Build);
            return Screen("");
        }

        /// <summary>The player is in another's game: not the host.</summary>
        [HostWord("join")]
        private static string Join(string _)
        {
            StateManager.IsHost = false;
            return "Joined as a guest (not the host).";
        }
    }
}
