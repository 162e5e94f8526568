/*
 * Skips IndustryContext.ShuffleIfNeeded whenever the plugin is enabled and
 * WhatIsThisBlockedYouAreTalkingAbout is on.
 */
using System.Reflection;
using Game.State;
using HarmonyLib;
using Model;
using Model.Ops;

namespace SomeKindOfMadness;

[HarmonyPatch(typeof(IndustryContext))]
static class PreventNormalBlocking
{
    /// <summary>
    /// Looked up by name with no parameter filter, passing the nested OrderedCar type, resolved
    /// from its full name, as the generic argument.
    /// </summary>
    static MethodBase TargetMethod()
    {
        return AccessTools.Method(
            typeof(IndustryContext),
            "ShuffleIfNeeded",
            null,
            new[] { AccessTools.TypeByName(typeof(IndustryContext).FullName + "+OrderedCar") }
        );
    }

    static bool Prefix()
    {
        return SKOMPlugin.Shared?.IsEnabled != true || SKOMPlugin.Settings?.WhatIsThisBlockedYouAreTalkingAbout != true;
    }
}
