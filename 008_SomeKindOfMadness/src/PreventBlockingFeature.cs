/*
 * When the plugin is enabled and WhatIsThisBlockedYouAreTalkingAbout is on, this replaces the
 * interchange blocking section of the settings panel with a locked label and skips the original
 * builder.
 */
using HarmonyLib;
using UI.Builder;
using UI.CompanyWindow;

namespace SomeKindOfMadness;

[HarmonyPatch(typeof(SettingsPanelBuilder))]
[HarmonyPatch("BuildFeatureInterchangeBlocking")]
static class PreventBlockingFeature
{
    static bool Prefix(UIPanelBuilder builder)
    {
        if (SKOMPlugin.Shared?.IsEnabled != true || SKOMPlugin.Settings?.WhatIsThisBlockedYouAreTalkingAbout != true)
        {
            return true;
        }

        var label = builder.AddLabel("<sprite name=\"Locked\"> <smallcaps>You're not in Minecraft anymore.");
        builder.AddField("Blocking", label);
        return false;
    }
}
