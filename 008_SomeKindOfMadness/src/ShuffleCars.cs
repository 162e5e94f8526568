/*
 * Shuffles a list of car descriptors in place with a Fisher–Yates pass driven by one shared
 * System.Random; SortCars returns the same list it was given.
 */
using System.Collections.Generic;
using Game.State;
using HarmonyLib;
using Model;
using Model.Ops;

namespace SomeKindOfMadness;

[HarmonyPatch(typeof(IndustryContext))]
static class ShuffleCars
{
    static List<CarDescriptor> SortCars(List<CarDescriptor> cars)
    {
        Shuffle(cars);
        return cars;
    }

    static void Shuffle<T>(List<T> items)
    {
        var n = items.Count;
        while (n > 1)
        {
            n--;
            // k runs from 0 to n inclusive, so an item may stay put, which keeps every ordering
            // equally likely.
            var k = rng.Next(n + 1);
            (items[k], items[n]) = (items[n], items[k]);
        }
    }

    private static System.Random rng = new System.Random();
}
