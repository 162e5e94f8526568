/*
 * Lets the engineer's destination picker treat a track spot by a loader as a refuel target and
 * routes such orders to the watcher. The postfix on HitLocation replaces a track hit within 2 m of
 * a loader with a hit on a placeholder car whose id is the marker followed by the loader's load
 * id. When SetWaypoint later gets that id as its couple target, the prefix turns it back into the
 * load, clears the id and registers the selected car with rwMB.
 */
using System;
using HarmonyLib;
using Model.Ops;
using Model;
using Track;
using System.Reflection;
using KeyValue.Runtime;
using UI;
using UI.EngineControls;
using Game.Events;
using RollingStock;
using Model.AI;
using UnityEngine;
using Game.Messages;
using Game.State;
using Object = UnityEngine.Object;

namespace VELSANIA;


[HarmonyPatch]
public static class HitLocationPatch
{

    /// <summary>
    /// The method is looked up by name, so it need not be public.
    /// </summary>
    static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(AutoEngineerDestinationPicker), "HitLocation");
    }
    static void Postfix(ref object __result)
    {
        if(__result == null) {
            return;
        }
        var hit = __result;

        var hitType = hit.GetType();
        var hitLocField = hitType.GetField("Location", BindingFlags.Instance | BindingFlags.Public);
        // A missing field throws with the type name instead of reading nothing.
        Location hitLocation = (Location)(hitLocField ?? throw new MissingFieldException(hitType.FullName, "Location")).GetValue(hit);

        var hitCarInfoField = hitType.GetField("CarInfo", BindingFlags.Instance | BindingFlags.Public);
        var hitCarInfo = (hitCarInfoField ?? throw new MissingFieldException(hitType.FullName, "CarInfo")).GetValue(hit);
        Car car = null;
        Car.End end;
        if(hitCarInfo != null) {
            var hitCarInfoType = hitCarInfo.GetType();
            car = (Car)hitCarInfoType.GetField("Item1").GetValue(hitCarInfo);
            end = (Car.End)hitCarInfoType.GetField("Item2").GetValue(hitCarInfo);
        }

        // Hits on real cars are left unchanged.
        if(car != null) {
            return;
        }

        var position = Graph.Shared.GetPosition(hitLocation);

        CarLoadTargetLoader[] loaders = Object.FindObjectsOfType<CarLoadTargetLoader>();
        Location loaderLocation;
        foreach (var loader in loaders)
        {

            var loaderPoint = loader.transform.position;
            loaderPoint = Helpers.WorldTransformer.WorldToGame(loaderPoint);

            // Loaders more than 10 from any track give no location and are skipped.
            if(!Graph.Shared.TryGetLocationFromGamePoint(loaderPoint, 10, out loaderLocation )) {
                continue;
            }


            if (Vector3.Distance(position, Graph.Shared.GetPosition(loaderLocation)) >= 2)
            {
                continue;
            }

            // The id is the marker followed by the load id, which the SetWaypoint prefix splits
            // apart again.
            var placeholderCar = new Car();
            placeholderCar.id = "rwHij" + loader.load.id;
            // The hit is rebuilt with the loader's track location and the placeholder at end A;
            // the first loader in the array within 2 m is used.
            var nHit = Activator.CreateInstance(hitType, new[] { (object)loaderLocation, (object)new ValueTuple<Car, Car.End>(placeholderCar, Car.End.A) });
            __result = nHit;

            return;
        }


    }
}

[HarmonyPatch(typeof(AutoEngineerOrdersHelper), nameof(AutoEngineerOrdersHelper.SetWaypoint))]
static class AutoEngineerOrdersHelperPatch
{
    [HarmonyPrefix]
    public static bool Prefix(Location location, ref string coupleToCarId)

    {
        if (coupleToCarId != null && coupleToCarId.StartsWith("rwHij"))
        {
            // Skips the five characters of the marker to get the load id.
            string loadId = coupleToCarId.Substring(5);
            var load = CarPrototypeLibrary.instance.LoadForId(loadId);
            // The changed id reaches SetWaypoint through ref, so the original gets an empty couple
            // id.
            coupleToCarId = "";
            // add loco to Class that will check if it is in the r.e.f.u.e.l WayBox
            // when in Box, change to Loading mode, and check if Car of Loco at Loader has required load
            // loop until full and switch to Waypoint again
            RefuelWaypoint.rwMB.Shared.AddLocoToWatch(TrainController.Shared.SelectedCar, load);
        }
        // Returning true lets the original SetWaypoint run.
        return true;
    }
}
