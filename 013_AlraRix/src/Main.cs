/*
 * Adds two contract industries to the game, one for cross traffic and one for express freight, and
 * replaces how those two industries order cars between interchanges. Load reads car type and load
 * lists from JSON into carLoads and patches the game with Harmony. After a map loads, a postfix
 * builds both industries under the "bryson" area and registers the express load. The contract
 * panel gains one slider per enabled interchange, and each slider's value is kept on the
 * industry's KeyValueObject and read back when orders are made. Cars whose type starts with "EX"
 * get ExpressFreightScript, which rewrites their waybill pay and applies an hourly late penalty.
 */
using Game;
using Game.State;
using HarmonyLib;
using KeyValue.Runtime;
using Model;
using Model.Ops;
using Model.Ops.Definition;
using Model.Ops.Timetable;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UI.Builder;
using UI.CompanyWindow;
using UnityEngine;
using UnityModManagerNet;
using static UnityModManagerNet.UnityModManager;

namespace AlraRix
{
    public static class Main
    {
        public static bool enabled;
        public static Settings settings;
        public static bool IsMapLoaded;
        public static Dictionary<Interchange, GameDateTime> lastTicks = new Dictionary<Interchange, GameDateTime>();
        public static Dictionary<Interchange, List<Order>> orders = new Dictionary<Interchange, List<Order>>();
        public static float expressHours = 4;
        public static float expressBonus = 3;
        public static int expressPenalty = -200;
        public static ModEntry myModEntry;
        /// <summary>
        /// Relative path joined to each mod's folder, so this mod and any mod that requires it can
        /// each ship a car loads file in the same place.
        /// </summary>
        public static string JsonPath = Path.Combine("CrossTrafficLoads", "CarLoads.json");
        /// <summary>
        /// Filled by Load from every file found. OrderCars picks from it at random, so it must hold
        /// at least one entry before cross-traffic orders are made.
        /// </summary>
        public static List<CarLoads> carLoads = new List<CarLoads>();

        /// <summary>
        /// Returning false reports a failed load to the mod manager. The catch block also removes
        /// any patches made under this mod's Id so far.
        /// </summary>
        static bool Load(ModEntry modEntry)
        {
            Harmony? harmony = null;
            modEntry.Logger.Log("Loading Settings");
            settings = Settings.Load<Settings>(modEntry);
            modEntry.OnGUI = OnGUI;
            modEntry.OnSaveGUI = OnSaveGUI;
            modEntry.OnUpdate = OnUpdate;
            modEntry.OnToggle = OnToggle;
            myModEntry = modEntry;
            modEntry.Logger.Log("Beginning Load");

            try
            {
                // This mod's own file is read first, then the files from dependent mods. All
                // entries are appended into one list, so an entry that appears in several files is
                // kept once per file.
                List<string> paths = new List<string> { Path.Combine(modEntry.Path, JsonPath) };

                foreach (var mod in modEntries)
                {
                    // A mod is included only if its Requirements list names this mod's Id, and
                    // mods with no requirements are skipped.
                    if (mod.Info.Requirements != null && mod.Info.Requirements.Contains(modEntry.Info.Id))
                    {
                        modEntry.Logger.Log("Adding path: " + Path.Combine(mod.Path, JsonPath));
                        paths.Add(Path.Combine(mod.Path, JsonPath));
                    }
                }

                foreach (string path in paths)
                {
                    // Missing files are skipped. A file whose JSON deserializes to null counts as
                    // an empty list.
                    if (File.Exists(path))
                    {
                        using StreamReader r = new(path);
                        List<CarLoads> loads = JsonConvert.DeserializeObject<List<CarLoads>>(r.ReadToEnd()) ?? new List<CarLoads>();
                        if (loads.Count > 0)
                        {
                            carLoads.AddRange(loads);
                        }
                    }
                }

                harmony = new Harmony(modEntry.Info.Id);
                // The builder class is nested and private, so it is looked up by its runtime name,
                // with "+" separating the outer and nested type, and patched by hand rather than
                // through an attribute.
                Type builderType = typeof(LocationsPanelBuilder).Assembly.GetType("UI.CompanyWindow.LocationsPanelBuilder+IndustryDetailBuilder");
                if (builderType == null)
                {
                    throw new Exception("Failed to find private class");
                }
                else
                {
                    myModEntry.Logger.Log("Found Class");
                }
                var original = builderType.GetMethod("AddContractSection", BindingFlags.Instance | BindingFlags.NonPublic);

                if (original == null)
                {
                    throw new Exception("Failed to find target method");
                }

                var prefix = typeof(Main).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);

                // Registered as a prefix with a void return, so it runs before AddContractSection
                // and the original section is still built afterwards.
                harmony.Patch(original, new HarmonyMethod(prefix));
                // Applies the attribute-based patches further down: the map-load postfix, the
                // OrderCars prefix and the Car.Setup postfix.
                harmony.PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                modEntry.Logger.LogException($"Failed to load {modEntry.Info.DisplayName}:", ex);
                harmony?.UnpatchAll(modEntry.Info.Id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Harmony fills ____industry from the builder's private instance field named _industry.
        /// For the two added industries, this adds one slider from 0 to 1 per enabled interchange
        /// before the normal contract section.
        /// </summary>
        private static void Prefix(Industry ____industry, UIPanelBuilder builder)
        {
            if (____industry.identifier == "alrarix")
            {
                KeyValueObject keyvalue = ____industry.GetComponent<KeyValueObject>();
                foreach (Interchange inter in OpsController.Shared.EnabledInterchanges)
                {
                    // Each loop pass has its own amount and inter, so each slider's closures read
                    // and write only their own interchange's value.
                    float amount = 1;
                    if (keyvalue.Keys.Contains(inter.Identifier + "crosstraffic"))
                    {
                        amount = (float)keyvalue.Get(inter.Identifier + "crosstraffic");
                    }
                    else
                    {
                        // Writing the default of 1 on first view means a stored key exists for
                        // every interchange shown, so the ordering code reads the same value the
                        // slider displays.
                        keyvalue.Set(inter.Identifier + "crosstraffic", amount);
                    }

                    // "P2" shows the fraction as a percentage with two decimals, so 0.5 shows as
                    // fifty percent. Moving the slider updates the captured value and stores it
                    // under the interchange identifier plus "crosstraffic".
                    builder.AddField(inter.DisplayName + " Amount", builder.AddSlider(() => amount,
                        () => amount.ToString("P2"), delegate (float value)
                        {
                            amount = value;
                            keyvalue.Set(inter.Identifier + "crosstraffic", amount);
                        }, 0f, 1f, false, null));
                }
            }
            // Same slider setup as above, but the value is stored under the "expressfreight"
            // suffix that the express branch of OrderCarsPatch reads.
            if (____industry.identifier == "legosexpressfreight")
            {
                KeyValueObject keyvalue = ____industry.GetComponent<KeyValueObject>();
                foreach (Interchange inter in OpsController.Shared.EnabledInterchanges)
                {
                    float amount = 1;
                    if (keyvalue.Keys.Contains(inter.Identifier + "expressfreight"))
                    {
                        amount = (float)keyvalue.Get(inter.Identifier + "expressfreight");
                    }
                    else
                    {
                        keyvalue.Set(inter.Identifier + "expressfreight", amount);
                    }

                    builder.AddField(inter.DisplayName + " Amount", builder.AddSlider(() => amount,
                        () => amount.ToString("P2"), delegate (float value)
                        {
                            amount = value;
                            keyvalue.Set(inter.Identifier + "expressfreight", amount);
                        }, 0f, 1f, false, null));
                }
            }
        }
        static void OnUpdate(ModEntry modEntry, float dt)
        {
        }
        /// <summary>
        /// Places orders at currentInterchange for every other enabled interchange. The cars are
        /// split into random cuts, each with a random car type and load from carLoads.
        /// </summary>
        public static void OrderCars(float timeMultiplier, Interchange currentInterchange, float contractMultiplier, KeyValueObject keyvalue)
        {
            float amount = 1;
            if (keyvalue.Keys.Contains(currentInterchange.Identifier + "crosstraffic"))
            {
                amount = (float)keyvalue.Get(currentInterchange.Identifier + "crosstraffic");
            }
            // Example: 50 cars per day, half a day since the last service, a contract multiplier
            // of 1 and a slider of 0.8 give round(50 × 0.5 × 1 × 0.8) = 20.
            int amountOfCars = (int)Math.Round(settings.CarsPerDay * timeMultiplier * contractMultiplier * amount);
            List<Interchange> interchanges = OpsController.Shared.EnabledInterchanges.ToList();
            // Removing the current interchange keeps it from ordering cars to itself.
            interchanges.Remove(currentInterchange);
            foreach (Interchange interchange in interchanges)
            {
                // Each destination gets a random share between 70% and 100% of amountOfCars,
                // truncated to a whole number; for 20 that is usually 14 to 19.
                int tmpAmount = (int)UnityEngine.Random.Range(amountOfCars * 0.7f, amountOfCars);
                while (tmpAmount > 0)
                {
                    // The integer Range excludes its upper bound, so the cut is 1 to
                    // min(maxCutOfCars, tmpAmount). A cut can never exceed what is left, so the
                    // loop ends exactly at zero. With 14 left and a maximum of 8, the cut is 1 to
                    // 8.
                    int cutSize = UnityEngine.Random.Range(1, Math.Min(settings.maxCutOfCars, tmpAmount) + 1);
                    CarLoads loads = carLoads[UnityEngine.Random.Range(0, carLoads.Count)];
                    string carType = loads.CarType;
                    // The range has one slot past the last load, and landing on it orders cars
                    // with a null load. With three loads, each load and the null case have one
                    // chance in four.
                    int index = UnityEngine.Random.Range(0, loads.Loads.Length + 1);
                    Order order;
                    if (index == loads.Loads.Length)
                    {
                        order = new Order(new CarTypeFilter(carType), null, interchange, cutSize);
                    }
                    else
                    {
                        Load load = TrainController.Shared.carPrototypeLibrary.LoadForId(loads.Loads[index]);
                        order = new Order(new CarTypeFilter(carType), load, interchange, cutSize);
                    }
                    currentInterchange.AddOrder(order);
                    tmpAmount -= cutSize;
                }
            }
        }

        static void OnGUI(ModEntry modEntry)
        {
            settings.Draw(modEntry);
        }
        static void OnSaveGUI(ModEntry modEntry)
        {
            settings.Save(modEntry);
        }
        /// <summary>
        /// Accepts every toggle and only records the new state in enabled.
        /// </summary>
        static bool OnToggle(ModEntry modEntry, bool value)
        {
            enabled = value;
            return true;
        }
    }
    /// <summary>
    /// One JSON entry: a car type and the load ids that car type may carry in cross-traffic orders.
    /// </summary>
    public class CarLoads
    {
        public string CarType;
        public string[] Loads;
    }
    /// <summary>
    /// Runs after each map load and builds the two industries whose identifiers the panel prefix
    /// and OrderCarsPatch match on.
    /// </summary>
    [HarmonyPatch(typeof(StateManager), "OnMapDidLoad")]
    static class StateManagerIsMapLoadedPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // Only the area with identifier "bryson" gets the industries; if the map has no such
            // area, nothing is added.
            Area area = OpsController.Shared.Areas.FirstOrDefault(area => area.identifier == "bryson");
            if (area != null)
            {
                GameObject gameObject = new GameObject("Cross Traffic");
                gameObject.transform.parent = area.transform;
                // The object is kept inactive while its components are set up, because Unity
                // delays Awake on added components until the object becomes active. Activation
                // below happens only after every field is set.
                gameObject.SetActive(value: false);
                Industry industry = gameObject.AddComponent<Industry>();
                industry.identifier = "alrarix";
                industry.usesContract = true;
                IndustryLoader loader = new GameObject("Cross Traffic Tracks")
                {
                    transform =
                        {
                            parent = gameObject.transform
                        }
                }.AddComponent<IndustryLoader>();
                // The loader covers the track spans of every interchange, whether enabled or not.
                List<Track.TrackSpan> trackSpans = new List<Track.TrackSpan>();
                foreach (Interchange inc in OpsController.Shared.AllInterchanges)
                {
                    trackSpans.AddRange(inc.trackSpans);
                }
                loader.trackSpans = trackSpans.ToArray();
                loader.subIdentifier = "noclue";
                // The loader gets a filter of "NONE" and neither away-loaded nor empty orders;
                // ordering for this industry goes through OrderCarsPatch.
                loader.carTypeFilter = new CarTypeFilter("NONE");
                loader.orderAwayLoaded = false;
                loader.orderEmpties = false;
                loader.load = TrainController.Shared.carPrototypeLibrary.LoadForId("boxcar-generic");

                gameObject.SetActive(value: true);

                // The express industry is built the same way as the cross-traffic one, under its
                // own identifier.
                GameObject freight = new GameObject("Express Freight");
                freight.transform.parent = area.transform;
                freight.SetActive(value: false);
                industry = freight.AddComponent<Industry>();
                industry.identifier = "legosexpressfreight";
                industry.usesContract = true;
                loader = new GameObject("Express Freight Tracks")
                {
                    transform =
                        {
                            parent = freight.transform
                        }
                }.AddComponent<IndustryLoader>();
                trackSpans = new List<Track.TrackSpan>();
                foreach (Interchange inc in OpsController.Shared.AllInterchanges)
                {
                    trackSpans.AddRange(inc.trackSpans);
                }
                loader.trackSpans = trackSpans.ToArray();
                loader.subIdentifier = "noclue";
                loader.carTypeFilter = new CarTypeFilter("NONE");
                loader.orderAwayLoaded = false;
                loader.orderEmpties = false;
                loader.load = TrainController.Shared.carPrototypeLibrary.LoadForId("boxcar-generic");

                freight.SetActive(value: true);

                // The express load is added only when the library lacks it, so later map loads do
                // not append it again. Express orders look it up by this name.
                if (CarPrototypeLibrary.instance.LoadForId("bravario-express-freight") == null)
                {
                    Load express = new Load();
                    express.name = "bravario-express-freight";
                    express.units = Model.Definition.Data.LoadUnits.Tons;
                    express.description = "Express Freight";
                    express.payPerQuantity = 0;
                    // opsLoads is an array, so the load is appended by building a new array and
                    // assigning it back.
                    CarPrototypeLibrary.instance.opsLoads = CarPrototypeLibrary.instance.opsLoads.Append(express).ToArray();
                }
            }
        }
    }

    [HarmonyPatch(typeof(Industry), "OrderCars")]
    static class OrderCarsPatch
    {
        /// <summary>
        /// Returning false skips the game's own OrderCars for the two added industries. Other
        /// industries and non-host clients run the original.
        /// </summary>
        static bool Prefix(Industry __instance)
        {
            if (!StateManager.IsHost)
            {
                return true;
            }
            if (__instance.identifier == "alrarix")
            {
                GameDateTime lastTick = __instance.Storage.InterchangeLastServiced ?? GameDateTime.Zero;
                GameDateTime now = TimeWeather.Now;
                // Days since the industry was last serviced, capped at one day below; for example,
                // 12 hours gives 0.5. If the industry was never serviced, the count runs from
                // GameDateTime.Zero.
                float timeMultiplier = now.DaysSince(lastTick);
                if (timeMultiplier > 1)
                {
                    timeMultiplier = 1;
                }
                float contractMultiplier = __instance.GetContractMultiplier();
                Interchange[] interchanges = OpsController.Shared.EnabledInterchanges.ToArray();

                KeyValueObject keyvalue = __instance.GetComponent<KeyValueObject>();
                // Every enabled interchange orders to every other one, so with three interchanges
                // six origin and destination pairs each get a share.
                foreach (Interchange interchange in interchanges)
                {
                    Main.OrderCars(timeMultiplier, interchange, contractMultiplier, keyvalue);
                }
                return false;
            }
            if (__instance.identifier == "legosexpressfreight")
            {
                GameDateTime lastTick = __instance.Storage.InterchangeLastServiced ?? GameDateTime.Zero;
                GameDateTime now = TimeWeather.Now;
                // Express orders are placed only during the hour that rounds to the interchange
                // serve hour. Outside that hour the method still returns false, so nothing is
                // ordered.
                if ((int)Math.Round(now.Hours) == StateManager.Shared.Storage.InterchangeServeHour)
                {
                    now = TimeWeather.Now;
                    float timeMultiplier = now.DaysSince(lastTick);
                    if (timeMultiplier > 1)
                    {
                        timeMultiplier = 1;
                    }
                    float contractMultiplier = __instance.GetContractMultiplier();
                    Interchange[] interchanges = OpsController.Shared.EnabledInterchanges.ToArray();
                    // Example: 20 express cars per day, a full day and a contract multiplier of 1
                    // give 20; a slider of 0.5 at an interchange then gives round(20 × 0.5) = 10.
                    int amountOfCars = (int)Math.Round(Main.settings.ExpressCarsPerDay * timeMultiplier * contractMultiplier);
                    KeyValueObject keyvalue = __instance.GetComponent<KeyValueObject>();
                    foreach (Interchange interchange in interchanges)
                    {
                        float amount = 1;
                        if (keyvalue.Keys.Contains(interchange.Identifier + "expressfreight"))
                        {
                            amount = (float)keyvalue.Get(interchange.Identifier + "expressfreight");
                        }
                        int tmpAmount = (int)Math.Round(amountOfCars * amount);
                        List<Interchange> otherInterchanges = OpsController.Shared.EnabledInterchanges.ToList();
                        otherInterchanges.Remove(interchange);
                        foreach (Interchange otherInterchange in otherInterchanges)
                        {
                            // Unlike cross traffic, the count is not split. Each other interchange
                            // gets its own order for the full tmpAmount, and "EX*" matches car
                            // types starting with EX.
                            Order order = new Order(new CarTypeFilter("EX*"), TrainController.Shared.carPrototypeLibrary.LoadForId("bravario-express-freight"), otherInterchange, tmpAmount);
                            interchange.AddOrder(order);
                        }
                    }
                }
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Attached by CarSetupPatch to express cars. Start sets the waybill's pay and due time. Update
    /// redoes this when a newer waybill appears and replaces the pay with a penalty once the due
    /// time has passed.
    /// </summary>
    public class ExpressFreightScript : MonoBehaviour
    {
        public Car attachedCar;
        public bool valueUpdated = false;
        public bool isPastDue = false;
        public GameDateTime dueAt;
        void Start()
        {
            attachedCar = GetComponent<Car>();
            // The valueUpdated flag stops a second Start from resetting pay and due time. Update
            // clears it for a waybill given later (none at Start, or a newer one).
            if (attachedCar.Waybill != null && !valueUpdated)
            {
                // The waybill is read out of a nullable value, so a copy is changed and then
                // written back through SetWaybill.
                Waybill waybill = attachedCar.Waybill.Value;
                waybill.PaymentOnArrival = Main.settings.ExpressPay;
                waybill.GraceDays = 0;
                attachedCar.SetWaybill(waybill);
                valueUpdated = true;
                // Due time is the waybill's creation time plus the configured limit; for example,
                // a waybill created at hour 8 with a 4 hour limit is due at hour 12.
                dueAt = attachedCar.Waybill.Value.Created.AddingHours(Main.settings.ExpressDeliveryTime);
            }
        }
        void Update()
        {
            // A waybill created later than the current one gives a due time later than dueAt,
            // which marks it as new.
            if (attachedCar.Waybill != null && attachedCar.Waybill.Value.Created.AddingHours(Main.settings.ExpressDeliveryTime) > dueAt)
            {
                valueUpdated = false;
                Start();
            }
            if (attachedCar.Waybill != null && dueAt < TimeWeather.Now)
            {
                Waybill waybill = attachedCar.Waybill.Value;
                // Pay becomes the per-hour penalty times the hours late, plus one more penalty,
                // truncated to an int. With -200 and 1.5 hours late this gives -200 × 1.5 - 200 =
                // -500. The value is recomputed each frame while the car is overdue, so it keeps
                // falling.
                waybill.PaymentOnArrival = (int)(Main.settings.ExpressPenalty * TimeWeather.Now.DaysSince(dueAt) * 24) + Main.settings.ExpressPenalty;
                attachedCar.SetWaybill(waybill);
                isPastDue = true;
            }
        }
    }

    /// <summary>
    /// Runs after each car is set up and adds the express script at most once per car.
    /// </summary>
    [HarmonyPatch(typeof(Car), "Setup")]
    static class CarSetupPatch
    {
        static void Postfix(Car __instance)
        {
            if (__instance.GetComponent<ExpressFreightScript>() == null && __instance.Definition.CarType.StartsWith("EX"))
            {
                __instance.gameObject.AddComponent<ExpressFreightScript>();
            }
        }
    }
    /// <summary>
    /// Fields marked with Draw are drawn as editable fields by settings.Draw in the mod manager
    /// window. The ordering and express code read their current values each time.
    /// </summary>
    public class Settings : ModSettings, IDrawable
    {
        [Draw("Cars Per Day")] public int CarsPerDay = 50;
        [Draw("Maximium Cut Of Cars")] public int maxCutOfCars = 8;
        [Draw("Express Cars Per Day")] public int ExpressCarsPerDay = 20;
        [Draw("Express Pay Amount")] public int ExpressPay = 300;
        [Draw("Express Delivery Hour Limit")] public float ExpressDeliveryTime = 4;
        [Draw("Express Penalty Per Hour")] public int ExpressPenalty = -200;
        /// <summary>
        /// Writes the current values through the mod manager's static Save helper.
        /// </summary>
        public override void Save(ModEntry modEntry)
        {
            Save(this, modEntry);
        }

        /// <summary>
        /// Required by IDrawable. The other code reads the fields directly, so no extra handling is
        /// needed here.
        /// </summary>
        public void OnChange()
        {
        }
    }
}
