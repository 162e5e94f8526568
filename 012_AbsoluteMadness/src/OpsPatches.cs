/*
 * Takes over the choice of destination for outbound cars when the plugin is enabled, through
 * Harmony prefixes on OpsController. An empty car goes to a loader that wants empties of its type
 * and has goods no car yet covers. A loaded car goes to an unloader that accepts its load and has
 * room left. Each candidate is weighted by that shortfall or room, one is drawn at random in
 * proportion to its weight, and a waybill priced and timed by the controller is set on the car.
 * When the plugin is disabled or no candidate exists, the original method runs instead.
 */
using System.Collections.Generic;
using Game;
using HarmonyLib;
using Model;
using Model.Ops;
using Track;
using UI.Map;
using UnityEngine;
using CarExtensions = Model.Ops.CarExtensions;

namespace AbsoluteMadness;

[HarmonyPatch(typeof(OpsController))]
public static class OpsPatches
{
    [HarmonyPatch(nameof(OpsController.AddOrderForOutboundEmptyCar))]
    [HarmonyPrefix]
    private static bool PatchEmptyCars(OpsController __instance, IOpsCar car, OpsCarPosition carPosition)
    {
        // Returning true lets the original method run; a missing plugin instance also counts as
        // disabled.
        if (ABPlugin.Shared?.IsEnabled != true)
        {
            return true;
        }
        var destinations = new List<(IndustryComponent, float)>();
        foreach (var industry in __instance.AllIndustries)
        {
            if (industry.ProgressionDisabled) continue;
            foreach (var (industryComponent, context) in industry.EnumerateComponentContexts())
            {
                if (industryComponent is not IndustryLoader loader) continue;
                if (!loader.carTypeFilter.Matches(car.CarType) || !loader.orderEmpties) continue;
                var inStorage = context.QuantityInStorage(loader.load);
                // Arriving counts both open orders and free space in cars already there, so no
                // more empties are sent than the goods fill.
                var arriving = context.QuantityOnOrder(loader.load)
                                  + context.AvailableCapacityInCars(loader.carTypeFilter, loader.load);
                // Loaders whose goods the cars there or on their way already carry are dropped, so
                // every kept weight is strictly positive.
                if (inStorage - arriving <= 0) continue;
                // Weight is the goods still waiting for a car, e.g. stored 30, arriving 20 gives
                // weight 10.
                destinations.Add((industryComponent, inStorage - arriving));
			}
		}
		if (destinations.Count > 0)
		{
            var totalWeight = 0f;
            foreach (var entry in destinations)
            {
                totalWeight += entry.Item2;
            }
            // Weighted draw: p falls in [0, total] and each entry's weight is subtracted until p
            // reaches zero, e.g. weights 10 and 30 with p 25 leaves 15 after the first, then -15,
            // choosing the second.
            var p = Random.Range(0f, totalWeight);
            var i = -1;
            while (p > 0 && i < destinations.Count - 1)
            {
                i += 1;
                p -= destinations[i].Item2;
                if (p <= 0) break;
            }

            // A draw of exactly zero skips the loop, so the first entry is taken; the loop bound
            // also stops on the last entry if rounding leaves p above zero.
            if (i < 0)
            {
                i = 0;
            }
            var destination = destinations[i].Item1;
            var waybill = new Waybill(TimeWeather.Now,
                                      carPosition,
                                      destination,
                                      __instance.PaymentForMove(carPosition, destination, car.WeightInTons),
                                      false,
                                      null,
                                      __instance.CalculateGraceDays(carPosition, destination));

            // The waybill goes on the car looked up by id, and returning false keeps the original
            // method from adding its own order.
            CarExtensions.SetWaybill(TrainController.Shared.CarForId(car.Id), waybill);
            return false;
        }
		// No loader qualified, so the game's own routing handles the car.
		return true;
    }

    [HarmonyPatch(nameof(OpsController.AddOrderForOutboundLoadedCar))]
    [HarmonyPrefix]
    private static bool PatchLoadedCars(OpsController __instance, IOpsCar car, OpsCarPosition carPosition)
    {
        if (ABPlugin.Shared?.IsEnabled != true)
        {
            return true;
        }
		var graph = Graph.Shared;
		var destinations = new List<(IndustryComponent, float)>();
		foreach (var industry in __instance.AllIndustries)
		{
		    if (industry.ProgressionDisabled) continue;
		    foreach (var (industryComponent, context) in industry.EnumerateComponentContexts())
		    {
		        if (industryComponent is not IndustryUnloader unloader) continue;
		        // The car must actually hold more than float.Epsilon of the unloader's load.
		        if (!unloader.carTypeFilter.Matches(car.CarType)
		            || !unloader.orderLoads
		            || car.QuantityOfLoad(unloader.load).Item1 <= float.Epsilon)
		            continue;
		        var inStorage = context.QuantityInStorage(unloader.load);
		        var arriving = context.QuantityOnOrder(unloader.load)
		                       + context.AvailableCapacityInCars(unloader.carTypeFilter, unloader.load);
		        // Unloaders that would be full once stored and arriving goods are counted are
		        // dropped, so every kept weight is positive.
		        if (inStorage + arriving >= unloader.maxStorage) continue;
		        var d = Mathf.Sqrt(graph.FindDistance(carPosition, (OpsCarPosition)industryComponent) / 1000f);
		        // Weight is the room left, e.g. max storage 100, stored 40, arriving 25 gives 35.
		        destinations.Add((industryComponent, unloader.maxStorage - inStorage - arriving));
			}
		}
		// Same weighted random draw as for empty cars.
		if (destinations.Count > 0)
		{
            var totalWeight = 0f;
            foreach (var entry in destinations)
            {
                totalWeight += entry.Item2;
            }
            var p = Random.Range(0f, totalWeight);
            var i = -1;
            while (p > 0 && i < destinations.Count - 1)
            {
                i += 1;
                p -= destinations[i].Item2;
                if (p <= 0) break;
            }

            if (i < 0)
            {
                i = 0;
            }
            var destination = destinations[i].Item1;
            var waybill = new Waybill(TimeWeather.Now,
                                      carPosition,
                                      destination,
                                      __instance.PaymentForMove(carPosition, destination, car.WeightInTons),
                                      false,
                                      null,
                                      __instance.CalculateGraceDays(carPosition, destination));

            CarExtensions.SetWaybill(TrainController.Shared.CarForId(car.Id), waybill);
            return false;
        }
		// No unloader has room, so the original method picks the destination.
		return true;
    }
}
