/*
 * Harmony prefixes on OpsController that, when the plugin is enabled, try to send outbound empty
 * and loaded cars to an industry on the same map. Each car patch rolls against the settings and
 * gathers candidate components that still have room. It then broadcasts the list through Messenger
 * so recipients can add targets, and hands it to WaybillCar, which picks one by weight and writes
 * a waybill onto the car. An empty list lets the game's original method run. A third prefix clears
 * the origin passed to InterchangeForPosition when Directonless is on.
 */
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.State;
using GalaSoft.MvvmLight.Messaging;
using HarmonyLib;
using Model;
using Model.Ops;
using Model.Ops.Definition;
using Track;
using Track.Search;
using UI.CompanyWindow;
using UnityEngine;

namespace SomeKindOfMadness;

[HarmonyPatch(typeof(OpsController))]
public static class OpsPatches
{
    /// <summary>
    /// The dice roll happens before the enabled check, so skipSKOM is set on every call.
    /// Random.value lies in 0..1, so with InterContractChance 0.25 about three calls in four skip
    /// the search, and at 0 every call skips. A false return leaves the game's original method to
    /// run.
    /// </summary>
    private static bool CanRun(Settings settings, out bool skipSKOM)
    {
        skipSKOM = Random.value >= settings.InterContractChance;
        return SKOMPlugin.Shared?.IsEnabled == true;
    }

    /// <summary>
    /// Common view of the three supported component kinds; each kind fills only one of OrderEmpties
    /// or OrderLoads, and the other stays false.
    /// </summary>
    private struct TargetInformation
    {
        public Load Load;
        public bool OrderEmpties;
        public bool OrderLoads;

        public float MaxStorage;
    }

    /// <summary>
    /// Tests for IndustryLoader, IndustryUnloader and TeleportLoadingIndustry in that order; any
    /// other component gives false with a default info.
    /// </summary>
    private static bool IsValidTarget(IndustryComponent component, out TargetInformation info)
    {
        if (component is IndustryLoader loader)
        {
            info = new TargetInformation
            {
                Load = loader.load,
                OrderEmpties = loader.orderEmpties,
                MaxStorage = loader.maxStorage
            };
            return true;
        }

        if (component is IndustryUnloader unloader)
        {
            info = new TargetInformation
            {
                Load = unloader.load,
                OrderLoads = unloader.orderLoads,
                MaxStorage = unloader.maxStorage
            };
            return true;
        }

        if (component is TeleportLoadingIndustry teleport)
        {
            info = new TargetInformation
            {
                Load = teleport.load,
                OrderEmpties = teleport.orderEmpties,
                MaxStorage = teleport.maxStorage
            };
            return true;
        }

        info = default;
        return false;
    }

    /// <summary>
    /// Returning false skips the game's own order. A candidate must belong to an industry with
    /// progression enabled and an active contract, match the car type, order empties, be under its
    /// fill limit, be reachable in the graph, and lie beyond 200 unless short trips are allowed.
    /// </summary>
    [HarmonyPatch(nameof(OpsController.AddOrderForOutboundEmptyCar))]
    [HarmonyPrefix]
    static bool PatchEmptyCars(OpsController __instance, IOpsCar car, OpsCarPosition carPosition)
    {
        var settings = SKOMPlugin.Settings;
        if (!CanRun(settings, out bool skipSKOM))
        {
            return true;
        }

        var targets = new List<TargetIndustry>();
        if (!skipSKOM)
        {
            var graph = Graph.Shared;

            var fillFactor = settings.IndustryFillFactor;
            var now = TimeWeather.Now;
            var distance = 0f;
            var unusedDistance = 0f;

            foreach (var industry in __instance.AllIndustries)
            {
                bool isWaybilled =
                    !industry.ProgressionDisabled &&
                    Model.Ops.ContractExtensions.HasActiveContract(industry, now);
                if (!isWaybilled)
                {
                    continue;
                }

                foreach (var (component, context) in industry.EnumerateComponentContexts())
                {
                    if (component.ProgressionDisabled)
                    {
                        continue;
                    }

                    if (!component.carTypeFilter.Matches(car.CarType))
                    {
                        continue;
                    }

                    if (!IsValidTarget(component, out var info))
                    {
                        continue;
                    }

                    if (!info.OrderEmpties)
                    {
                        continue;
                    }

                    // Stock counts what is stored, what is on order, and free capacity in cars
                    // already there. Example: MaxStorage 100, fill factor 1, 40 stored and 70 in
                    // transit gives 110 >= 100, so the component is skipped.
                    var loadInTargetLookup = context.QuantityInStorage(info.Load);
                    var loadInTransitLookup = context.QuantityOnOrder(info.Load) + context.AvailableCapacityInCars(component.carTypeFilter, info.Load);
                    if (loadInTargetLookup + loadInTransitLookup >= info.MaxStorage * fillFactor)
                    {
                        continue;
                    }

                    if (!graph.TryFindDistance(carPosition, (OpsCarPosition)component, ref distance, ref unusedDistance))
                    {
                        continue;
                    }

                    if (!settings.AllowShortTrips && distance <= 200f)
                    {
                        continue;
                    }

                    // Weight is the room left against MaxStorage without the fill factor, so above
                    // a factor of 1 it can go negative: MaxStorage 100, factor 2, 80 stored and 50
                    // in transit passes (130 < 200) with weight -30.
                    targets.Add(new TargetIndustry(component, info.MaxStorage - loadInTargetLookup - loadInTransitLookup));
                }
            }
        }

        // Sent even when the roll skipped the search, so recipients can still add targets to this
        // same list before WaybillCar reads it.
        Messenger.Default.Send(new EmptyCarWillBeRouted(car, carPosition, targets));
        return WaybillCar(__instance, car, carPosition, targets);
    }

    /// <summary>
    /// Builds a waybill from now and the start to a weighted random target, sets it on the car and
    /// returns false to skip the original order; with no targets it returns true so the game routes
    /// the car itself.
    /// </summary>
    private static bool WaybillCar(OpsController opsController, IOpsCar car, OpsCarPosition start, List<TargetIndustry> targets)
    {
        if (targets.Count > 0)
        {
            int chosenIndex = -1;
            IndustryComponent destination;
            if (targets.Count > 1)
            {
                var totalWeight = 0f;
                var minWeight = 0f;
                foreach (var target in targets)
                {
                    if (target.Weight < minWeight)
                    {
                        minWeight = target.Weight;
                    }

                    totalWeight += target.Weight;
                }

                // minWeight starts at 0, so only a negative weight causes a shift; adding Count ×
                // |minWeight| keeps the total equal to the sum of the shifted weights.
                if (minWeight < 0)
                {
                    totalWeight -= targets.Count * minWeight;
                }

                // Example: weights 10, -5, 20 shift to 15, 0, 25 with total 40; a draw of 18 drops
                // to 3, stays at 3, then falls below zero, choosing index 2. The entry at the
                // minimum gets a zero share.
                var throw_ = UnityEngine.Random.Range(0f, totalWeight);
                while (throw_ >= 0f)
                {
                    chosenIndex += 1;
                    if (chosenIndex >= targets.Count)
                    {
                        break;
                    }

                    throw_ -= targets[chosenIndex].Weight - minWeight;
                    if (throw_ <= 0)
                    {
                        break;
                    }
                }

                // Covers float rounding that leaves the draw above zero after the last target.
                if (chosenIndex >= targets.Count)
                {
                    chosenIndex = targets.Count - 1;
                }
            }
            else
            {
                chosenIndex = 0;
            }

            destination = targets[chosenIndex].Component;

            var now = TimeWeather.Now;
            var origin = (OpsCarPosition?)start;
            var to = (OpsCarPosition)destination;
            // ?? binds looser than *, so the multiplier scales only the computed distance payment,
            // never a proposed payout.
            var payout = Mathf.RoundToInt(targets[chosenIndex].ProposedPayout ?? opsController.PaymentForMove(start, destination, car.WeightInTons) * SKOMPlugin.Settings.PaymentMultiplier);
            var overcharge = false;
            var graceDays = targets[chosenIndex].ProposedGraceDays ?? opsController.CalculateGraceDays(start, destination);
            var waybill = new Waybill(
                now,
                origin,
                to,
                payout,
                overcharge,
                null,
                graceDays
            );
            TrainController.Shared.CarForId(car.Id).SetWaybill(waybill);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same search as the empty-car patch, except that targets must order loads and the car must
    /// carry some of the component's load.
    /// </summary>
    [HarmonyPatch(nameof(OpsController.AddOrderForOutboundLoadedCar))]
    [HarmonyPrefix]
    static bool PatchLoadedCars(OpsController __instance, IOpsCar car, OpsCarPosition carPosition)
    {
        var settings = SKOMPlugin.Settings;
        if (!CanRun(settings, out bool skipSKOM))
        {
            return true;
        }

        var targets = new List<TargetIndustry>();
        if (!skipSKOM)
        {
            var fillFactor = settings.IndustryFillFactor;
            var graph = Graph.Shared;

            var now = TimeWeather.Now;
            var distance = 0f;
            var unusedDistance = 0f;
            foreach (var industry in __instance.AllIndustries)
            {
                bool isWaybilled =
                    !industry.ProgressionDisabled &&
                    Model.Ops.ContractExtensions.HasActiveContract(industry, now);
                if (!isWaybilled)
                {
                    continue;
                }

                foreach (var (component, context) in industry.EnumerateComponentContexts())
                {
                    if (component.ProgressionDisabled)
                    {
                        continue;
                    }

                    if (!component.carTypeFilter.Matches(car.CarType))
                    {
                        continue;
                    }

                    if (!IsValidTarget(component, out var info))
                    {
                        continue;
                    }

                    if (!info.OrderLoads)
                    {
                        continue;
                    }

                    // A quantity at or below float.Epsilon counts as not carrying this load.
                    if (car.QuantityOfLoad(info.Load).quantity <= float.Epsilon)
                    {
                        continue;
                    }

                    var loadInTargetLookup = context.QuantityInStorage(info.Load);
                    var loadInTransitLookup = context.QuantityOnOrder(info.Load) + context.AvailableCapacityInCars(component.carTypeFilter, info.Load);
                    if (loadInTargetLookup + loadInTransitLookup >= info.MaxStorage * fillFactor)
                    {
                        continue;
                    }

                    if (!graph.TryFindDistance(carPosition, (OpsCarPosition)component, ref distance, ref unusedDistance))
                    {
                        continue;
                    }

                    if (!settings.AllowShortTrips && distance <= 200f)
                    {
                        continue;
                    }

                    targets.Add(new TargetIndustry(component, info.MaxStorage - loadInTargetLookup - loadInTransitLookup));
                }
            }
        }

        Messenger.Default.Send(new LoadedCarWillBeRouted(car, carPosition, targets));
        return WaybillCar(__instance, car, carPosition, targets);
    }

    /// <summary>
    /// Void prefix: the original always runs, with a null origin when the plugin and Directonless
    /// are both on.
    /// </summary>
    [HarmonyPatch(nameof(OpsController.InterchangeForPosition))]
    [HarmonyPrefix]
    static void RemoveDestination(ref OpsCarPosition? origin)
    {
        if (SKOMPlugin.Shared?.IsEnabled == true && SKOMPlugin.Settings?.Directonless == true)
        {
            origin = null;
        }
    }
}
