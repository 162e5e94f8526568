/*
 * Adds a yard-sorting panel to an industry. The player picks a locomotive, a default destination
 * and, per area, industry or industry track, which of the industry's other track-bearing
 * components cars bound there should go to. Awake sets up the version object and the storage
 * helper first. The area, industry and track lists and the dropdown option lists are built the
 * first time the panel is drawn. Dropdown choices are stored as integers through Storage, and
 * spanForCar decodes a car's destination into a SpanList index with the same encoding. Start and
 * Stop switch Mode and call StartPr and StopPr, which are empty hooks for subclasses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Events;
using Game.Messages;
using KeyValue.Runtime;
using Model;
using Model.AI;
using Model.Ops;
using Model.Ops.Timetable;
using Network;
using Serilog;
using StrangeCustoms.Tracks;
using StrangeCustoms.Tracks.Industries;
using TMPro;
using Track;
using UI.Builder;
using UI.Common;
using UI.EngineControls;
using UnityEngine;

namespace Model.Ops;

internal abstract class YardComponent : IndustryComponent, ICustomIndustryComponent
{
    /// <summary>
    /// Key-value object added to this GameObject in Awake; the storage helper is built on it.
    /// </summary>
    private IKeyValueObject _keyValueObject;
    public Serilog.ILogger logger = Log.ForContext(typeof(YardComponent));
    /// <summary>
    /// Options for the area and industry dropdowns: 0 is Default, 1 is Different (choose per
    /// industry or per track), and any n of 2 or more selects SpanList[n - 2].
    /// </summary>
    public List<string> SpanListAreaIndustry = new List<string>() { };
    /// <summary>
    /// Options for the per-track dropdowns: 0 is Default and any n of 1 or more selects SpanList[n
    /// - 1].
    /// </summary>
    public List<string> SpanListTrack = new List<string>() { };
    /// <summary>
    /// Options for the default-track dropdown, one per other component, so a chosen index is also
    /// the SpanList index.
    /// </summary>
    public List<string> SpanListDefault = new List<string>() { };
    /// <summary>
    /// First track span of each other component of this industry that has spans, in the same order
    /// as the names added to the three option lists.
    /// </summary>
    public List<TrackSpan> SpanList = new List<TrackSpan> { };
    /// <summary>
    /// Version object set up from version in Awake and handed to the storage helper.
    /// </summary>
    public YSV ver;
    public List<Area> areaList;
    /// <summary>
    /// Industries of each area, indexed in parallel with areaList.
    /// </summary>
    public List<List<Industry>> industryList;
    /// <summary>
    /// For each area and industry, one displayable per track grouping: the one whose spans add up
    /// to the greatest length.
    /// </summary>
    public List<List<List<IIndustryTrackDisplayable>>> trackList;
    public YardComponentStorageHelper Storage;
    public static string version = "1.9.1";
    /// <summary>
    /// Index of the chosen file in the load-loadout dropdown; reset to 0 when the file list no
    /// longer reaches it.
    /// </summary>
    private int loadLoadoutIndex = 0;
    /// <summary>
    /// File name typed into the save-loadout field; starts as export.
    /// </summary>
    private string saveLoadoutString = "export";

    /// <summary>
    /// Fills areaList, industryList and trackList, picks a locomotive if none is stored, then
    /// builds the option lists. BuildPanel calls it only while areaList is still null, so it runs
    /// once per component instance.
    /// </summary>
    public void init()
    {
        areaList = OpsController.Shared.Areas.ToList();
        industryList = new List<List<Industry>>();
        for (var i = 0; i < areaList.Count(); ++i)
        {
            industryList.Add(areaList.ElementAt(i).Industries.ToList());
        }
        trackList = new List<List<List<IIndustryTrackDisplayable>>>();
        foreach (var list in industryList)
        {
            var areaTrackList = new List<List<IIndustryTrackDisplayable>>();
            foreach (var ind in list)
            {
                // Only the longest member of each track group is kept. For example, two
                // displayables in one group with span totals 40 and 60 leave only the 60 one.
                // spanForCar repeats this selection so its matches line up with the panel rows.
                areaTrackList.Add(
                    ind.TrackDisplayables
                        .GroupBy(td => td.TrackGrouping())
                        .Select(g => g
                            .OrderByDescending(td => td.TrackSpans.Sum(ts => ts.Length))
                            .First())
                        .ToList());
            }
            trackList.Add(areaTrackList);
        }
        // With no stored locomotive, the first one by SortName is chosen; when the game has no
        // locomotives the selection stays null.
        if (Storage.SelectedLoco == null && TrainController.Shared.Cars.Where(c => c is BaseLocomotive).Cast<BaseLocomotive>().OrderBy(e => e.SortName).ToList().Count != 0)
        {
            Storage.SelectedLoco = TrainController.Shared.Cars.Where(c => c is BaseLocomotive)
                .Cast<BaseLocomotive>().OrderBy(e => e.SortName).ToList().First();
        }
        initSpans();
    }

    /// <summary>
    /// Appends to the option lists without clearing them, and init is its only caller here. The
    /// fixed entries go first so the index offsets used by spanForCar hold.
    /// </summary>
    public virtual void initSpans()
    {
        SpanListAreaIndustry.Add("Default");
        SpanListTrack.Add("Default");
        SpanListAreaIndustry.Add("Different");
        foreach (var component in Industry.Components.ToList())
        {
            // This component is skipped, and so is any other component without track spans, so
            // only components that can take cars become destinations.
            if (component != this)
            {
                if (component.trackSpans.Length < 1) { continue; }
                SpanListAreaIndustry.Add(component.DisplayName);
                SpanListTrack.Add(component.DisplayName);
                SpanListDefault.Add(component.DisplayName);
                SpanList.Add(component.trackSpans[0]);
            }
        }
        // Passes the finished areas, industries, tracks and the industry name to the storage
        // helper's cleanup.
        Storage.cleanup(areaList, industryList, trackList, Industry.name);
    }

    private void OnEnable()
    {
    }

    /// <summary>
    /// Initialize key-value storage. Called prior to Start.
    /// </summary>
    private void Awake()
    {
        ver = new YSV();
        ver.Setup(version);
        _keyValueObject = gameObject.AddComponent<KeyValueObject>();
        // The helper receives Identifier joined with subIdentifier, together with the version
        // object.
        Storage = new YardComponentStorageHelper(_keyValueObject, Identifier + subIdentifier, ver);
    }

    private void OnDestroy()
    {
        // StopPr is called before Storage is disposed, so any Storage use inside it happens while
        // the helper is still live.
        StopPr();
        Storage?.Dispose();
    }

    public override void Service(IIndustryContext ctx)
    {
    }

    protected override void ValidateIndustryComponent()
    {
        // Only logs; a component without spans is kept and its panel still draws.
        if (trackSpans.Length == 0)
        {
            Log.Error("Industry component has no car spans: {identifier}", Identifier);
            return;
        }
    }

    /// <summary>
    /// Draws the engine choice, default track, start/stop button, per-area destinations and
    /// loadouts, in that order. The shared lists are built on first draw.
    /// </summary>
    public override void BuildPanel(UIPanelBuilder builder1)
    {
        builder1.AddSection("YardComponent", delegate (UI.Builder.UIPanelBuilder builder2)
        {
            if (areaList == null) init();
            BPLoco(builder2);
            if (!BPDefaultTrack(builder2)) return; //If there are no tracks, don't show the rest of the panel and return before the start button is shown.
            BPButton(builder2);
            BPDestinations(builder2);
            BPLoadouts(builder2);
        }, 0.0f);
    }

    /// <summary>
    /// Lists every BaseLocomotive ordered by SortName. A change is accepted only while Mode is 0,
    /// and the rebuild after a refused change shows the stored engine again.
    /// </summary>
    protected void BPLoco(UI.Builder.UIPanelBuilder builder2)
    {
        var engineList = TrainController.Shared.Cars.Where(c => c is BaseLocomotive).Cast<BaseLocomotive>().OrderBy(e => e.SortName).ToList();
        if (engineList.Count > 0)
        {
            if (Storage.SelectedLoco == null) Storage.SelectedLoco = engineList[0];
            builder2.AddField("Select Engine:",
                builder2.AddDropdown(engineList.Select(car => car.DisplayName).ToList(),
                    Storage.SelectedLoco == null ? 0 : engineList.IndexOf(Storage.SelectedLoco), newValue =>
                    {
                        if (Storage.Mode == 0) Storage.SelectedLoco = engineList.ElementAt(newValue);
                        else Toast.Present(
                            "Stop the sorting prcoess to select a different engine");
                        builder2.Rebuild();
                    }));
        }
        else
        {
            builder2.AddField("Selected Engine:", "Go get some engines");
        }
    }

    protected bool BPDefaultTrack(UI.Builder.UIPanelBuilder builder2)
    {
        // SpanListDefault is empty when no other component of the industry has track spans, so
        // there is nowhere to send cars.
        if (SpanListDefault.Count == 0)
        {
            builder2.AddField("Error:", "This Yard Component has no tracks");
            return false;
        }
        else
        {
            // A stored index past the end of the list is shown as 0 here but left unchanged in
            // Storage; spanForCar resets it.
            builder2.AddField("Select Default Track:",
                builder2.AddDropdown(SpanListDefault,
                    Storage.DefaultSpan > SpanListDefault.Count - 1
                        ? 0
                        : Storage.DefaultSpan, newValue =>
                    {
                        Storage.DefaultSpan = newValue;
                        builder2.Rebuild();
                    }));
            return true;
        }
    }

    protected void BPButton(UI.Builder.UIPanelBuilder builder2)
    {
        // No button is drawn until a locomotive is selected.
        if (Storage.SelectedLoco != null)
        {
            if (Storage.Mode == 0)
            {
                builder2.AddField("",
                    builder2.AddButton("Start", delegate
                    {
                        // Starting announces the engine to all players, sets Mode to 1, clears
                        // LastCar and LastCarEnd, then calls StartPr.
                        Multiplayer.Broadcast(
                            $"{Industry.name} started the sorting process with engine {Storage.SelectedLoco.DisplayName}");
                        Storage.Mode = 1;
                        Storage.LastCar = null;
                        Storage.LastCarEnd = null;
                        StartPr();
                        builder2.Rebuild();
                    }).RectTransform);
            }
            else if (Storage.Mode >= 1)
            {
                builder2.AddField("",
                    builder2.AddButton("Stop", delegate
                    {
                        // Mode is reset first, then the engine's orders change: a waypoint is
                        // cleared if one is set, a Yard order is issued with true and 0, and the
                        // engineer is turned Off.
                        Storage.Mode = 0;
                        var helper = new AutoEngineerOrdersHelper(Storage.SelectedLoco,
                            new AutoEngineerPersistence(Storage.SelectedLoco.KeyValueObject));
                        if (helper.Orders.Mode == AutoEngineerMode.Waypoint)
                        {
                            helper.ClearWaypoint();
                        }

                        helper.SetOrdersValue(AutoEngineerMode.Yard, true, 0);
                        helper.SetOrdersValue(AutoEngineerMode.Off);
                        Storage.LastCar = null;
                        Storage.LastCarEnd = null;
                        StopPr();
                        builder2.Rebuild();
                    }).RectTransform);
            }
        }
    }

    /// <summary>
    /// Builds one section per shown area with a dropdown over SpanListAreaIndustry. Choosing
    /// Different (1) opens per-industry dropdowns, and Different at that level opens per-track
    /// dropdowns.
    /// </summary>
    protected void BPDestinations(UI.Builder.UIPanelBuilder builder2)
    {
        for (var i = 0; i < areaList.Count(); ++i)
        {
            if (showArea(areaList[i]))
            {
                // Area values of 2 or more point at SpanList[n - 2]. With 3 spans, a stored 5
                // gives 3 >= 3 and is reset to Default.
                if (Storage.GetAreaInt(areaList[i].identifier) - 2 >= SpanList.Count)
                {
                    Storage.SetAreaInt(areaList[i].identifier, 0);
                }

                // Copies of the loop indices are taken so each dropdown callback writes to the
                // entry it was built for rather than to the final loop value.
                int lambdaSafeI = i;
                builder2.AddSection(areaList.ElementAt(i).name, delegate(UI.Builder.UIPanelBuilder builder3)
                {
                    builder3.AddField("Entire Area:", builder3.AddDropdown(SpanListAreaIndustry,
                        Storage.GetAreaInt(areaList[i].identifier),
                        newValue =>
                        {
                            Storage.SetAreaInt(areaList[lambdaSafeI].identifier, newValue);
                            builder2.Rebuild();
                        }));
                    if (Storage.GetAreaInt(areaList[i].identifier) == 1)
                    {
                        builder3.AddSection("", delegate(UI.Builder.UIPanelBuilder builder4)
                        {
                            for (var j = 0; j < industryList.ElementAt(i).Count(); ++j)
                            {
                                // Only industries with visible components that are not
                                // progression-disabled get a row.
                                if (industryList.ElementAt(i).ElementAt(j).VisibleComponents.Count() > 0 &&
                                    !industryList.ElementAt(i).ElementAt(j).ProgressionDisabled)
                                {
                                    // This matches the area check, since SpanListAreaIndustry
                                    // holds SpanList.Count + 2 entries.
                                    if (Storage.GetIndustryInt(industryList[i][j].identifier) >=
                                        SpanListAreaIndustry.Count)
                                    {
                                        Storage.SetIndustryInt(industryList[i][j].identifier, 0);
                                    }

                                    int lambdaSafeJ = j;
                                    builder4.AddField(industryList.ElementAt(i).ElementAt(j).name, builder4.AddDropdown(
                                        SpanListAreaIndustry,
                                        Storage.GetIndustryInt(industryList[i][j].identifier),
                                        newValue =>
                                        {
                                            Storage.SetIndustryInt(
                                                industryList[lambdaSafeI][lambdaSafeJ]
                                                    .identifier, newValue);
                                            builder2.Rebuild();
                                        }));
                                    if (Storage.GetIndustryInt(industryList[i][j].identifier) == 1)
                                    {
                                        builder4.AddSection("",
                                            delegate(UI.Builder.UIPanelBuilder builder5)
                                            {
                                                for (var k = 0;
                                                     k < trackList.ElementAt(i).ElementAt(j).Count();
                                                     ++k)
                                                {
                                                    // Track choices are stored under the displayable's
                                                    // DisplayName. A value past the end of SpanListTrack
                                                    // is reset to Default.
                                                    if (Storage.GetTrackInt(
                                                            trackList[i][j][k].DisplayName) >=
                                                        SpanListTrack.Count)
                                                    {
                                                        Storage.SetTrackInt(
                                                            trackList[i][j][k].DisplayName, 0);
                                                    }

                                                    var lambdaSafeK = k;
                                                    builder5.AddField(
                                                        trackList.ElementAt(i).ElementAt(j).ElementAt(k)
                                                            .ShortName(industryList[i][j]) + "__",
                                                        builder5.AddDropdown(SpanListTrack,
                                                            Storage.GetTrackInt(trackList[i][j][k].DisplayName),
                                                            newValue =>
                                                            {
                                                                Storage.SetTrackInt(
                                                                    trackList[lambdaSafeI][lambdaSafeJ][lambdaSafeK]
                                                                        .DisplayName, newValue);
                                                                builder2.Rebuild();
                                                            }));
                                                }
                                            }, 0.0f);
                                    }
                                }
                            }
                        }, 0.0f);
                    }
                }, 0.0f);
            }
        }
    }

    /// <summary>
    /// Save writes the current choices under the typed name. Load lists the files in
    /// Mods/YardSort/Loadouts and applies the chosen one. Both go through Storage with the industry
    /// name.
    /// </summary>
    protected void BPLoadouts(UI.Builder.UIPanelBuilder builder2)
    {
        builder2.AddSection("Save Loadout to file", delegate(UI.Builder.UIPanelBuilder builder3)
        {
            builder3.AddInputField(saveLoadoutString, s => saveLoadoutString = s);
            builder2.AddButton("Save Loadout", delegate { Storage.SaveLoadout(saveLoadoutString, Industry.name); });
        }, 0.0f);
        var dir = Path.Combine("Mods", "YardSort", "Loadouts");
        // Backslashes become slashes so paths look the same on every platform; a missing folder
        // (none saved yet) lists no loadouts.
        var fileList = Directory.Exists(dir) ? Directory.EnumerateFiles(dir).Select(s => s.Replace('\\', '/')).ToList() : new List<string>();
        // Keeps the stored index inside the list after files are removed; with no files it becomes
        // 0.
        if (loadLoadoutIndex >= fileList.Count) loadLoadoutIndex = 0;
        builder2.AddSection("Load Loadout from file", delegate(UI.Builder.UIPanelBuilder builder3)
        {
            if (fileList.Count > 0)
            {
                builder3.AddDropdown(fileList, loadLoadoutIndex, delegate(int v)
                {
                    loadLoadoutIndex = v;
                    builder2.Rebuild();
                });
                builder3.AddButton("Load", delegate
                {
                    Storage.LoadLoadout(fileList[loadLoadoutIndex], Industry.name);
                    builder2.Rebuild();
                });
            }
            else
            {
                builder3.AddLabel("No Loadouts Found");
            }
        }, 0.0f);
    }

    public override void OrderCars(IIndustryContext ctx)
    {
    }

    /// <summary>
    /// An area is shown when at least one of its industries is not progression-disabled. An area
    /// whose industries are all disabled, or that has none, is hidden.
    /// </summary>
    private bool showArea(Area area)
    {
        var i = areaList.IndexOf(area);
        foreach (var ind in industryList[i])
        {
            if (!ind.ProgressionDisabled)
                return true;
        }

        return false;
    }

    private string shortSpanName(string s)
    {
        // Drops the last 18 characters; a string shorter than that makes Substring throw.
        return s.Substring(0, s.Length - 18);
    }

    /// <summary>
    /// Returns the SpanList index a car should be taken to, using the dropdown encoding. Area 0
    /// gives the default and area 2 or more gives SpanList[value - 2]. Area 1 defers to the
    /// industry, where 0 gives the default, 2 or more gives SpanList[value - 2], and 1 defers to
    /// the track. Example with spans A, B, C: area value 3 gives index 1 (B).
    /// </summary>
    protected int spanForCar(Car car)
    {
        // A default index left over from a longer list is reset here, so the default points at an
        // existing span whenever SpanList has entries.
        if (Storage.DefaultSpan >= SpanList.Count)
            Storage.DefaultSpan = 0;
        if (OpsController.Shared.TryGetDestinationInfo(car, out String text, out bool isUnloaded,
            out Vector3 worldPosition, out OpsCarPosition opsCarPosition))
        {
            Area area = OpsController.Shared.AreaForCarPosition(opsCarPosition);
            if (area != null)
            {
                switch (Storage.GetAreaInt(area.identifier))
                {
                    case 0:
                        return Storage.DefaultSpan;
                    case 1:
                        // If no industry has the destination's identifier, each industry of the
                        // area is checked for a component Identifier or subIdentifier, or an
                        // industry identifier, equal to it.
                        Industry foundInd = OpsController.Shared.IndustryForId(opsCarPosition.Identifier);
                        if (foundInd == null)
                        {
                            foreach (var ind in area.Industries)
                            {
                                foreach (var indComp in ind.Components)
                                {
                                    if (opsCarPosition.Identifier == indComp.Identifier ||
                                        opsCarPosition.Identifier == indComp.subIdentifier ||
                                        opsCarPosition.Identifier == ind.identifier)
                                    {
                                        foundInd = ind;
                                        break;
                                    }
                                }
                            }

                            if (foundInd == null)
                                return Storage.DefaultSpan;
                        }

                        // Uses the same grouping as trackList in init. The displayable whose spans
                        // equal the destination spans in order is taken, and when several match
                        // the last one wins.
                        var displayables = foundInd.TrackDisplayables
                            .GroupBy(td => td.TrackGrouping())
                            .Select(g => g
                                .OrderByDescending(td => td.TrackSpans.Sum(ts => ts.Length))
                                .First());
                        IIndustryTrackDisplayable grabdisplayable = null;
                        foreach (var displayable in displayables)
                        {
                            if (displayable.TrackSpans.SequenceEqual(opsCarPosition.Spans))
                            {
                                grabdisplayable = displayable;
                            }
                        }

                        switch (Storage.GetIndustryInt(foundInd.identifier))
                        {
                            case 0:
                                return Storage.DefaultSpan;
                            case 1:
                            {
                                if (grabdisplayable == null)
                                {
                                    return Storage.DefaultSpan;
                                }
                                else
                                {
                                    // Track value n maps to SpanList[n - 1]; 0 (Default, also unset) and a
                                    // value out of range give the default span.
                                    if (Storage.GetTrackInt(grabdisplayable.DisplayName) == 0)
                                    {
                                        return Storage.DefaultSpan;
                                    }
                                    if (Storage.GetTrackInt(grabdisplayable.DisplayName) - 1 >= SpanList.Count)
                                    {
                                        Storage.SetTrackInt(grabdisplayable.DisplayName, 0);
                                        return Storage.DefaultSpan;
                                    }
                                    else
                                    {
                                        return Storage.GetTrackInt(grabdisplayable.DisplayName) - 1;
                                    }
                                }
                            }
                            default:

                                // A value of 2 or more selects SpanList[value - 2]; a value past
                                // the list is reset to Default and the default span is returned.
                                if (Storage.GetIndustryInt(foundInd.identifier) - 2 >= SpanList.Count)
                                {
                                    Storage.SetIndustryInt(foundInd.identifier, 0);
                                    return Storage.DefaultSpan;
                                }
                                else
                                {
                                    return Storage.GetIndustryInt(foundInd.identifier) - 2;
                                }
                        }
                    default:

                        // Same decoding for an area value of 2 or more.
                        if (Storage.GetAreaInt(area.identifier) - 2 >= SpanList.Count)
                        {
                            Storage.SetAreaInt(area.identifier, 0);
                            return Storage.DefaultSpan;
                        }
                        else
                        {
                            return Storage.GetAreaInt(area.identifier) - 2;
                        }
                }
            }

            // Reached when the destination has no area; all players are told the default is used.
            Multiplayer.Broadcast(
                "Could not find Area for Dest Info -> Default");
        }
        else
        {
            Multiplayer.Broadcast(
                "Could not find Dest Info -> Default");
        }

        return Storage.DefaultSpan;
    }

    /// <summary>
    /// True when the first car is of type LT, LS or LD and only such cars lie between it and the
    /// selected engine. The list must hold at least one car.
    /// </summary>
    protected bool noCarsToSort(List<Car> list)
    {
        if (list.ElementAt(0).CarType == "LT" ||
            list.ElementAt(0).CarType == "LS" ||
            list.ElementAt(0).CarType == "LD")
        {
            return LAttachedToEngine(list, 0);
        }

        return false;
    }

    /// <summary>
    /// Walks from index toward the end. Reaching the selected engine or the end of the list gives
    /// true, and a car of any other type met first gives false. Example: LT, LS, engine gives true;
    /// LT followed by a car of another type gives false.
    /// </summary>
    protected bool LAttachedToEngine(List<Car> list, int index)
    {
        for (var i = index; i < list.Count(); ++i)
        {
            if (list.ElementAt(i) == Storage.SelectedLoco)
                return true;
            else if (!(list.ElementAt(i).CarType == "LT" ||
                       list.ElementAt(i).CarType == "LS" ||
                       list.ElementAt(i).CarType == "LD")) return false;
        }

        return true;
    }

    /// <summary>
    /// Called by the Start button; empty here so subclasses can override it.
    /// </summary>
    public virtual void StartPr()
    {
    }

    /// <summary>
    /// Called by the Stop button and from OnDestroy; empty here.
    /// </summary>
    public virtual void StopPr()
    {
    }

    /// <summary>
    /// Custom component serialization hooks; nothing is written or read here.
    /// </summary>
    public virtual void SerializeComponent(SerializedComponent serializedComponent)
    {
    }

    public virtual void DeserializeComponent(SerializedComponent serializedComponent, PatchingContext ctx)
    {
    }
}
