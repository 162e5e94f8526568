/*
 * Extension methods that read UIPanelBuilder's private _container and _assets fields through
 * Harmony's AccessTools.
 */
using HarmonyLib;
using UI.Builder;
using UnityEngine;

public static class UIPanelBuilderExtensions
{
    public static RectTransform Container(this UIPanelBuilder builder)
    {
        // The field is looked up on every call, and the as cast yields null if the value is not a
        // RectTransform.
        return AccessTools.Field(typeof(UIPanelBuilder), "_container").GetValue(builder) as RectTransform;
    }

    public static UIBuilderAssets Assets(this UIPanelBuilder builder)
    {
        return AccessTools.Field(typeof(UIPanelBuilder), "_assets").GetValue(builder) as UIBuilderAssets;
    }
}
