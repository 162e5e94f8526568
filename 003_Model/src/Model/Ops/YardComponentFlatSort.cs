/*
 * Runs a yard-sorting routine as a state machine kept in Storage.Mode, advancing one step per
 * Service call. Mode 0 idles. Mode 1 takes the last car in the engine's coupled list and sets an
 * autoengineer waypoint onto that car's span. Mode 3 waits and checks the coupling at the last
 * car, and mode 2 uncouples the cars that stay on that span and then loops straight back into mode
 * 1. The selected locomotive, last car and last car end live in Storage between calls, while the
 * cut cars and the mode-3 pass counter are fields of this instance. Sorting ends when neither end
 * of the engine has cars to sort, and stops when both ends do or a target span is full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using UnityEngine;

using Network;
using Newtonsoft.Json;
using Game.Messages;
using Game.Notices;
using KeyValue.Runtime;
using Serilog;

using Model;
using Model.AI;
using Model.Definition;
using Model.Definition.Data;
using Model.OpsNew;
using Model.Physics;
using Network.Messages;
using Track;
using Game.Events;
using UI.EngineControls;

using YardSort;
using static YardSort.SerilogUtilities;
using StrangeCustoms.Tracks;
using UI.Map;
using static Model.Car;

namespace Model.Ops
{
    internal class YardComponentFlatSort : YardComponent
    {
        /// <summary>
        /// No extra validation is done for this component.
        /// </summary>
        protected override void ValidateIndustryComponent()
        {
        }
        /// <summary>
        /// Cars on each side of the most recent cut made in mode 2; the first mode-3 pass logs
        /// their sets and then clears them.
        /// </summary>
        private Car dbugSetCar1 = null;
        private Car dbugSetCar2 = null;
        /// <summary>
        /// Counts mode-3 passes since mode 1 last set a waypoint; once it exceeds three, mode 3
        /// hands over to mode 2.
        /// </summary>
        private int m3count = 0;

        public override void Service(IIndustryContext ctx)
        {
            Car outCarA;
            Car outCarB;
            // Lazily builds the area data on the first call, while areaList is still null.
            if (areaList == null) init();

            // With no selected locomotive the whole call does nothing.
            BaseLocomotive engine = Storage.SelectedLoco;
            if (engine != null)
            {
                // Mode 0 means idle, so no orders are touched.
                if (Storage.Mode == 0) { return; }

                AutoEngineerOrdersHelper ordersHelper = new AutoEngineerOrdersHelper(engine, new AutoEngineerPersistence(engine.KeyValueObject));
                List<Model.Car> coupledA = engine.EnumerateCoupled(Model.Car.LogicalEnd.A).ToList<Model.Car>();
                List<Model.Car> coupledB = engine.EnumerateCoupled(Model.Car.LogicalEnd.B).ToList<Model.Car>();
                // Each end is checked separately, because the routine only proceeds when exactly
                // one end still carries cars to sort.
                bool AisClean = noCarsToSort(coupledA);
                bool BisClean = noCarsToSort(coupledB);

                if (AisClean && BisClean) //If finished
                {
                    Multiplayer.Broadcast($"Sorting finished at {Industry.name}");
                    // Hands the engine back to yard mode with the given values and idles the state
                    // machine.
                    ordersHelper.SetOrdersValue(AutoEngineerMode.Yard, true, 0, 0f);
                    engine.PostNotice("ai-stop", "Sorting finished");
                    Storage.Mode = 0;
                }
                else if (!AisClean && !BisClean) //if too many cars - fail
                {
                    // When both ends are loaded, the routine does not choose an end; it goes idle
                    // without changing orders.
                    Multiplayer.Broadcast($"Too many Cars to Sort at {Industry.name}. Only attach cars to one end of the engine");
                    Storage.Mode = 0;
                }
                else //Working, AisClean XOR
                {
                    // Take the end that still has cars to sort; the other end is clean.
                    List<Car> carList = AisClean ? coupledA : coupledB;

                    if (Storage.Mode == 1) // Sorting - get car to deliver
                    {
                        // The last car in the list is the one to deliver, and it is kept in
                        // Storage so mode 2 can find where to cut after the move.
                        Storage.LastCar = carList.Last<Car>();
                        // spanForCar yields an index into SpanList, so the span chosen for the car
                        // is looked up by position.
                        TrackSpan target_span = SpanList.ElementAt(spanForCar(Storage.LastCar));

                        //Calculate cars on Target within set and with engie attempting
                        IEnumerable<Car> trackSetList = OpsController.Shared.CarsAtPosition(new OpsCarPosition("", "", new TrackSpan[] { target_span }));

                        // Puts the engineer in waypoint mode before a helper places the actual
                        // waypoint.
                        ordersHelper.SetOrdersValue(AutoEngineerMode.Waypoint, null, null, null, null); //nullprop means no change. SetTN unaffected
                        
                        // Chooses where to stop: either the empty end of the span, or just past
                        // cars already standing on it.
                        if (trackSetList.Count() != 0) //something in targetSpan
                        {
                            //Check AllCarsList vs cars on Target
                            if (trackSetList.Intersect(carList).Count() > 0) //Attempting cars overlap some but not all with targetSpan - partial choo, some exempty some nonempty
                            {
                                // For example, if the span holds only cars X and Y and both are in
                                // carList, Except is empty and the span is treated as empty.
                                if (trackSetList.Except(carList).Count() == 0) // No occupied cars on target (all target cars also attempting)
                                {
                                    if (WaypointToEmptyTrack(ordersHelper, target_span)) //Failed Waypoint
                                        return;
                                }
                                else //Some occupied cars on target - set waypoint to occupied cars
                                {
                                    // Only cars outside the moving cut are passed, so the waypoint
                                    // targets a car that is standing on the span.
                                    if (WaypointToOcuupiedTrack(ordersHelper, target_span, trackSetList.Except(carList))) //Failed Waypoint
                                        return;
                                }
                            }
                            else //Attempting cars don't overlap with targetSpan - choo to nonempty
                            {
                                if (WaypointToOcuupiedTrack(ordersHelper, target_span, trackSetList)) //Failed Waypoint
                                    return;
                            }
                        }
                        else //empty set, set waypoint to track end of span
                        {
                            if (WaypointToEmptyTrack(ordersHelper, target_span)) //Failed Waypoint
                                return;
                        }

                        // Once the waypoint is placed, mode 3 waits with a fresh pass count.
                        Storage.Mode = 3;
                        m3count = 0;
                    }
                    else if (Storage.Mode == 2) // Unsorting - got to waypoint, cars arriving. Begin decoupling
                    {
                        OrderWaypoint? waypoint = ordersHelper.Orders.Waypoint;
                        // Acts only once the engineer has no waypoint left; while one is pending,
                        // this call does nothing.
                        if (waypoint.ToString() == "") //No Waypoint Set - Check whether CO is needed
                        {
                            carList.Reverse(); //Order flipped so behind the engine becomes index 0;
                            // skip turns to 1 once LastCar is met, so earlier cars are ignored and
                            // carList[i - 1] is a valid index whenever a cut is made.
                            int skip = 0;
                            //CARCOUPLING

                            for (int i = 0; i < carList.Count; i++)
                            {
                                Car c = carList[i];
                                if (skip == 0)
                                {
                                    if (c.Equals(Storage.LastCar))
                                    {
                                        skip = 1;
                                        continue;
                                    }
                                }

                                if (skip == 1)
                                {
                                    // Cut where the cars stop belonging to the last car's span, at the engine, or at a lead car attached to the engine
                                    bool otherSpan = spanForCar(c) != spanForCar(Storage.LastCar);
                                    bool isEngine = c.Equals(engine);
                                    // LAttachedToEngine is asked only about the three lead car
                                    // types; every other type counts as not attached.
                                    bool leadAttached = (c.CarType == "LS" || c.CarType == "LT" || c.CarType == "LD") ? LAttachedToEngine(carList, i) : false;
                                    if (otherSpan || isEngine || leadAttached)
                                    {
                                        // Logs the set of the cut car before it is uncoupled.
                                        logSet(c);

                                        //I'm sure there's a way to do this generally but I can't be bothered
                                        c.TryGetAdjacentCar(Car.LogicalEnd.A, out outCarA);
                                        c.TryGetAdjacentCar(Car.LogicalEnd.B, out outCarB);

                                        //More copious error handling
                                        logger.Information("{thisIndustryname} Info Dump: -1:{carsm1DisplayName}{carsp1}{A}{B}", Industry.name, carList[i - 1].DisplayName, carList.Count > i + 1 ? ", +1:" + carList[i + 1].DisplayName : "", outCarA != null ? ", A:" + outCarA.DisplayName : "", outCarB != null ? ", B:" + outCarB.DisplayName : "");
                                        // Sets the handbrake on the car left behind so it holds
                                        // still once separated.
                                        CarPropertyChanges.SetHandbrake(carList[i - 1], true);

                                        // Finds which logical end of c faces carList[i - 1]; end A
                                        // is tried first, and B only if A did not match.
                                        bool CoDone = false;
                                        if (outCarA != null)
                                            if (outCarA.id == carList[i - 1].id)
                                            {
                                                // Closes both facing anglecocks before opening the
                                                // coupler.
                                                carList[i - 1].ApplyEndGearChange(Car.LogicalEnd.B, Car.EndGearStateKey.Anglecock, 0f);
                                                c.ApplyEndGearChange(Car.LogicalEnd.A, Car.EndGearStateKey.Anglecock, 0f);
                                                c.HandleCouplerClick(c.EndGearA.Coupler);
                                                logger.Information("{indName}: Decoupled {ccarName} from {cars1Name} at NOA{FR}", Industry.name, c.DisplayName, carList[i - 1].DisplayName, c.LogicalToEnd(Car.LogicalEnd.A) == Car.End.F ? "F" : "R");

                                                // Mode 3 reads this physical end against
                                                // Storage.LastCar as it is set by the mode-1 pass
                                                // that follows.
                                                Storage.LastCarEnd = c.LogicalToEnd(Car.LogicalEnd.A);
                                                CoDone = true;
                                            }
                                        if (outCarB != null && !CoDone)
                                            if (outCarB.id == carList[i - 1].id)
                                            {
                                                carList[i - 1].ApplyEndGearChange(Car.LogicalEnd.A, Car.EndGearStateKey.Anglecock, 0f);
                                                c.ApplyEndGearChange(Car.LogicalEnd.B, Car.EndGearStateKey.Anglecock, 0f);
                                                c.HandleCouplerClick(c.EndGearB.Coupler);
                                                logger.Information("{indName}: Decoupled {ccarName} from {carsm1Name} at NOB{FR}", Industry.name, c.DisplayName, carList[i - 1].DisplayName, c.LogicalToEnd(Car.LogicalEnd.B) == Car.End.F ? "F" : "R");

                                                Storage.LastCarEnd = c.LogicalToEnd(Car.LogicalEnd.B);
                                                CoDone = true;
                                            }
                                        // Neither neighbour is the previous car, so no cut is
                                        // made. Returning keeps mode 2, so the next call retries.
                                        if (!CoDone)
                                        {
                                            logger.Information("{IndName}: ERROR: NLC {ccarName} can't find LCC {carsm1Name} ({OutCarAName},{OutCarBName})", Industry.name, c.DisplayName, carList[i - 1].DisplayName, outCarA != null ? outCarA.DisplayName : "no Car", outCarB != null ? outCarB.DisplayName : "no Car");
                                            return;
                                        }
                                        // Kept so the first mode-3 pass can log the sets on both
                                        // sides of the cut.
                                        dbugSetCar1 = c;
                                        dbugSetCar2 = carList[i - 1];
                                        //CO
                                        ordersHelper.ClearWaypoint();
                                        // Only one cut is made per pass.
                                        break;
                                    }
                                }

                            }

                            // Whether or not a cut was made, the routine goes straight into mode 1
                            // in the same call. Service never reads its context, so a default one
                            // is passed.
                            Storage.Mode = 1;
                            this.Service(default(IndustryContext));
                        }
                        else //There is a waypoint set. Maybe don't actually need to do anything.
                        {
                        }
                    }
                    else if (Storage.Mode == 3) // service to make it give up
                    {
                        // The engine moving faster than 3 mph, or the fifth pass (count 4),
                        // switches to mode 2. The rest of this pass still runs.
                        if (Storage.SelectedLoco.VelocityMphAbs > 3)
                            Storage.Mode = 2;
                        if (m3count > 3)
                            Storage.Mode = 2;
                        // On the first pass only, dumps the sets recorded at the last cut and
                        // forgets them.
                        if(m3count == 0)
                        {
                            if (dbugSetCar1 != null)
                            {
                                logSet(dbugSetCar1);
                                dbugSetCar1 = null;
                            }
                            if (dbugSetCar2 != null)
                            {
                                logSet(dbugSetCar2);
                                dbugSetCar2 = null;
                            }

                        }
                        m3count++;
                        //check carlink status
                        if (Storage.LastCarEnd != null)
                        {
                            // pendingLink is the last car's gear at the recorded end, and
                            // settledLink is the gear at its other end.
                            Car.EndGear pendingLink = Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd) == Car.LogicalEnd.A ? Storage.LastCar.EndGearA : Storage.LastCar.EndGearB;
                            Car.EndGear settledLink = Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd) == Car.LogicalEnd.A ? Storage.LastCar.EndGearB : Storage.LastCar.EndGearA;

                            // If both ends are coupled and the recorded end's anglecock is closed,
                            // that end is uncoupled. This happens the same way whether the other
                            // anglecock is closed (UNVER) or open (VER).
                            if (pendingLink.IsCoupled)
                            {
                                if (settledLink.IsCoupled)
                                {
                                    if (!pendingLink.IsAnglecockOpen)
                                    {
                                        if (!settledLink.IsAnglecockOpen)
                                        {
                                            if (Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd) == Car.LogicalEnd.A)
                                            {
                                                Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearA.Coupler);
                                                logger.Information("{industryName}: UNVER Decoupled {LastCarName} at CDA{FR}", Industry.name, Storage.LastCar.DisplayName, Storage.LastCar.LogicalToEnd(Car.LogicalEnd.A) == Car.End.F ? "F" : "R");
                                            }
                                            else
                                            {
                                                Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearB.Coupler);
                                                logger.Information("{industryName}: UNVER Decoupled {LastCarName} at CDB{FR}", Industry.name, Storage.LastCar.DisplayName, Storage.LastCar.LogicalToEnd(Car.LogicalEnd.B) == Car.End.F ? "F" : "R");
                                            }
                                        }
                                        else
                                        {
                                            if (Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd) == Car.LogicalEnd.A)
                                            {
                                                Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearA.Coupler);
                                                logger.Information("{industryName}: VER Decoupled {LastCarName} at CDA{FR}", Industry.name, Storage.LastCar.DisplayName, Storage.LastCar.LogicalToEnd(Car.LogicalEnd.A) == Car.End.F ? "F" : "R");
                                            }
                                            else
                                            {
                                                Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearB.Coupler);
                                                logger.Information("{industryName}: VER Decoupled {LastCarName} at CDB{FR}", Industry.name, Storage.LastCar.DisplayName, Storage.LastCar.LogicalToEnd(Car.LogicalEnd.B) == Car.End.F ? "F" : "R");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With the recorded end open and the other end closed, the
                                        // other end is uncoupled instead and the recorded end is
                                        // flipped to match. For example, if LastCarEnd F maps to
                                        // logical B, coupler A is clicked and LastCarEnd becomes
                                        // R.
                                        if (!settledLink.IsAnglecockOpen) //Let it slide, the anglecocks get left open sometimes
                                        {
                                            if (Storage.LastCar.EndToLogical((Car.End)Storage.LastCarEnd) == Car.LogicalEnd.B)
                                            {
                                                Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearA.Coupler);
                                                logger.Information("{industryName}: SWVER Decoupled {LastCarName} at CDA{FR}", Industry.name, Storage.LastCar.DisplayName, Storage.LastCar.LogicalToEnd(Car.LogicalEnd.A) == Car.End.F ? "F" : "R");
                                            }
                                            else
                                            {
                                                Storage.LastCar.HandleCouplerClick(Storage.LastCar.EndGearB.Coupler);
                                                logger.Information("{industryName}: SWVER Decoupled {LastCarName} at CDB{FR}", Industry.name, Storage.LastCar.DisplayName, Storage.LastCar.LogicalToEnd(Car.LogicalEnd.B) == Car.End.F ? "F" : "R");
                                            }
                                            Storage.LastCarEnd = Storage.LastCarEnd == Car.End.F ? Car.End.R : Car.End.F;
                                        }
                                        else
                                        {
                                            // With both anglecocks open there is no rule to pick
                                            // an end, so only a log line is written.
                                            logger.Information("{industryName}: CONNECTION ERROR AlEG: {LastCarName}", Industry.name, Storage.LastCar.DisplayName);
                                        }
                                    }
                                }
                                else //Wait longer then swtich ends
                                {
                                    // The recorded end is coupled but the other is not, so
                                    // LastCarEnd is flipped and the next pass checks the other
                                    // end.
                                    logger.Information("{industryName}: CONNECTION ERROR WrE: {LastCarName}. Switching ends.", Industry.name, Storage.LastCar.DisplayName);
                                    Storage.LastCarEnd = Storage.LastCarEnd == Car.End.F ? Car.End.R : Car.End.F;
                                }
                            }
                            else
                            {
                                // The recorded end is already free, so only the state is logged.
                                if (settledLink.IsCoupled)
                                {
                                    logger.Information("{industryName}: CONNECTION NORMAL: {LastCarName}", Industry.name, Storage.LastCar.DisplayName);
                                }
                                else //should never happen
                                {
                                    logger.Information("{industryName}: CONNECTION ERROR NoE: {LastCarName}", Industry.name, Storage.LastCar.DisplayName);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when no waypoint was set, and the caller then leaves Service without
        /// entering mode 3.
        /// </summary>
        private bool WaypointToEmptyTrack(AutoEngineerOrdersHelper ordersHelper, TrackSpan targetSpan)
        {
            // An empty span gets its waypoint at the lower location, with no car id attached, and
            // false is returned.
            if (targetSpan.lower is Location lower_loc)
            {
                ordersHelper.SetWaypoint(lower_loc, "");
                return false;
            }
            else
            {
                // The broadcast names the span by the entry at the same index in SpanListDefault.
                Multiplayer.Broadcast($"{Industry.name}: {SpanListDefault.ElementAt(SpanList.IndexOf(targetSpan))}" + $": Error: Span {targetSpan.id} has lower location null");
                return true;
            }

        }

        /// <summary>
        /// Returns true when no waypoint was set. The full-span case also idles the state machine
        /// and clears the waypoint, while a null upper location only broadcasts.
        /// </summary>
        private bool WaypointToOcuupiedTrack(AutoEngineerOrdersHelper ordersHelper, TrackSpan targetSpan, IEnumerable<Car> carsOnSpan)
        {
            if (targetSpan.upper is Location upper_loc)
            {
                // If the last car on the span sits closer to the upper location than its own
                // length, there is no room to approach. For example, a car of length 15 centred 10
                // away counts as blocking.
                if (Vector3.Distance(carsOnSpan.Last<Car>().GetCenterPosition(Graph.Shared), upper_loc.GetPosition()) < carsOnSpan.Last<Car>().carLength)
                {
                    Multiplayer.Broadcast($"{Industry.name}: {SpanListDefault.ElementAt(SpanList.IndexOf(targetSpan))}" + $" is full or the entrance is blocked");
                    Storage.Mode = 0;
                    ordersHelper.ClearWaypoint();
                    return true;
                }

                ordersHelper.SetOrdersValue(AutoEngineerMode.Waypoint);
                // Aims just beyond whichever end of that car is nearer the upper location: F moved
                // by +1 or R moved by -1, with the car's id passed to the waypoint. For example,
                // with F at 10 and R at 25, F is used.
                if (Graph.Shared.GetDistanceBetweenClose(upper_loc, carsOnSpan.Last<Car>().LocationF) < Graph.Shared.GetDistanceBetweenClose(upper_loc, carsOnSpan.Last<Car>().LocationR))
                {
                    ordersHelper.SetWaypoint(Graph.Shared.LocationByMoving(carsOnSpan.Last<Car>().LocationF, +1f, false,
                            true), carsOnSpan.Last<Car>().id);
                }
                else
                {
                    ordersHelper.SetWaypoint(Graph.Shared.LocationByMoving(carsOnSpan.Last<Car>().LocationR, -1f, false,
                            true), carsOnSpan.Last<Car>().id);
                }
                return false;
            }
            else
            {
                Multiplayer.Broadcast($"{Industry.name}: {SpanListDefault.ElementAt(SpanList.IndexOf(targetSpan))}" + $": Error: Span {targetSpan.id} has upper location null");
                return true;
            }
        }


        /// <summary>
        /// Writes refCar's integration set to the log: the set id, then for each car its neighbours
        /// at logical ends A and B ("none" when absent) and whether its front is end A.
        /// </summary>
        public void logSet(Car refCar)
        {
            IntegrationSet integrationSet = refCar.set;
            logger.Information<string, uint>("New Set Info Dump ({modid}):{setid}", base.Industry.identifier, integrationSet.Id);
            foreach (Car c in integrationSet.Cars)
            {
                Car outCarA;
                Car outCarB;
                string nameA = c.TryGetAdjacentCar(Car.LogicalEnd.A, out outCarA) ? outCarA.DisplayName : "none";
                string nameB = c.TryGetAdjacentCar(Car.LogicalEnd.B, out outCarB) ? outCarB.DisplayName : "none";
                logger.Information("[Car: {id}:(EndA:{carA}),(EndB:{carB}),(FisA:{fisA})]", c.DisplayName, nameA, nameB, c.FrontIsA);

            }
        }
    }
}
