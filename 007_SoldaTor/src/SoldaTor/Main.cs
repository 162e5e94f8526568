/*
 * Runs at mod start-up: it applies every Harmony patch in this assembly, then looks for
 * CustomReportingMarks/ReportingMarks.json in each loaded mod's folder. It merges every JSON array
 * it finds into the shared reportingMarks dictionary, keyed by identifier. The new-car patch reads
 * that dictionary. If any step throws, the error is logged, this mod's patches are removed, and
 * loading reports failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Model;
using UnityEngine;
using UnityModManagerNet;
using Newtonsoft.Json;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;

namespace SoldaTor;

public static class Main
{
    public static bool enabled;
    /// <summary>
    /// Duplicate marks are kept in each list, so a mark listed twice is twice as likely to be
    /// picked.
    /// </summary>
    public static Dictionary<string, List<string>> reportingMarks = new Dictionary<string, List<string>>();

    /// <summary>
    /// This is a relative path, joined with each mod's own folder below.
    /// </summary>
    public static string JsonLocation = Path.Combine("CustomReportingMarks", "ReportingMarks.json");

    private static bool Load(UnityModManager.ModEntry modEntry)
    {
        Harmony? harmony = null;
        modEntry.OnGUI = OnGUI;
        modEntry.OnSaveGUI = OnSaveGUI;
        modEntry.OnToggle = OnToggle;
        try
        {
            // Using the mod id as the Harmony id lets UnpatchAll remove only this mod's patches.
            harmony = new Harmony(modEntry.Info.Id);
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            List<string> jsons = new List<string>();
            foreach (UnityModManager.ModEntry loadedMod in UnityModManager.modEntries)
            {
                string path = Path.Combine(loadedMod.Path, JsonLocation);
                if (File.Exists(path))
                {
                    jsons.Add(path);
                }
            }

            foreach (string path in jsons)
            {
                using (StreamReader file = new StreamReader(path))
                {
                    // If the file holds a JSON null, this throws. Later files are then skipped and
                    // the whole mod fails to load.
                    foreach (ReportingMarkJson decodedValue in JsonConvert.DeserializeObject<ReportingMarkJson[]>(file.ReadToEnd()) ?? throw new Exception("Error while loading reporting marks json"))
                    {
                        if (reportingMarks.ContainsKey(decodedValue.identifier))
                        {
                            // An identifier that repeats, across files or within one file, appends
                            // its marks instead of replacing them.
                            reportingMarks[decodedValue.identifier].AddRange(decodedValue.reportingMarks);
                        }
                        else
                        {
                            reportingMarks.Add(decodedValue.identifier, decodedValue.reportingMarks.ToList());
                        }
                    }
                }
            }

        }
        catch (Exception ex)
        {
            modEntry.Logger.LogException($"Failed to load {modEntry.Info.DisplayName}:", ex);
            // harmony is still null if the constructor threw. Entries merged before the failure
            // stay in reportingMarks.
            harmony?.UnpatchAll(modEntry.Info.Id);
            return false;
        }

        return true;
    }

    private static void OnGUI(UnityModManager.ModEntry modEntry)
    {
        GUILayout.Label("Hello World!");
    }

    private static void OnSaveGUI(UnityModManager.ModEntry modEntry)
    {
    }

    private static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
    {
        // Stores the toggle state; returning true accepts the toggle.
        enabled = value;
        return true;
    }

}
