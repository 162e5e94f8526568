/*
 * A Harmony postfix on IndustryContext.ReportingMarkForNewCar. When the car's identifier has a
 * non-empty mark list, it replaces the game's result with a random mark from that list. Otherwise
 * it leaves the game's result unchanged.
 */
using System;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;
using UnityEngine;
using HarmonyLib;

namespace SoldaTor;

[HarmonyPatch(typeof(IndustryContext), "ReportingMarkForNewCar")]
public class ReportingMarkForNewCarPatch
{
    static void Postfix(ref TypedContainerItem<CarDefinition> typedContainerItem, ref string __result)
    {
        if (Main.reportingMarks.ContainsKey(typedContainerItem.Identifier) && Main.reportingMarks[typedContainerItem.Identifier].Count > 0)
        {
            // Random.Range with int arguments excludes the maximum, so a list of 3 gives an index
            // of 0, 1 or 2.
            __result = Main.reportingMarks[typedContainerItem.Identifier][UnityEngine.Random.Range(0, Main.reportingMarks[typedContainerItem.Identifier].Count)];
        }            
     }
}
