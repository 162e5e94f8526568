/*
 * Adds baggage and per-car passenger bonuses to the game's passenger handling through Harmony
 * patches. Load registers the CustomBonus component and applies every patch in the assembly, and
 * after OpsController wakes, SetupLoad adds a baggage load whose reference is kept in baggageLoad.
 * The loading and unloading prefixes take over PassengerStop's own methods: each trip's distance
 * picks a per-passenger weight from the mileage table in settings, and that baggage is spread
 * over, or taken from, the player-owned cars coupled to the served car. Passengers who bring
 * baggage board only when the consist has room for all of it. The expiration prefix replaces the
 * game's tick with cutoffs chosen by car kind, and the multiplier postfix adds bonuses whose
 * conditions RequirementFunctions checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Messaging;
using Game;
using Game.Messages;
using Game.State;
using HarmonyLib;
using MinoLor;
using Model;
using Model.Ops;
using Model.Ops.Definition;
using Model.Ops.Timetable;
using Model.Definition;
using Model.Definition.Data;
using Model.AI;
using Model.ComponentBuilders;
using UnityEngine;
using UnityModManagerNet;
using Serilog;
using MellaLin;



namespace MellaLin
{
    public static class Main
    {
        public static bool enabled;
        /// <summary>
        /// Filled by SetupLoad; GetCapacity, UnloadCar and LoadBaggage use its id to tell baggage
        /// slots from others, so they rely on SetupLoad having run first.
        /// </summary>
        public static Load baggageLoad;

        /// <summary>
        /// Kept for logging from the static baggage helpers, which receive no mod entry of their
        /// own.
        /// </summary>
        public static UnityModManager.ModEntry myEntry;
        /// <summary>
        /// Loaded once in Load, edited in place by OnGUI, written by OnSaveGUI, and read by
        /// GetBaggageForMiles each time passengers are served.
        /// </summary>
        public static Settings settings;

        // Called when the mod is loaded.
        private static bool Load(UnityModManager.ModEntry modEntry)
        {

            // Declared before the try so the catch can undo any patches already applied; it is
            // still null if registration throws first, hence the null-conditional unpatch.
            Harmony harmony = null;
            settings = Settings.Load<Settings>(modEntry);
            modEntry.OnGUI = OnGUI;
            modEntry.OnSaveGUI = OnSaveGUI;
            modEntry.OnToggle = OnToggle;

            myEntry = modEntry;
            try
            {
                // Registers CustomBonusComponent under the kind "CustomBonus", the same string as
                // its Kind property, with a builder instance, before any patch that reads the
                // component is applied.
                LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "CustomBonus", typeof(CustomBonusComponent), (IComponentBuilder)Activator.CreateInstance(typeof(CustomBonusComponentBuilder)));


                harmony = new Harmony(modEntry.Info.Id);
                // Applies every HarmonyPatch-marked class in this assembly: the map-load,
                // load-car, unload-car, expiration and bonus-multiplier patches below.
                harmony.PatchAll(Assembly.GetExecutingAssembly());

            }
            catch (Exception ex)
            {
                modEntry.Logger.LogException($"Failed to load {modEntry.Info.DisplayName}:", ex);
                harmony?.UnpatchAll(modEntry.Info.Id);
                // Returning false tells the mod manager the load failed.
                return false;
            }


            return true;
        }


        static void OnUpdate(UnityModManager.ModEntry modEntry, float dt)
        {

        }


        // Called when the mod is opened in the manager.
        static void OnGUI(UnityModManager.ModEntry modEntry)
        {

            settings.Draw(modEntry);
            GUILayout.Space(15);
            GUILayout.Label("Baggage Values");
            // Each entry is edited through ref on the shared objects GetEntries returns, so typed
            // values land in settings.milageEntries and reach disk through OnSaveGUI; the rows are
            // re-sorted by miles on the next draw.
            foreach (Settings.MilageEntry entry in settings.GetEntries())
            {
                UnityModManager.UI.DrawFloatField(ref entry.miles, "Miles");
                UnityModManager.UI.DrawIntField(ref entry.pounds, "Pounds");
            }

        }

        // Called when the mod is saved.
        static void OnSaveGUI(UnityModManager.ModEntry modEntry)
        {

            settings.Save(modEntry);

        }

        static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
        {
            enabled = value;
            return true;
        }

        public static void SetupLoad()
        {
            // The id check keeps a repeated call from appending a second bravario-baggage load to
            // the library.
            if (CarPrototypeLibrary.instance.LoadForId("bravario-baggage") == null)
            {
                baggageLoad = new Load();
                baggageLoad.name = "bravario-baggage";
                baggageLoad.units = Model.Definition.Data.LoadUnits.Pounds;
                baggageLoad.description = "Baggage";
                baggageLoad.payPerQuantity = 0f;
                // opsLoads is an array, so the load is added by building a longer copy and
                // assigning it back.
                CarPrototypeLibrary.instance.opsLoads = CarPrototypeLibrary.instance.opsLoads.Append(baggageLoad).ToArray();
            }
        }

        /// <summary>
        /// Gives pounds of baggage per passenger for a trip: the entry with the largest mileage
        /// strictly below the trip length wins. With the default table a 12-mile trip matches the
        /// 0, 5 and 10 mile entries and returns 35, a 5-mile trip matches only zero-mile entries
        /// and returns 0, and a trip over 45 miles returns 125. Disabled baggage or an empty table
        /// gives 0.
        /// </summary>
        public static float GetBaggageForMiles(float miles)
        {
            if (settings.EnableBaggage)
            {
                Settings.MilageEntry[] entries = settings.GetEntries();
                if (entries.Length > 0)
                {
                    // After filtering, the last element holds the greatest mileage below the trip.
                    entries = entries.Where(m => m.miles < miles).OrderBy(m => m.miles).ToArray();
                    if (entries.Length > 0)
                    {
                        return entries[entries.Length - 1].pounds;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Sums the room left for baggage over the car's load slots: a slot already holding baggage
        /// adds its maximum minus its quantity, an empty slot that accepts baggage adds its full
        /// maximum, and a slot holding another load adds nothing. Example: a 100 slot with 30
        /// baggage and an empty baggage-capable 50 slot give 120.
        /// </summary>
        private static float GetCapacity(Car car)
        {
            float totalCapacity = 0;
            var slots = car.Definition.LoadSlots;
            for (int index = 0; index < slots.Count; index++)
            {
                CarLoadInfo? loadInfo = car.GetLoadInfo(index);
                if (loadInfo.HasValue && loadInfo.Value.LoadId == baggageLoad.id)
                {
                    totalCapacity += slots[index].MaximumCapacity - loadInfo.Value.Quantity;
                }
                else if (slots[index].LoadRequirementsMatch(baggageLoad.id) && !loadInfo.HasValue)
                {
                    totalCapacity += slots[index].MaximumCapacity;
                }
            }
            return totalCapacity;
        }

        /// <summary>
        /// Room for baggage on the car plus every player-owned car coupled to it, truncated to
        /// whole pounds, so 120.9 gives 120; LoadCarReplacementPatch compares this with what a
        /// boarding group needs.
        /// </summary>
        public static int GetAvailableBaggage(Car car)
        {
            float totalCapacity = 0;
            totalCapacity += GetCapacity(car);
            foreach (Car c in car.EnumerateCoupled(Car.LogicalEnd.A))
            {
                // The consist includes the car itself, whose room is already counted.
                if (c.IsOwnedByPlayer && c != car)
                {
                    totalCapacity += GetCapacity(c);
                }
            }
            return (int)totalCapacity;
        }

        /// <summary>
        /// Takes up to amount of baggage out of this car's baggage slots in slot order and returns
        /// what is still owed. Example: amount 50 with slots holding 30 and 40 empties the first
        /// (20 left) and leaves 20 in the second, returning 0.
        /// </summary>
        private static float UnloadCar(Car car, float amount)
        {
            var slots = car.Definition.LoadSlots;
            for (int index = 0; index < slots.Count; index++)
            {
                Model.Definition.Data.LoadSlot slot = slots[index];
                CarLoadInfo? optional = car.GetLoadInfo(index);
                if (!optional.HasValue || optional.Value.LoadId != baggageLoad.id)
                {
                    continue;
                }

                CarLoadInfo carLoadInfo = optional.Value;
                float quantity = carLoadInfo.Quantity;
                // The clamp stops the slot at zero when more is owed than it holds, so only what
                // was present is removed.
                float newQuantity = Mathf.Clamp(carLoadInfo.Quantity - amount, 0f, slot.MaximumCapacity);
                // Near-empty slots are cleared to null instead of keeping a tiny quantity, which
                // lets GetCapacity count them as empty baggage-capable slots again.
                if (newQuantity < 0.001f)
                {
                    car.SetLoadInfo(index, null);
                }
                else
                {
                    carLoadInfo.Quantity = newQuantity;
                    car.SetLoadInfo(index, carLoadInfo);
                }

                // Subtracts what was actually removed, from the quantities before and after, not
                // the amount asked for.
                amount -= quantity - newQuantity;
            }

            return amount;
        }

        /// <summary>
        /// Places amount of baggage starting with the car itself, then each player-owned coupled
        /// car, subtracting whatever each Load call returns; it logs and stops once nothing is
        /// left. The caller checks room first with GetAvailableBaggage.
        /// </summary>
        public static void LoadBaggage(Car car, float amount)
        {
            amount -= OpsController.Shared.CarForId(car.id).Load(baggageLoad, amount);
            foreach (Car c in car.EnumerateCoupled(Car.LogicalEnd.A))
            {
                if (c.IsOwnedByPlayer)
                {
                    amount -= OpsController.Shared.CarForId(c.id).Load(baggageLoad, amount);
                    if (amount <= 0)
                    {
                        myEntry.Logger.Log("Loaded Baggage");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of LoadBaggage: removes from the car first, then from player-owned coupled
        /// cars, stopping once the remainder reaches zero; if the consist holds less, the method
        /// simply ends with the rest unremoved.
        /// </summary>
        public static void UnloadBaggage(Car car, float amount)
        {
            amount = UnloadCar(car, amount);
            foreach (Car c in car.EnumerateCoupled(Car.LogicalEnd.A))
            {
                if (c.IsOwnedByPlayer)
                {
                    amount = UnloadCar(c, amount);
                    if (amount <= 0)
                    {
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs SetupLoad after OpsController.Awake; the id check in SetupLoad makes repeated runs add
    /// nothing new.
    /// </summary>
    [HarmonyPatch(typeof(OpsController), "Awake")]
    static class OnMapDidLoadPatch
    {
        public static void Postfix()
        {
            Main.SetupLoad();
        }
    }

    /// <summary>
    /// Takes over PassengerStop.LoadCar: one allocation of waiting passengers boards the car only
    /// if the consist can hold their baggage.
    /// </summary>
    [HarmonyPatch(typeof(PassengerStop), "LoadCar")]
    static class LoadCarReplacementPatch
    {
        /// <summary>
        /// Private PassengerStop members are looked up by name once, when the class is first used,
        /// and called through reflection.
        /// </summary>
        private static MethodInfo MarkerForCarFunction = AccessTools.Method(typeof(PassengerStop), "MarkerForCar");
        private static MethodInfo PassengerCapacityFunction = AccessTools.Method(typeof(PassengerStop), "PassengerCapacity");
        private static MethodInfo AllocateWaitingPassengersForDestinationsFunction = AccessTools.Method(typeof(PassengerStop), "AllocateWaitingPassengersForDestinations");
        private static MethodInfo SaveStateFunction = AccessTools.Method(typeof(PassengerStop), "SaveState");
        private static MethodInfo FirePassengerStopServedFunction = AccessTools.Method(typeof(PassengerStop), "FirePassengerStopServed");
        private static MethodInfo OffsetWaitingFunction = AccessTools.Method(typeof(PassengerStop), "OffsetWaiting");

        /// <summary>
        /// Returning false skips the game's LoadCar; __result carries the answer instead: false
        /// when nothing was allocated, true when passengers were allocated, even if their baggage
        /// did not fit.
        /// </summary>
        public static bool Prefix(PassengerStop __instance, Car car, ref bool __result)
        {
            PassengerMarker passengerMarker = (PassengerMarker)MarkerForCarFunction.Invoke(__instance, new object[] { car });
            // Free seats are capacity minus passengers already aboard; zero or fewer ends the call
            // before any passengers are allocated.
            int freeSeats = (int)PassengerCapacityFunction.Invoke(__instance, new object[] { car }) - passengerMarker.TotalPassengers;

            if (freeSeats <= 0)
            {
                __result = false;
                return false;
            }

            // Slots 2 to 4 are out parameters that reflection writes back into this array, which
            // is why origin, destination and boarded are read from it after the call.
            object[] arguments = { freeSeats, passengerMarker.Destinations, null, null, null };
            int count = (int)AllocateWaitingPassengersForDestinationsFunction.Invoke(__instance, arguments);

            string origin = (string)arguments[2];
            string destination = (string)arguments[3];
            GameDateTime boarded = (GameDateTime)arguments[4];

            int baggageAmount = 0;
            PassengerStop.DistanceInfo distanceInfo;
            // The distance between the stops picks the per-passenger pounds, truncated and then
            // multiplied by the number boarding: 3 passengers on a 12-mile trip with the default
            // table need 3 × 35 = 105 pounds. No known distance means no baggage.
            if (Model.Ops.PassengerStop.TryCalculateMilesBetweenPassengerStops(destination, origin, out distanceInfo))
            {
                baggageAmount = count * (int)Main.GetBaggageForMiles(distanceInfo.DistanceInMiles);
            }


            bool loadedPeopleOnTrain = true;
            if (baggageAmount > 0)
            {
                // Baggage is loaded only if all of it fits across the consist; otherwise nothing
                // is loaded and the group is turned back below.
                if (Main.GetAvailableBaggage(car) >= baggageAmount)
                {
                    Main.LoadBaggage(car, baggageAmount);
                }
                else
                {
                    loadedPeopleOnTrain = false;
                }
            }
            // No allocated passengers means nothing boards; baggageAmount is then 0 as well, since
            // it scales with count.
            if (count <= 0)
            {
                __result = false;
                return false;
            }
            if (!loadedPeopleOnTrain && baggageAmount > 0)
            {
                // The group that did not fit is handed to OffsetWaiting with its origin,
                // destination, boarded time and count instead of being put on the car, and
                // __result is still true.
                OffsetWaitingFunction.Invoke(__instance, new object[] { origin, destination, boarded, count });
                __result = true;
                return false;
            }

            // Condition is read before the marker changes and passed with the count to
            // FirePassengerStopServed.
            float condition = car.Condition;
            passengerMarker.AddPassengers(destination, origin, count, boarded);
            car.SetPassengerMarker(passengerMarker);

            // State is saved after the marker is written back to the car, then the served event
            // fires.
            SaveStateFunction.Invoke(__instance, null);
            FirePassengerStopServedFunction.Invoke(__instance, new object[] { count, condition });

            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Takes over PassengerStop.UnloadCar: each call handles at most one passenger that
    /// TryRemovePassenger gives up at this stop, and takes that passenger's baggage off the
    /// consist.
    /// </summary>
    [HarmonyPatch(typeof(PassengerStop), "UnloadCar")]
    static class UnloadCarPrefix
    {
        private static MethodInfo MarkerForCarFunction = AccessTools.Method(typeof(PassengerStop), "MarkerForCar");
        private static MethodInfo SaveStateFunction = AccessTools.Method(typeof(PassengerStop), "SaveState");
        private static MethodInfo FirePassengerStopServedFunction = AccessTools.Method(typeof(PassengerStop), "FirePassengerStopServed");
        private static MethodInfo OffsetWaitingFunction = AccessTools.Method(typeof(PassengerStop), "OffsetWaiting");
        private static MethodInfo CalculateBonusMultiplierFunction = AccessTools.Method(typeof(PassengerStop), "CalculateBonusMultiplier");
        private static MethodInfo FirePassengerStopEdgeMovedFunction = AccessTools.Method(typeof(PassengerStop), "FirePassengerStopEdgeMoved");
        private static MethodInfo QueuePaymentFunction = AccessTools.Method(typeof(PassengerStop), "QueuePayment");

        public static bool Prefix(PassengerStop __instance, Car car, ref bool __result)
        {
            // The multiplier is computed first, from the car before this call changes its marker,
            // and is used for the payment below.
            float multiplier = (float)CalculateBonusMultiplierFunction.Invoke(__instance, new object[] { car });
            var passengerMarker = (PassengerMarker)MarkerForCarFunction.Invoke(__instance, new object[] { car });
            bool noLastStop = string.IsNullOrEmpty(passengerMarker.LastStopIdentifier);
            // When the car last stopped elsewhere, the move event fires with that previous stop; a
            // car with no last stop fires nothing. In both cases the marker then records this
            // stop.
            if (!noLastStop && passengerMarker.LastStopIdentifier != __instance.identifier)
            {
                FirePassengerStopEdgeMovedFunction.Invoke(__instance, new object[] { passengerMarker.LastStopIdentifier });
            }
            if (noLastStop || passengerMarker.LastStopIdentifier != __instance.identifier)
            {
                passengerMarker.LastStopIdentifier = __instance.identifier;
                car.SetPassengerMarker(passengerMarker);
            }
            string destination;
            string origin;
            GameDateTime boarded;
            // The marker is written back right after removal, so the car loses the passenger
            // whichever branch follows.
            if (passengerMarker.TryRemovePassenger(__instance.identifier, out destination, out origin, out boarded))
            {
                car.SetPassengerMarker(passengerMarker);
                // A passenger whose destination is this stop pays one fare with the multiplier;
                // any other removed passenger goes to OffsetWaiting here with a count of one, and
                // state is saved.
                if (destination == __instance.identifier)
                {
                    QueuePaymentFunction.Invoke(__instance, new object[] { 1, origin, __instance.identifier, multiplier });
                    FirePassengerStopServedFunction.Invoke(__instance, new object[] { -1, car.Condition });
                }
                else
                {
                    OffsetWaitingFunction.Invoke(__instance, new object[] { destination, origin, boarded, 1 });
                    SaveStateFunction.Invoke(__instance, null);
                    FirePassengerStopServedFunction.Invoke(__instance, new object[] { -1, car.Condition });
                }

                int baggageAmount = 0;
                PassengerStop.DistanceInfo distanceInfo;
                // Only one passenger's worth of baggage is unloaded, matching the single passenger
                // removed.
                if (Model.Ops.PassengerStop.TryCalculateMilesBetweenPassengerStops(origin, destination, out distanceInfo))
                {
                    baggageAmount = (int)Main.GetBaggageForMiles(distanceInfo.DistanceInMiles);
                    Main.UnloadBaggage(car, baggageAmount);
                }

                __result = true;
                return false;
            }
            // No passenger could be removed: report false and still skip the game's method.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Replaces PassengerExpiration.Tick: stops expire waiting passengers against a 4-hour cutoff,
    /// boarded groups expire against a cutoff chosen per car, and expired groups' baggage is
    /// unloaded with them.
    /// </summary>
    [HarmonyPatch(typeof(Model.Ops.PassengerExpiration), "Tick")]
    static class PassengerExperationTickPatch
    {
        static MethodInfo AllPassengerCarsFunction = AccessTools.Method(typeof(PassengerExpiration), "AllPassengerCars");
        public static bool Prefix(PassengerExpiration __instance)
        {
            IEnumerable<PassengerStop> passengerStops = PassengerStop.FindAll();
            var cars = (List<Car>)AllPassengerCarsFunction.Invoke(__instance, null);

            // Stops expire their waiting passengers against the time 4 hours before now.
            GameDateTime expiration = Game.TimeWeather.Now.AddingHours(-4f);
            using (StateManager.TransactionScope())
            {
                // Remove waiting passengers
                int count = 0;
                foreach (PassengerStop stop in passengerStops)
                {
                    count += stop.ExpirePassengers(expiration);
                }

                foreach (Car car in cars)
                {
                    // The cutoff is reset for each car, so one car's longer allowance does not
                    // carry over to the next.
                    expiration = Game.TimeWeather.Now.AddingHours(-4f);

                    // Any coupled Lounge car stretches the allowance to 5 hours; only the first
                    // CustomBonusComponent of each car is checked.
                    foreach (Car c in car.EnumerateCoupled(Car.LogicalEnd.A))
                    {
                        if (c.Definition.Components.OfType<CustomBonusComponent>().Any())
                        {
                            if (c.Definition.Components.OfType<CustomBonusComponent>().First().CarType == CustomBonusComponent.PassengerCarType.Lounge)
                            {
                                expiration = Game.TimeWeather.Now.AddingHours(-5f);
                                break;
                            }
                        }
                    }
                    // The car's own kind is applied last and overrides the consist result: Sleeper
                    // gives 12 hours, Lounge 5. A Coach, or a car without the component, keeps
                    // what the consist loop chose, so a coach coupled to a lounge gets 5 hours.
                    if (car.Definition.Components.OfType<CustomBonusComponent>().Any())
                    {
                        CustomBonusComponent component = car.Definition.Components.OfType<CustomBonusComponent>().First();
                        if (component.CarType == CustomBonusComponent.PassengerCarType.Sleeper)
                        {
                            expiration = Game.TimeWeather.Now.AddingHours(-12f);
                        }
                        else if (component.CarType == CustomBonusComponent.PassengerCarType.Lounge)
                        {
                            expiration = Game.TimeWeather.Now.AddingHours(-5f);
                        }
                    }




                    PassengerMarker? passengerMarker = car.GetPassengerMarker();
                    if (!passengerMarker.HasValue)
                    {
                        continue;
                    }

                    PassengerMarker marker = passengerMarker.GetValueOrDefault();
                    bool removedAny = false;
                    // Walking backward lets RemoveAt drop a group without shifting any group not
                    // yet visited.
                    for (int index = marker.Groups.Count - 1; index >= 0; index--)
                    {
                        PassengerGroup passengerGroup = marker.Groups[index];
                        // A group that boarded before the cutoff expires. Example: a sleeper's
                        // cutoff is 12 hours ago, so a group boarded 6 hours ago stays and one
                        // boarded 13 hours ago goes.
                        if (!(passengerGroup.Boarded >= expiration))
                        {
                            count += passengerGroup.Count;

                            PassengerStop.DistanceInfo distanceInfo;
                            if (Model.Ops.PassengerStop.TryCalculateMilesBetweenPassengerStops(passengerGroup.Origin, passengerGroup.Destination, out distanceInfo))
                            {
                                // Baggage for the whole group, per-passenger pounds times group
                                // size, is removed from the consist when the trip distance is
                                // known.
                                float baggageAmount = Main.GetBaggageForMiles(distanceInfo.DistanceInMiles) * passengerGroup.Count;
                                if (baggageAmount > 0)
                                {
                                    Main.UnloadBaggage(car, baggageAmount);
                                }
                            }

                            marker.Groups.RemoveAt(index);
                            removedAny = true;
                        }
                    }

                    // PassengerMarker is a struct taken out of a nullable, so the edited copy must
                    // be written back, and that happens only when a group was removed.
                    if (removedAny)
                    {
                        car.SetPassengerMarker(marker);
                    }
                }

                if (count > 0)
                {
                    Log.Information("Expired {count} passengers since {exp}.", count, expiration);
                }
                // Returning false skips the game's own Tick.
                return false;
            }
        }
    }
    /// <summary>
    /// Adds custom bonuses to the multiplier PassengerStop computes: each component whose
    /// conditions all hold adds BonusAmount minus 1, so one 1.25 bonus on a base of 1.0 gives 1.25
    /// and two give 1.5.
    /// </summary>
    [HarmonyPatch(typeof(PassengerStop), "CalculateBonusMultiplier")]
    public static class PassengerBonusCalculateMultiplierPatch
    {
        static void Postfix(ref float __result, Car car)
        {
            // The coupled list includes the car itself, so it counts toward size limits and its
            // Train-type components are visited again in the second loop.
            List<Car> carconsist = car.EnumerateCoupled(Car.LogicalEnd.A).ToList();
            // The car's own Car-type components; its Train-type ones are counted once, with the
            // consist's below.
            foreach (CustomBonusComponent component in car.Definition.Components.OfType<CustomBonusComponent>())
            {
                if (component.bonusType == CustomBonusComponent.BonusType.Train)
                {
                    continue;
                }

                // Every condition is evaluated, and any single failure blocks the bonus.
                bool broke = false;
                if (!RequirementFunctions.MinNumofCars(carconsist, component.MinNumOfCars))
                {
                    broke = true;
                }
                if (!RequirementFunctions.MaxNumOfCars(carconsist, component.MaxNumOfCars))
                {
                    broke = true;
                }
                if (!RequirementFunctions.IsAllowedTime(component.StartHour, component.EndHour))
                {
                    broke = true;
                }
                if (!RequirementFunctions.IsMinMaxOfCarType(component.MinimumOfCartype, component.MaximumOfCartype, car.CarType, carconsist))
                {
                    broke = true;
                }
                if (!broke)
                {
                    __result += component.BonusAmount - 1f;
                }

            }
            // Train-type components from every car in the consist, this one included, each add
            // their bonus when their conditions hold, checked against that car's own type; two
            // cars with the same component add it twice.
            foreach (Car consistcar in carconsist)
            {
                foreach (CustomBonusComponent component in consistcar.Definition.Components.OfType<CustomBonusComponent>())
                {
                    if (component.bonusType == CustomBonusComponent.BonusType.Train)
                    {
                        bool broke = false;
                        if (!RequirementFunctions.MinNumofCars(carconsist, component.MinNumOfCars))
                        {
                            broke = true;
                        }
                        if (!RequirementFunctions.MaxNumOfCars(carconsist, component.MaxNumOfCars))
                        {
                            broke = true;
                        }
                        if (!RequirementFunctions.IsAllowedTime(component.StartHour, component.EndHour))
                        {
                            broke = true;
                        }
                        if (!RequirementFunctions.IsMinMaxOfCarType(component.MinimumOfCartype, component.MaximumOfCartype, consistcar.CarType, carconsist))
                        {
                            broke = true;
                        }
                        if (!broke)
                        {
                            __result += component.BonusAmount - 1f;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Condition checks used by the bonus multiplier patch.
    /// </summary>
    public static class RequirementFunctions
    {
        /// <summary>
        /// Passes when the consist has at least minimum cars, so the default of 0 always passes.
        /// </summary>
        public static bool MinNumofCars(List<Car> consist, int minimum)
        {
            if (consist.Count >= minimum)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Zero means no maximum; otherwise the consist may have up to maximum cars.
        /// </summary>
        public static bool MaxNumOfCars(List<Car> consist, int maximum)
        {
            if (maximum == 0)
            {
                return true;
            }
            if (consist.Count <= maximum)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The game hour must fall strictly between start and end. When end is not after start, the
        /// window wraps past midnight: start 22, end 2 makes end 26, so at hour 1 now becomes 25
        /// and passes, at 23 it passes unchanged, and at 10 now becomes 34 and fails. Equal hours
        /// such as 0 and 0 cover the whole day except exactly the start time.
        /// </summary>
        public static bool IsAllowedTime(float startTime, float endTime)
        {
            float now = Game.TimeWeather.Now.Hours;

            if (endTime <= startTime)
            {
                endTime += 24;
                if (now < startTime)
                {
                    now += 24;
                }
            }

            if (now < endTime && now > startTime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a count from the consist cars whose CarType equals carType and checks it against
        /// the limits; a maximum of zero or less leaves only the minimum check.
        /// </summary>
        public static bool IsMinMaxOfCarType(int minimum, int maximum, string carType, List<Car> consist)
        {
            int count = 1;

            foreach(Car car in consist)
            {
                if (car.CarType == carType)
                    count++;
            }          
            if (maximum > 0)
            {
                if (count <= maximum && count >= minimum)
                {
                    return true;
                }
                return false;
            }
            else
            {
                if (count >= minimum)
                {
                    return true;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Saved mod settings, drawn by Main.OnGUI and read by the baggage helpers.
    /// </summary>
    public class Settings : UnityModManager.ModSettings, IDrawable
    {
        /// <summary>
        /// Unchecking it makes GetBaggageForMiles return 0, so no baggage is loaded or unloaded and
        /// boarding no longer depends on baggage room.
        /// </summary>
        [Draw("Enable Baggage")] public bool EnableBaggage = true;
        /// <summary>
        /// Entries with zero miles never match any trip, because GetBaggageForMiles needs miles
        /// strictly below the trip.
        /// An array, so that reading saved settings replaces these defaults (a pre-filled list
        /// would get the saved entries added at each load).
        /// </summary>
        public MilageEntry[] milageEntries = new MilageEntry[] 
                                                                        { new MilageEntry(), 
                                                                        new MilageEntry(), 
                                                                        new MilageEntry(), 
                                                                        new MilageEntry(), 
                                                                        new MilageEntry(5f, 20), 
                                                                        new MilageEntry(10f, 35), 
                                                                        new MilageEntry(15f, 50), 
                                                                        new MilageEntry(25f, 70), 
                                                                        new MilageEntry(35f, 90), 
                                                                        new MilageEntry(45f, 125)
                                                                        };

        /// <summary>
        /// Writes this instance through the base class's static Save with the mod entry.
        /// </summary>
        public override void Save(UnityModManager.ModEntry modEntry)
        {
            Save(this, modEntry);
        }

        public void OnChange()
        {
        }

        /// <summary>
        /// One row of the mileage table: trips longer than miles carry pounds per passenger, unless
        /// a row with higher mileage also applies.
        /// </summary>
        public class MilageEntry
        {
            public float miles;
            public int pounds;
            public MilageEntry(float _miles, int _pounds)
            {
                miles = _miles;
                pounds = _pounds;
            }

            /// <summary>
            /// The parameterless form gives a 0-mile, 0-pound row, as in the first four defaults.
            /// </summary>
            public MilageEntry()
            {
                miles = 0;
                pounds = 0;
            }
        }
        public MilageEntry[] GetEntries()
        {
            // Sorted by miles so GetBaggageForMiles can take the last match. The array holds the
            // same objects as milageEntries, not copies.
            return milageEntries.OrderBy(m => m.miles).ToArray();
        }
    }
}
