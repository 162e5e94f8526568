/*
 * Automates hump sorting for one yard industry with a state machine kept in Storage.Mode. Mode 1
 * sends the selected locomotive to a waypoint on the hump span trackSpans[0] and goes to 3. Mode 3
 * waits until LastCar is on the hump, clicks its coupler and goes to 2. Mode 2 lines switches
 * toward that car's approach span and picks the next cut before returning to 3. Mode 4 waits for
 * braked cars and then stops at 0. A coroutine calls Service every 0.05 s: each call runs
 * ApplyHandbrakesHump, and every fourth call advances the states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game.Messages;
using Game.Notices;
using Game.State;
using KeyValue.Runtime;
using Network;
using Newtonsoft.Json;
using UI.Builder;
using UI.Common;
using UI.EngineControls;
using UnityEngine;
using Track;
using Value = KeyValue.Runtime.Value;
using Serilog;
using Model.AI;
using Model;
using StrangeCustoms.Tracks;
using RollingStock;


namespace Model.Ops
{
    /// <summary>
    /// Every mode past 0 reads trackSpans[0] as the hump span, so the component needs at least one
    /// span.
    /// </summary>
    class YardComponentHumpSort : YardComponent
    {
        /// <summary>
        /// Handle of the running Ticker coroutine; StopPr stops it and sets it back to null.
        /// </summary>
        private Coroutine cor;

        /// <summary>
        /// Cars of the last released cut that were set to bleed. While no car is coupled at
        /// LastCarEnd, mode 2 bleeds again any of them whose brakes still apply, and it empties the
        /// list once a neighbour is found.
        /// </summary>
        List<Car> bleeds = new List<Car>();

        /// <summary>
        /// Fills the span lists from every other component of the industry that has at least two
        /// spans. Its name goes to the three name lists, trackSpans[1] to approachSpans and
        /// trackSpans[0] to SpanList. From empty lists, SpanListAreaIndustry is offset by two
        /// entries ("Default", "Different") and SpanListTrack by one ("Default"), while
        /// approachSpans, SpanList and SpanListDefault share indices. For example, the third
        /// qualifying component is index 2 in approachSpans and index 4 in SpanListAreaIndustry.
        /// </summary>
        public override void initSpans()
        {
            SpanListAreaIndustry.Add("Default");
            SpanListTrack.Add("Default");
            SpanListAreaIndustry.Add("Different");

            foreach (var component in Industry.Components.ToList())
            {
                if (component == this) continue;
                // Both index 0 and index 1 are read below, so components with fewer spans are
                // skipped.
                if (component.trackSpans.Length < 2) continue;
                SpanListAreaIndustry.Add(component.DisplayName);
                SpanListTrack.Add(component.DisplayName);
                SpanListDefault.Add(component.DisplayName);
                //0 is receiving/left span, 1 is leading/setout/right
                approachSpans.Add(component.trackSpans[1]);
                SpanList.Add(component.trackSpans[0]);
            }

            // Hands the current area, industry and track lists to Storage.cleanup so stored
            // destination values can be converted.
            Storage.cleanup(areaList, industryList, trackList, Industry.name);

            // A non-zero stored mode means sorting was in progress, so ticking resumes here
            // without waiting for StartPr.
            if (Storage.Mode != 0)
            {
                cor = StartCoroutine(Ticker());
            }

        }

        /// <summary>
        /// Only logs an error for a component without spans; it neither throws nor disables the
        /// component.
        /// </summary>
        protected override void ValidateIndustryComponent()
        {
            if (trackSpans.Length > 0) return;
            Log.Error("Industry component has no car spans: {identifier}", Identifier);
        }
        /// <summary>
        /// Advances the sort by one step; ctx is never read, which is why Tick can pass a default
        /// context. The mode blocks are plain ifs rather than else-ifs, so when mode 2 sets mode 3,
        /// the mode 3 check runs in the same call.
        /// </summary>
        public override void Service(IIndustryContext ctx)
        {
            if (areaList == null) init();

            if (Storage.Mode == 0) return;

            if (Storage.SelectedLoco == null) return;
            BaseLocomotive loco = Storage.SelectedLoco;
            // Handbrake control runs on every call and before the throttle below, so released cuts
            // are checked at the full tick rate.
            ApplyHandbrakesHump();

            // spacer cycles 1, 2, 3, 0, and only the call that lands on 0 continues: every 0.2 s
            // when driven by Ticker.
            spacer++;
            if (spacer == 4) spacer = 0;
            if (spacer != 0) { return; }

            AutoEngineerOrdersHelper orderHelper = new AutoEngineerOrdersHelper(loco, new AutoEngineerPersistence(loco.KeyValueObject));

            List<Car> leftCars = loco.EnumerateCoupled(Car.LogicalEnd.A).ToList();
            List<Car> rightCars = loco.EnumerateCoupled(Car.LogicalEnd.B).ToList();
            bool left = noCarsToSort(leftCars);
            bool right = noCarsToSort(rightCars);



            // With nothing to sort on either side, modes other than 3 and 4 announce completion
            // and switch to 4. In modes 3 and 4 execution falls through, so the pending hump check
            // and the brake wait still run.
            if (left && right)
            {
                if (Storage.Mode != 3 && Storage.Mode != 4)
                {
                    Multiplayer.Broadcast("Sorting finished at " + Industry.name);
                    // The stop notice is posted to the locomotive only on the host.
                    if (StateManager.IsHost) loco.PostNotice("ai-stop", "Sorting finished");
                    Storage.Mode = 4;
                    return;
                }
            }
            // Cars on both ends at once are refused: StopPr releases the regulated handbrakes and
            // stops ticking, and the mode resets to 0.
            if (!left && !right)
            {
                Multiplayer.Broadcast("Too many Cars to Sort at " + Industry.name + ". Only attach cars to one end of the engine");
                StopPr();
                Storage.Mode = 0;
                return;
            }
            // switching to cars on the side of the locomotive with the correct number of cars
            List<Car> unsortedCars = left ? leftCars : rightCars;
             
            if (Storage.Mode == 1)
            {
                // Before mode 1 sends the locomotive onto the hump span, that span must hold no
                // cars.
                List<Car> carsOnEntry = OpsController.Shared.CarsAtPosition(new OpsCarPosition("", "", new TrackSpan[] { trackSpans[0] })).ToList();

                if (carsOnEntry.Count() > 0)
                {
                    Multiplayer.Broadcast("Aborted Sorting at " + Industry.name + " . Move cars off the Hump");
                    StopPr();
                    Storage.Mode = 0;
                    return;
                }
                // The waypoint is the middle of the hump span, reached by moving from its upper
                // location by half the span length; for example, 40 along a span of length 80.
                orderHelper.SetOrdersValue(AutoEngineerMode.Waypoint);
                Location? trackSpanUpper = trackSpans[0].upper;
                // Without an upper location the mode stays 1, and the waypoint is tried again on
                // the next step.
                if (trackSpanUpper is null) return;
                Location waypointLocation = Graph.Shared.LocationByMoving(trackSpanUpper.Value, trackSpans[0].Length / 2.0f, false, true);
                orderHelper.SetWaypoint(waypointLocation, "");
                Storage.LastCar = unsortedCars.Last();
                Storage.Mode = 3;
                // Clears the coupled flag on both cars between LastCar and its neighbour, at
                // logical end B when left is true and at A otherwise.
                Storage.LastCar.ApplyEndGearChange(left ? Car.LogicalEnd.B : Car.LogicalEnd.A, Car.EndGearStateKey.IsCoupled, 0f);
                // Records that logical end as a physical end. With FrontIsA true, A is F and B is
                // R, so left gives R; with FrontIsA false the mapping flips.
                Storage.LastCarEnd = left ? Storage.LastCar.FrontIsA ? Car.End.R : Car.End.F : Storage.LastCar.FrontIsA ? Car.End.F : Car.End.R;
                if (Storage.LastCar.TryGetAdjacentCar(left ? Car.LogicalEnd.B : Car.LogicalEnd.A, out Car car))
                    car.ApplyEndGearChange(left ? Car.LogicalEnd.A : Car.LogicalEnd.B, Car.EndGearStateKey.IsCoupled, 0f);

                return;
            }
            // Mode 2 releases the next cut once the route to LastCar's approach span can be lined.
            if (Storage.Mode == 2)
            {
                if (Storage.LastCar == null)
                {
                    Storage.LastCar = unsortedCars.Last();
                }
                // lastCarSpan is an index into approachSpans. It is kept across steps while
                // switches are still being lined, and reset to -1 after each release attempt.
                if (lastCarSpan == -1) lastCarSpan = spanForCar(Storage.LastCar);
                
                // SetSwitches returns false while another car occupies the approach span or a
                // switch refuses to move; in that case the else branch runs.
                bool readyToAttach = SetSwitches(approachSpans.ElementAt(lastCarSpan));

                if (readyToAttach)
                {
                    // Reversed so the loop walks from the far end toward the locomotive. Index 0
                    // is expected to be LastCar, and car i has i cars ahead of it in the cut.
                    unsortedCars.Reverse();

                    // Stops at the first car that must stay behind; that car becomes the new
                    // LastCar, and cars 0 to i-1 form the cut. Example: with CutLength 3 and all
                    // cars bound for one span, the loop stops at i = 3 and releases three cars.
                    for (int i = 1; i < unsortedCars.Count; i++)
                    {
                        Car car = unsortedCars[i];
                        // true when car is not on the same span as the last car
                        bool needToSwitch = spanForCar(car) != lastCarSpan;
                        bool atEngine = Equals(car, loco);
                        // true when a non bleeding situation car is attached to an engine
                        // also true for non bleed handling cars manually designated as 'L'
                        bool cutting = car.CarType == "LS" || car.CarType == "LT" || car.CarType == "LD" ? LAttachedToEngine(unsortedCars, i) : false;
                        // if the Track choice exceeds the number of cars to cut at a time
                        bool enoughCars = Storage.CutLength != 0 && i >= Storage.CutLength;

                        //bleed the tailcar on the next step to retain the pressure of the Car attached
                        CarPropertyChanges.SetBleed(unsortedCars[i - 1]);

                        // If no car meets a condition, the loop ends without a release and the
                        // mode stays 2.
                        if (needToSwitch || atEngine || cutting || enoughCars)
                        {
                            // The direction flag is loco.FrontIsA XOR left, so it flips with
                            // either the locomotive's orientation or the side in use.
                            orderHelper.SetOrdersValue(AutoEngineerMode.Road, (loco.FrontIsA ^ left), 5, 200f, null);
                            // The outgoing cut is tracked through its car LastCar, so
                            // ApplyHandbrakesHump regulates it once it separates from the
                            // locomotive's set.
                            brakingCars.Add(Storage.LastCar);
                            Storage.LastCar = car;
                            Storage.LastCarEnd = left ? Storage.LastCar.FrontIsA ? Car.End.R : Car.End.F : Storage.LastCar.FrontIsA ? Car.End.F : Car.End.R;
                            // Same end handling as in mode 1, now applied to the new LastCar.
                            Storage.LastCar.ApplyEndGearChange(left ? Car.LogicalEnd.B : Car.LogicalEnd.A, Car.EndGearStateKey.IsCoupled, 0f);
                            if (Storage.LastCar.TryGetAdjacentCar(left ? Car.LogicalEnd.B : Car.LogicalEnd.A, out Car car2))
                                car2.ApplyEndGearChange(left ? Car.LogicalEnd.A : Car.LogicalEnd.B, Car.EndGearStateKey.IsCoupled, 0f);

                            bleeds.Clear();

                            // Each car of the cut is bled and remembered, so the else branch can
                            // repeat the bleed while the cut rolls.
                            for (int j = i - 1; j >= 0; j--)
                            {
                                CarPropertyChanges.SetBleed(unsortedCars[j]);
                                bleeds.Add(unsortedCars[j]);
                            }

                            Storage.Mode = 3;
                            break;
                        }
                    }
                    // Reset even when nothing was released, so spanForCar is evaluated again for
                    // LastCar on the next step.
                    lastCarSpan = -1;
                }
                else
                {
                    // reset the bleed and release the airpressure when the car stopped moving
                    if (Storage.LastCarEnd != null)
                    {
                        // Looks for a car at the stored end. When one is found, LastCar's coupler
                        // at that end is clicked and tracking of bled cars stops.
                        Storage.LastCar.TryGetAdjacentCar(Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd), out Car adjCar);
                        if (adjCar != null)
                        {
                            if (Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd) == Car.LogicalEnd.A)
                            { Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearA.Coupler); }
                            else
                            { Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearB.Coupler); }
                            bleeds.Clear();
                        }
                        // Bleeds again only those cars whose brake percent is still nonzero.
                        foreach (Car bcar in bleeds)
                        {
                            if (bcar.air.brakePercent != 0) CarPropertyChanges.SetBleed(bcar);
                        }
                    }
                }
            }
            // Once LastCar is among the cars on the hump span, its coupler at LastCarEnd is
            // clicked. The engineer then gets yard mode with arguments true, 0 and 0, and mode 2
            // takes over.
            if (Storage.Mode == 3)
            {
                if (OpsController.Shared.CarsAtPosition(new OpsCarPosition("", "", new TrackSpan[] { trackSpans[0] })).Contains(Storage.LastCar))
                {

                    Coupler clickCoupler = Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd) == Car.LogicalEnd.A ? Storage.LastCar.EndGearA.Coupler : Storage.LastCar.EndGearB.Coupler;
                    Storage.LastCar.HandleCouplerClick(clickCoupler);

                    orderHelper.SetOrdersValue(AutoEngineerMode.Yard, true, 0, 0f, null);
                    Storage.Mode = 2;
                }
            }
            // The finish waits until ApplyHandbrakesHump has dropped every tracked car.
            if (Storage.Mode == 4)
            {
                if (brakingCars.Count == 0)
                {
                    StopPr();
                    Storage.Mode = 0;
                    return;
                }
            }
            
        }

        /// <summary>
        /// Lines every switch along span so that the route runs onto it. Returns false when any car
        /// other than LastCar is on the span, or when a switch cannot be set. Switches already
        /// thrown before a refusal stay thrown, and the next step retries the whole span.
        /// </summary>
        bool SetSwitches(TrackSpan span)
        {
            // ensures that occupied tracks are not switched
            if (OpsController.Shared.CarsAtPosition(new OpsCarPosition("", "", new TrackSpan[] { span })).Except(new List<Car> { Storage.LastCar }).Count() > 0)
            {
                return false;
            }
            List<TrackSegment> segments = span.GetSegments().ToList();
            Graph graph = Graph.Shared;
            // Adjacent segments share end nodes, so this set makes each switch node be handled
            // only once.
            HashSet<TrackNode> setNodes = new HashSet<TrackNode>();
            foreach (TrackSegment segment in segments)
            {
                if (graph.IsSwitch(segment.a) && !setNodes.Contains(segment.a))
                {
                    // Splits the switch into default, normal and reversed legs. The leg that lies
                    // in span decides the request: false for normal, true for reversed.
                    graph.DecodeSwitchAt(segment.a, out TrackSegment aDefault, out TrackSegment aN, out TrackSegment aR);
                    if (segments.Contains(aN))
                    {
                        if (!TrainController.Shared.CanSetSwitch(segment.a, false, out Car d))
                        {
                            return false;
                        }
                        TrainController.Shared.HandleRequestSetSwitch(new RequestSetSwitch(segment.a.id, false), default(Game.LocalPlayer));
                    }
                    if (segments.Contains(aR))
                    {
                        if (!TrainController.Shared.CanSetSwitch(segment.a, true, out Car d))
                        {
                            return false;
                        }
                        TrainController.Shared.HandleRequestSetSwitch(new RequestSetSwitch(segment.a.id, true), default(Game.LocalPlayer));
                    }
                    setNodes.Add(segment.a);
                }
                // Same handling for the segment's other end node.
                if (graph.IsSwitch(segment.b) && !setNodes.Contains(segment.b))
                {
                    graph.DecodeSwitchAt(segment.b, out TrackSegment bDefault, out TrackSegment bN, out TrackSegment bR);
                    if (segments.Contains(bN))
                    {
                        if (!TrainController.Shared.CanSetSwitch(segment.b, false, out Car d))
                        {
                            return false;
                        }
                        TrainController.Shared.HandleRequestSetSwitch(new RequestSetSwitch(segment.b.id, false), default(Game.LocalPlayer));
                    }
                    if (segments.Contains(bR))
                    {
                        if (!TrainController.Shared.CanSetSwitch(segment.b, true, out Car d))
                        {
                            return false;
                        }
                        TrainController.Shared.HandleRequestSetSwitch(new RequestSetSwitch(segment.b.id, true), default(Game.LocalPlayer));
                    }
                    setNodes.Add(segment.b);
                }
            }
            return true;
        }

        /// <summary>
        /// Regulates released cuts by toggling the handbrake of each tracked car against thresholds
        /// that depend on weight. It also sets the handbrake on every car standing on a receiving
        /// span in SpanList.
        /// </summary>
        void ApplyHandbrakesHump()
        {
            List<Car> carsOnEntry = OpsController.Shared.CarsAtPosition(new OpsCarPosition("", "", SpanList.ToArray())).ToList();
            List<Car> removeCars = new List<Car>();
            // Values outside 2 to 15 mph fall back to 8; for example, 20 gives 8 and 5 stays 5.
            float targetMph = (targetSpeed >= 2.0f && targetSpeed <= 15.0f) ? targetSpeed : 8f;

            foreach (var car in brakingCars)
            {
                if (car == null)
                {
                    removeCars.Add(car);
                    continue;
                }
                // A car still in the selected locomotive's set has not been cut loose yet, so it
                // is skipped this call.
                var list = car.set.Cars.ToList();
                if (list.Contains(Storage.SelectedLoco)) continue;

                // Sums the weight of the whole cut, not only the tracked car.
                float weight = list.Sum((car) => car.Weight);
                // lighter cars need the handbreak to be released later
                float maxSpeed = weight > 200000 ? targetMph + 0.5f : -0.000010f * weight + 2.5f + targetMph;
                // At 200000 or below, both thresholds fall by 0.00001 per unit of weight. At
                // 100000 with target 8, maxSpeed is 9.5 and minSpeed is 9. At 200000 they are 8.5
                // and 8, which matches the heavier branch.
                float minSpeed = weight > 200000 ? targetMph : -0.000010f * weight + 2.0f + targetMph;

                // Between minSpeed and maxSpeed the handbrake is left as it is, which keeps it
                // from toggling on every call. A car below 0.2 mph or on a receiving span is
                // released and dropped from tracking.
                if (car.VelocityMphAbs > maxSpeed)
                {
                    CarPropertyChanges.SetHandbrake(car, true);
                }
                else if (car.VelocityMphAbs < 0.2f || carsOnEntry.Contains(car))
                {
                    CarPropertyChanges.SetHandbrake(car, false);
                    removeCars.Add(car);
                }
                else if (car.VelocityMphAbs < minSpeed)
                {
                    CarPropertyChanges.SetHandbrake(car, false);
                }
            }
            // Cars are removed after the loop, because the set cannot change while it is being
            // enumerated.
            foreach (var removeCar in removeCars) brakingCars.Remove(removeCar);

            // Runs after the releases above, so a tracked car that reached a receiving span ends
            // this call with its handbrake set.
            foreach (var car in carsOnEntry)
            {
                CarPropertyChanges.SetHandbrake(car, true);
            }
        }

        /// <summary>
        /// Lead cars of released cuts whose handbrakes are being regulated. Mode 2 adds to it,
        /// ApplyHandbrakesHump and StopPr empty it, and mode 4 waits until it is empty.
        /// </summary>
        private HashSet<Car> brakingCars = new HashSet<Car>();

        /// <summary>
        /// When BPDefaultTrack returns false, the cut length, button, destination and loadout
        /// controls are left out.
        /// </summary>
        public override void BuildPanel(UIPanelBuilder builder1)
        {
            builder1.AddSection("YardComponent", delegate (UIPanelBuilder builder2)
            {
                if (areaList == null) init();

                BPLoco(builder2);
                if (!BPDefaultTrack(builder2)) return;
                BPCutLenght(builder2);
                BPButton(builder2);

                BPDestinations(builder2);
                BPLoadouts(builder2);
            }, 0f);
        }

        /// <summary>
        /// The dropdown index maps straight to CutLength: index 0 ("unlimited") stores 0, which
        /// Service treats as no limit, and index n stores n cars per cut.
        /// </summary>
        private void BPCutLenght(UIPanelBuilder builder2)
        {
            List<string> v = new List<string> { "unlimited", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
            builder2.AddField("Max cars per cut:", builder2.AddDropdown(v, Storage.CutLength, delegate (int newValue)
            {
                Storage.CutLength = newValue;
                builder2.Rebuild();
            })).Tooltip("Max number of cars that will be releasd in one cut", "0 for unlimited");
        }

        /// <summary>
        /// Throttle counter for Service, cycling 0 to 3.
        /// </summary>
        private int spacer = 0;

        /// <summary>
        /// Target hump speed in mph. ApplyHandbrakesHump uses 8 when it is outside 2 to 15, and
        /// DeserializeComponent may replace it.
        /// </summary>
        public float targetSpeed = 8.0f;

        /// <summary>
        /// Index into approachSpans for LastCar's destination; -1 means it has not been computed
        /// yet.
        /// </summary>
        private int lastCarSpan = -1;

        /// <summary>
        /// Holds each other component's trackSpans[1], with the same indices as SpanList and
        /// SpanListDefault.
        /// </summary>
        public List<TrackSpan> approachSpans = new List<TrackSpan>();

        /// <summary>
        /// Loops until the coroutine is stopped, calling Tick every 0.05 s.
        /// </summary>
        private System.Collections.IEnumerator Ticker()
        {
            WaitForSeconds t = new WaitForSeconds(0.05f);
            while (true)
            {
                yield return t;
                Tick();
            }
        }

        private void Tick()
        {
            Service(default(IndustryContext));
        }

        public override void StartPr()
        {
            this.cor = this.StartCoroutine(Ticker());
        }

        /// <summary>
        /// Releases the handbrakes of cuts still being regulated before forgetting them, then stops
        /// ticking.
        /// </summary>
        public override void StopPr()
        {
            foreach (Car brakingCar in brakingCars)
            {
                CarPropertyChanges.SetHandbrake(brakingCar, false);
            }
            brakingCars.Clear();
            if (this.cor != null) this.StopCoroutine(this.cor);
            this.cor = null;
        }

        /// <summary>
        /// Reads targetSpeed from the component's extra data only when that key is present;
        /// otherwise the 8 mph default stays.
        /// </summary>
        public override void DeserializeComponent(SerializedComponent serializedComponent, PatchingContext ctx)
        {
            if (serializedComponent.ExtraData != null)
                if (serializedComponent.ExtraData.Keys.Contains("targetSpeed"))
                {
                    this.targetSpeed = (float)serializedComponent.ExtraData["targetSpeed"];
                }
        }
    }
}
