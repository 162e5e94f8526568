/*
 * Makes station icons on the map clickable and keeps the chosen station's cached freight car list
 * fresh while its window is open. After each map rebuild, unclaimed icons named after a station's
 * area get a larger collider and a click handler. A click stores the agent in activeAgent,
 * activates it and attaches an AgentUpdater that refreshes every five seconds. When the window
 * closes, the updater is destroyed and activeAgent is cleared.
 */
using HarmonyLib;
using Model;
using Model.Ops;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using UI.Common;
using UI.Map;
using UI.StationWindow;
using UnityEngine;

namespace ForYourConvenience;

[HarmonyPatch]
static class ExtendMapIcons
{
    static ILogger logger = Log.ForContext(typeof(ExtendMapIcons));

    /// <summary>
    /// Shared by the click handler, the window hooks and the updater; it is null when no map
    /// selection is open.
    /// </summary>
    static StationAgent? activeAgent;

    /// <summary>
    /// Harmony replaces this empty body with a copy of the game's private method, so it can be
    /// called directly.
    /// </summary>
    [HarmonyReversePatch]
    [HarmonyPatch(typeof(StationAgent), "UpdateCachedFreightCarList")]
    static void UpdateCachedFreightCarList(StationAgent __instance) { }

    class AgentUpdater : MonoBehaviour
    {
        float nextUpdate = 0;
        private void Update()
        {
            if (Time.realtimeSinceStartup >= nextUpdate && activeAgent != null)
            {
                // Real time keeps the five-second interval even when game time is paused or
                // scaled.
                nextUpdate = Time.realtimeSinceStartup + 5;
                UpdateCachedFreightCarList(activeAgent);
            }
        }
    }

    static void SelectAgent(StationAgent agent)
    {
        // This removes the previous agent's updater first, so only one refresh loop runs.
        if (activeAgent != null && activeAgent.TryGetComponent<AgentUpdater>(out var staleUpdater))
        {
            logger.Debug("Destroying stale updater");
            Object.Destroy(staleUpdater);
        }
        activeAgent = agent;
        agent.Activate(new PickableActivateEvent() { Activation = PickableActivation.Primary });
        agent.gameObject.AddComponent<AgentUpdater>();
    }

    [HarmonyPatch(typeof(StationWindow), "Show")]
    [HarmonyPostfix]
    static void PatchWindow(Window ____window)
    {
        // Windows opened without a map click leave activeAgent null and get no close listener.
        if (activeAgent != null)
        {
            // Ensure there's only one listener. So hackyyy
            ____window.OnShownDidChange -= OnWindowDidClose;
            ____window.OnShownDidChange += OnWindowDidClose;
        }
    }
    static void OnWindowDidClose(bool isOpen)
    {
        if (!isOpen && activeAgent != null)
        {
            var updater = activeAgent.GetComponent<AgentUpdater>();
            if (updater != null)
            {
                logger.Debug("Window did close; kill updater");
                Object.Destroy(updater);
            }
            logger.Debug("Window did close");
            activeAgent = null;
        }
    }

    [HarmonyPatch(typeof(MapBuilder), "Rebuild")]
    [HarmonyPostfix]
    static void PatchMapRebuilder(HashSet<MapIcon> ____mapIcons)
    {
        if (!(FYCPlugin.Shared?.IsEnabled ?? false) || ____mapIcons == null) return;    
        var area = AccessTools.FieldRefAccess<StationAgent, Area>("area");
        var agents = Object.FindObjectsByType<StationAgent>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .ToDictionary(p => area(p).name, System.StringComparer.OrdinalIgnoreCase);
        foreach (var item in ____mapIcons)
        {
            // Icons that already have an action are skipped, so later rebuilds do not reassign
            // them.
            if (item.OnClick != null) continue;
            var index = item.name.IndexOf(" Station");
            if (index == -1) continue;
            // An icon named "Elm Station" is looked up as "Elm".
            if (agents.TryGetValue(item.name.Substring(0, index), out var agent))
            {
                var collider = item.GetComponentInChildren<SphereCollider>();
                collider.radius = 50;
                collider.enabled = true;
                collider.gameObject.SetActive(true);
                item.OnClick = () => SelectAgent(agent);
            }
        }
    }
}
