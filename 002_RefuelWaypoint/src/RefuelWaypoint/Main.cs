/*
 * Watches engines whose engineer was sent to a loader and moves their waypoint so the load slot on
 * the engine or tender lines up with the loader, then reports when the slot is nearly full. The
 * plugin applies the Harmony patches and makes a single rwMB on its own GameObject. Entries reach
 * rwMB through AddLocoToWatch, which starts a coroutine that calls Do every half second. Do moves
 * each entry from mode 0 to 1 to 2, writes the changed struct back and drops entries that finish,
 * fail a check or time out. The mod tab lists the entries with an Abort button for each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RollingStock;
using Track;

using KeyValue.Runtime;
using Serilog;
using Model;
using Model.AI;
using Model.Ops;
using Game.Messages;
using Game.Events;
using Game.Notices;

using Railloader;
using UI.Builder;
using UnityEngine;
using Object = UnityEngine.Object;
using Graph = Track.Graph;
using UI.EngineControls;
using Model.Ops.Definition;
using HarmonyLib;
using Helpers;

namespace RefuelWaypoint;

public class RefuelWaypoint : PluginBase, IUpdateHandler, IModTabHandler
{

    private Serilog.ILogger logger = Log.ForContext<RefuelWaypoint>();


    static RefuelWaypoint()
    {
    }

    public RefuelWaypoint(IModdingContext moddingContext, IModDefinition self)
    {
    }

    public override void OnEnable()
    {

        // PatchAll with no argument applies every [HarmonyPatch] class in the calling assembly
        // under this id, and OnDisable removes them by the same id.
        new Harmony("VELSANIA.RefuelWaypoint").PatchAll();

        // The watcher lives on its own GameObject so its coroutine can run independently of this
        // plugin object. It outlives OnDisable, so enabling again keeps the one made before.
        if (rwMB.Shared == null)
        {
            GameObject gameObject = new GameObject();
            gameObject.AddComponent<rwMB>();
            gameObject.SetActive(true);
        }
    }

    public override void OnDisable()
    {
        // Only patches made under this id are removed; the rwMB object and its list of watched
        // engines stay.
        new Harmony("VELSANIA.RefuelWaypoint").UnpatchAll("VELSANIA.RefuelWaypoint");
    }

    public void Update()
    {
    }

    public void ModTabDidOpen(UIPanelBuilder builder)
    {
        rwMB.Shared.buildUI(builder);
    }

    public void ModTabDidClose()
    {
    }
}

internal class rwMB : MonoBehaviour
{

    private static rwMB _rwMB;
    /// <summary>
    /// Caches the first rwMB found in the scene; while none exists the lookup yields null and is
    /// tried again on the next access.
    /// </summary>
    public static rwMB Shared
    {
        get
        {
            if (_rwMB == null)
            {
                _rwMB = FindObjectOfType<rwMB>();
            }

            return _rwMB;
        }
    }

    /// <summary>
    /// One entry per AddLocoToWatch call, so the same engine can appear more than once. Entries are
    /// structs, so Do edits a copy and writes it back by index.
    /// </summary>
    private List<listEntry> _locosToWatch = new List<listEntry>();
    private Serilog.ILogger logger = Log.ForContext<RefuelWaypoint>();
    /// <summary>
    /// Handle of the running Ticker, null while none runs; StartPr and StopPr keep it in step.
    /// </summary>
    UnityEngine.Coroutine cor;

    /// <summary>
    /// State for one watched engine. As a value type compared field by field, an entry passed to
    /// List.Remove must match the stored copy exactly, which Do relies on.
    /// </summary>
    public struct listEntry
    {
        public BaseLocomotive _loco;
        public Load _load;
        int internalMode;
        /// <summary>
        /// 0 = heading for the waypoint, 1 = moving to line the slot up with a loader, 2 = at the
        /// loader while it fills, as Do's branches use it.
        /// </summary>
        public int _mode
        {
            get
            {
                return internalMode;
            }
            set
            {
                internalMode = value;
            }
        }
        public OrderWaypoint? _waypoint;
        /// <summary>
        /// Travel direction sign: 1 forward, -1 reverse, and 0 until the engine first moves faster
        /// than 0.1 either way.
        /// </summary>
        public int _speed;
        /// <summary>
        /// Slot capacity from calcLoaderDist. It is -1 until mode 1 starts, and stays -1 when no
        /// slot takes the load.
        /// </summary>
        public float _maxQuantity;
        public AutoEngineerOrdersHelper _ordersHelper;
        /// <summary>
        /// Distance from the leading car end back to the load slot, set when mode 1 starts.
        /// </summary>
        public float _slotOffset;
        DateTime time;
        /// <summary>
        /// Creation time. Do drops the entry after 1200 s, and the tab's Abort uses it with the
        /// engine to pick out this entry.
        /// </summary>
        public DateTime _dateTime
        {
            get
            {
                return time;
            }
            private set
            {
                time = value;
            }
        }

        public listEntry(BaseLocomotive loco, Load load, int mode, AutoEngineerOrdersHelper helper)
        {
            _loco = loco;
            _mode = mode;
            _load = load;
            _speed = 0;
            _slotOffset = 0;
            _maxQuantity = -1;
            _ordersHelper = helper;
            if (helper.Orders.Waypoint != null)
            {
                _waypoint = helper.Orders.Waypoint;
            }
            else
            {
                _waypoint = null;
            }
            _dateTime = DateTime.Now;
        }
    }



    /// <summary>
    /// Starts watching an engine for the given load and ignores non-locomotives. The orders helper
    /// reads the engine's persisted key-value state, so Do sees its current orders and mode.
    /// </summary>
    public void AddLocoToWatch(Car loco, Load _load)
    {

        if (!loco.IsLocomotive)
        {
            return;
        }


        AutoEngineerOrdersHelper orderHelper = new AutoEngineerOrdersHelper(loco, new AutoEngineerPersistence(loco.KeyValueObject));

        _locosToWatch.Add(new listEntry((BaseLocomotive)loco, _load, 0, orderHelper));
        if (cor == null)
        {
            // The ticker runs only while entries exist; Do stops it when the list empties.
            StartPr();
        }

    }

    private IEnumerator Ticker()
    {
        // One WaitForSeconds is reused for every pass; the loop ends only through StopCoroutine in
        // StopPr.
        WaitForSeconds wait = new WaitForSeconds(0.5f);
        while (true)
        {
            yield return wait;
            Tick();

        }

    }
    void Tick()
    {
        Do();
    }


    /// <summary>
    /// An entry that changes this pass is written back first and then removed by value, so the
    /// value queued for removal must equal the stored one.
    /// </summary>
    void Do()
    {

        // Removals are collected and applied after the loop so the indices stay valid while
        // entries are written back.
        List<listEntry> removals = new List<listEntry>();

        var now = DateTime.Now;

        for (int i = 0; i < _locosToWatch.Count; i++)
        {
            listEntry listE = _locosToWatch[i];

            // An engine destroyed in the game compares as null under Unity's equality, which ends
            // its entry.
            if (listE._loco == null)
            {
                removals.Add(listE);
                continue;
            }
            var timeDelta = now.Subtract(listE._dateTime);
            var secondDelta = timeDelta.TotalSeconds;

            // 120 * 10 = 1200 s, so any entry older than 20 minutes is dropped whatever its mode.
            if (secondDelta > 120 * 10)
            {
                removals.Add(listE);
                continue;
            }
            if (listE._mode == 0)
            {

                // Keeps the last clear direction. For example, a velocity of 0.05 leaves _speed as
                // it was, and -0.3 makes it -1.
                listE._speed = listE._loco.velocity > 0.1 ? 1 : listE._loco.velocity < -0.1 ? -1 : listE._speed;
                if (listE._ordersHelper.Mode != AutoEngineerMode.Waypoint)
                {
                    debugPrint("Loco " + listE._loco.name + "is no longer in Waypoint mode");
                    removals.Add(_locosToWatch[i]); // the stored entry: listE._speed has changed
                    continue;
                }
                OrderWaypoint? waypoint = listE._ordersHelper.Orders.Waypoint;
                // A Nullable with no value prints as empty, so this holds once the engineer has no
                // waypoint left and the engine is within 1 m of the stored one.
                if (waypoint.ToString() == "" && atWaypoint(listE))
                {
                    // Mode 1 is set before the new waypoint is given, so later ticks take the
                    // other branch.
                    listE._mode = 1;

                    (float offset, float maxQuantity, float slotOffset) = calcLoaderDist(listE._loco, listE._speed, listE._load);

                    debugPrint("Loco " + listE._loco.name + "Move " + offset + "m in direction " + listE._speed);
                    listE._maxQuantity = maxQuantity;
                    listE._slotOffset = slotOffset;
                    // The stored waypoint gives the boundary, since the current orders no longer
                    // hold one.
                    Location newBoundaryLocation = Graph.Shared.ResolveLocationString(listE._waypoint.Value.LocationString);
                    Location locoLoc;
                    string locoBInfo;
                    // locoLoc is the end leading the travel: the engine front going forward,
                    // otherwise the rear of the engine or its tender, flipped to face backward.
                    if (listE._speed > 0)
                    {
                        locoLoc = listE._loco.LocationF;
                    }
                    else if (!listE._loco.Definition.TryGetTenderIdentifier(out locoBInfo))
                    {
                        locoLoc = listE._loco.LocationR.Flipped();
                    }
                    else
                    {
                        listE._loco.TryGetAdjacentCar(listE._loco.FrontIsA ? Car.LogicalEnd.B : Car.LogicalEnd.A, out Car tenderC);
                        locoLoc = tenderC.LocationR.Flipped();
                    }
                    // Turns the boundary to face the way of travel when it points more than 90
                    // degrees away, so the move below goes the way the engine goes.
                    if (Quaternion.Angle(newBoundaryLocation.GetRotation(), locoLoc.GetRotation()) > 90)
                    {
                        newBoundaryLocation = newBoundaryLocation.Flipped();
                    }

                    listE._ordersHelper.SetOrdersValue(null, null, 5, null, null);

                    // The empty couple id lacks the marker the SetWaypoint prefix looks for, so
                    // this call adds no new entry.
                    listE._ordersHelper.SetWaypoint(Graph.Shared.LocationByMoving(newBoundaryLocation, offset, true, true), "");
                }
                else
                {
                    // A cleared waypoint while the engine is not at the stored one ends the watch.
                    if (listE._ordersHelper.Orders.Waypoint == null || listE._ordersHelper.Orders.Waypoint.ToString() == "")
                    {
                        debugPrint("Loco " + listE._loco.name + "has no Waypoint");
                        removals.Add(_locosToWatch[i]);
                        continue;
                    }
                    // The entry is made in a SetWaypoint prefix, which runs before the original
                    // method, so the stored waypoint can be the earlier one or null. These
                    // branches adopt the current one.
                    if (listE._waypoint != null && listE._waypoint.Value.LocationString != listE._ordersHelper.Orders.Waypoint.Value.LocationString)
                    {
                        debugPrint("Loco " + listE._loco.name + "has a different Waypoint (" + listE._waypoint.ToString() + "::" + listE._ordersHelper.Orders.Waypoint.ToString() + ")");
                        listE._waypoint = listE._ordersHelper.Orders.Waypoint.Value;
                    }
                    else if (listE._waypoint == null && listE._ordersHelper.Orders.Waypoint != null)
                    {
                        debugPrint("Got old Waypoint now");
                        listE._waypoint = listE._ordersHelper.Orders.Waypoint.Value;
                    }
                }
            }
            else
            {

                // Load checks use the tender when the engine has one, since calcLoaderDist
                // measured its slot.
                Car car = listE._loco;
                string tenderInfo;
                if (listE._loco.Definition.TryGetTenderIdentifier(out tenderInfo))
                {
                    listE._loco.TryGetAdjacentCar(listE._loco.FrontIsA ? Car.LogicalEnd.B : Car.LogicalEnd.A, out car);
                }

                if (listE._mode == 1)
                {
                    // The check point is the load slot: _slotOffset back from the car end leading the
                    // travel, faced the way of travel.
                    Location distLoco = Graph.Shared.LocationByMoving(listE._speed > 0 ? car.LocationF : car.LocationR.Flipped(), -listE._slotOffset, false, true);
                    Vector3 slotPosition = distLoco.GetPosition();
                    // Only loaders for this entry's load count, and each is snapped to track
                    // within 10 so both points compared lie on the track.
                    CarLoadTargetLoader[] objs = FindObjectsOfType<CarLoadTargetLoader>();
                    for (int j = 0; j < objs.Length; j++)
                    {
                        var obj = objs[j];

                        if (obj.load != listE._load)
                        {
                            continue;
                        }


                        Vector3 loaderPosition = WorldTransformer.WorldToGame(obj.transform.position);

                        if (!Graph.Shared.TryGetLocationFromGamePoint(loaderPosition, 10, out Location objLoc))
                        {
                            debugPrint("no location for " + obj.GetInstanceID() + " at " + loaderPosition);
                            continue;
                        }
                        loaderPosition = Graph.Shared.GetPosition(objLoc);

                        float dist = Vector3.Distance(slotPosition, loaderPosition);

                        // The allowed gap grows with speed. At 3 mph the slot must be under 1 m
                        // from the loader, and at a standstill no gap passes.
                        if (dist * 3 < listE._loco.VelocityMphAbs)
                        {
                            debugPrint("At position, dist:" + dist + " Cor:" + slotPosition + loaderPosition + listE._slotOffset);
                            listE._mode = 2;
                            break;
                        }
                    }

                }
                else if (listE._mode == 2)
                {
                    // Missing load info counts as 0. For example, capacity 1000 with 980 loaded
                    // gives 20 < 25, so a notice is posted and the entry ends; with _maxQuantity
                    // -1 this holds at once.
                    if (listE._maxQuantity - car.GetLoadInfo(listE._load.id, out _).GetValueOrDefault().Quantity < 25)
                    {
                        listE._loco.PostNotice("ai-stop", "Filled up " + listE._load.name);
                        removals.Add(listE);
                    }
                    // Above 10 mph the entry ends without a notice, filled or not.
                    if (listE._loco.VelocityMphAbs > 10)
                    {
                        removals.Add(listE);
                    }
                }
            }

            // Writes the changed copy back; without this, mode, direction and waypoint changes
            // would be lost.
            _locosToWatch[i] = listE;



        }
        foreach (listEntry entry in removals)
        {
            _locosToWatch.Remove(entry);
        }
        // Stops the ticker when nothing is left; AddLocoToWatch starts it again.
        if (_locosToWatch.Count < 1)
        {
            StopPr();
        }
    }

    public void StartPr()
    {
        debugPrint("Start Corutine");
        // The guard keeps a single ticker even if this is called repeatedly.
        if (cor == null)
        {
            cor = StartCoroutine(Ticker());
        }

    }

    public void StopPr()
    {
        debugPrint("Stop Corutine");
        if (cor != null)
        {
            StopCoroutine(cor);
        }
        // Cleared in every case so the next StartPr starts a fresh ticker.
        cor = null;

    }

    /// <summary>
    /// Returns the distance to move the waypoint, the slot capacity and the distance from the
    /// leading car end to the slot; direction 0 returns (0, -1, 0). The slot is the first one on
    /// the engine, or on its tender when it has one, whose required load identifier equals the
    /// load's name.
    /// </summary>
    public (float, float, float) calcLoaderDist(BaseLocomotive loco, int direction, Load load)
    {
        float val = 0;
        float maxQuantity = -1;
        float slotOffset = 0f;
        debugPrint("calcLoaderDist");
        if (direction > 0)
        {

            val = val + 0.25f; // fudgefactor for robot start and stop

            string locoBInfo;

            Car locoF = loco;
            float step = 1;
            if (loco.Definition.TryGetTenderIdentifier(out locoBInfo))
            {
                val = val + 0.75f; // fudgefactor for robot start and stop
                // With a tender the shift adds the whole engine length and 1 m of fudge in all.
                // For example, engine 20 m, tender 10 m, target z = 1: slotOffset is 5 - 1 = 4 and
                // the result is 0.25 + 0.75 + 20 + 4 = 25.
                val = val + loco.Definition.Length;
                loco.TryGetAdjacentCar(loco.FrontIsA ? Car.LogicalEnd.B : Car.LogicalEnd.A, out locoF);

            }

            // Load targets are searched among the slot car's children and matched by slot index.
            CarLoadTarget[] lts = locoF.GetComponentsInChildren<CarLoadTarget>();

            int slotIndex = -1;


            for (int i = 0; i < locoF.Definition.LoadSlots.Count; i++)
            {
                if (locoF.Definition.LoadSlots[i].RequiredLoadIdentifier == load.name)
                {
                    slotIndex = i;
                    maxQuantity = locoF.Definition.LoadSlots[i].MaximumCapacity;
                    break;
                }
            }


            // Half the length minus the target's local z gives the distance from the car end to
            // the slot. This assumes z is measured from the car centre.
            slotOffset = locoF.Definition.Length / 2;
            foreach (CarLoadTarget lt in lts)
            {
                if (lt.slotIndex == slotIndex)
                {
                    slotOffset = slotOffset - lt.transform.localPosition.z;
                    break;
                }
            }


            val = val + slotOffset;

            val = val * step;
        }
        else if (direction < 0)
        {

            string locoBInfo;



            // Going backward the slot is measured from the other end, as half the length plus z,
            // with no fudge and no engine length. For example, a 10 m tender with z = 1 gives 6
            // for both the shift and slotOffset.
            Car locoFront = loco;
            if (loco.Definition.TryGetTenderIdentifier(out locoBInfo))
            {
                loco.TryGetAdjacentCar(loco.FrontIsA ? Car.LogicalEnd.B : Car.LogicalEnd.A, out locoFront);
            }

            CarLoadTarget[] lts = locoFront.GetComponentsInChildren<CarLoadTarget>();
            int slotIndex = -1;

            for (int i = 0; i < locoFront.Definition.LoadSlots.Count; i++)
            {
                if (locoFront.Definition.LoadSlots[i].RequiredLoadIdentifier == load.name)
                {
                    slotIndex = i;
                    maxQuantity = locoFront.Definition.LoadSlots[i].MaximumCapacity;
                    break;
                }
            }

            slotOffset = locoFront.Definition.Length / 2;
            foreach (CarLoadTarget lt in lts)
            {
                if (lt.slotIndex == slotIndex)
                {
                    slotOffset = slotOffset + lt.transform.localPosition.z;
                    break;
                }
            }
            val = val + slotOffset;
        }
        return (val, maxQuantity, slotOffset);
    }



    /// <summary>
    /// True if the engine front, engine rear or tender rear lies within 1 m of the stored waypoint.
    /// False while no waypoint was stored (one reached before the first check adopted it).
    /// </summary>
    public bool atWaypoint(listEntry lE)
    {
        if (lE._waypoint == null)
        {
            return false;
        }
        Location newBoundaryLocation = Graph.Shared.ResolveLocationString(lE._waypoint.Value.LocationString);
        Vector3 nbLocation = newBoundaryLocation.GetPosition();

        float dist = Vector3.Distance(lE._loco.LocationF.GetPosition(), nbLocation);
        if (dist < 1)
        {
            return true;
        }

        dist = Vector3.Distance(lE._loco.LocationR.GetPosition(), nbLocation);
        if (dist < 1)
        {
            return true;
        }

        string locoBInfo;
        if (lE._loco.Definition.TryGetTenderIdentifier(out locoBInfo))
        {

            // The tender is the car coupled at the engine's rear, end B when the front is A.
            if (lE._loco.TryGetAdjacentCar(lE._loco.FrontIsA ? Car.LogicalEnd.B : Car.LogicalEnd.A, out Car tenderC))
            {
                dist = Vector3.Distance(tenderC.LocationR.GetPosition(), nbLocation);
                if (dist < 1)
                {
                    return true;
                }

            }
        }
        return false;
    }

    public void debugPrint(string s)
    {
        logger.Debug(s);
    }

    public void buildUI(UIPanelBuilder builder)
    {

        // Captures the list at build time. Abort removes the entry of that engine added at that
        // time, also when the entry has changed since the tab was built.
        builder.AddSection("Locos being watched:", delegate (UIPanelBuilder builder2)
        {
            foreach (listEntry ll in _locosToWatch)
            {
                listEntry lambdaLE = ll;
                builder2.AddField(lambdaLE._loco.DisplayName,
                    builder2.AddButton("Abort", delegate
                    {
                        _locosToWatch.RemoveAll(e => e._loco == lambdaLE._loco && e._dateTime == lambdaLE._dateTime);
                        // Only the panel is rebuilt; if the list is now empty, the next Do stops
                        // the ticker.
                        builder.Rebuild();
                    }).RectTransform
            );

            }

        });

    }

}
