using Game;
using Game.Messages;
using Game.State;
using HarmonyLib;
using KeyValue.Runtime;
using Model;
using Model.Definition;
using Model.Definition.Data;
using Model.Definition.Equipment;
using Model.Ops;
using Model.Ops.Timetable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using Track;
using UI;
using UI.Builder;
using UI.CarInspector;
using UI.Common;
using UnityEngine;
using UnityModManagerNet;
using static UnityModManagerNet.UnityModManager;
using Object = UnityEngine.Object;

namespace PelviZa;

#if DEBUG
[EnableReloading]
#endif

static public class Main
{
    public static bool enabled;
    public static Settings settings;
    public static ModEntry myModEntry;
    public static List<TypedContainerItem<CarDefinition>> allRollingStock;


    static bool Load(ModEntry modEntry)
    {
        Harmony harmony = null;
        settings = ModSettings.Load<Settings>(modEntry);
        modEntry.OnGUI = OnGUI;
        modEntry.OnSaveGUI = OnSaveGUI;
        modEntry.OnToggle = OnToggle;
        myModEntry = modEntry;
        try
        {
            harmony = new Harmony(modEntry.Info.Id);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            GameObject gameObject = new GameObject("Bravario Used Market"); 
            gameObject.AddComponent<MarketWindow>(); 
            OdometerServiceCoroutine.Shared = gameObject.AddComponent<OdometerServiceCoroutine>(); 
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
        }
        catch (Exception e)
        {
            modEntry.Logger.LogException($"Failed to load {modEntry.Info.DisplayName}:", e);
            harmony?.UnpatchAll(modEntry.Info.Id);
            return false;
        }
        return true;
    }

    public static bool IsScrappalachiaInstalled()
    {
        return modEntries.Any(mod => mod.Info.Id == "BravarioScrapalachia" && mod.Enabled);
    }
    public static float GetScrapTons(CarDefinition definition, float scrpped)
    {
        Assembly externalAssembly = modEntries.First(mod => mod.Info.Id == "BravarioScrapalachia").Assembly;
        Type externalClassType = externalAssembly.GetType("BravarioScrapalachia.ScrapYardIndustryComponent");
        if (externalClassType != null)
        {
            MethodInfo getScrapTonsMethod = externalClassType.GetMethod("GetScrapTons", 
                BindingFlags.Public | BindingFlags.Static);
            if (getScrapTonsMethod != null)
            {
                return (float)getScrapTonsMethod.Invoke(null, new object[] { definition , scrpped});
            }
        }
        return 0f;
    }
    public static float GetRepairPartsTons(CarDefinition definition, float scrpped)
    {
        Assembly externalAssembly = modEntries.First(mod => mod.Info.Id == "BravarioScrapalachia").Assembly;
        Type externalClassType = externalAssembly.GetType("BravarioScrapalachia.ScrapYardIndustryComponent");
        if (externalClassType != null)
        {
            MethodInfo getRepairPartsTonsMethod = externalClassType.GetMethod("GetRepairPartsTons", 
                BindingFlags.Public | BindingFlags.Static);
            if (getRepairPartsTonsMethod != null)
            {
                return (float)getRepairPartsTonsMethod.Invoke(null, new object[] { definition, scrpped });
            }
        }
        return 0f;
    }

    public static float GetScrappedAmount(float condition, float kilos)
    {
        Assembly externalAssembly = modEntries.First(mod => mod.Info.Id == "BravarioScrapalachia").Assembly;
        Type externalClassType = externalAssembly.GetType("BravarioScrapalachia.ScrapYardIndustryComponent");
        if (externalClassType != null)
        {
            MethodInfo getScrappedMethod = externalClassType.GetMethod("GetNewScrapProgress", 
                BindingFlags.Public | BindingFlags.Static);
            if (getScrappedMethod != null)
            {
                return (float)getScrappedMethod.Invoke(null, new object[] { condition, kilos });
            }
        }
        return 0f;
    }

    static void OnUpdate(ModEntry modEntry, float dt)
    {


    }
    static void OnGUI(ModEntry modEntry)
    {
        GUILayout.Label("Hello World!");
        Extensions.Draw(settings, modEntry);
    }

    static void OnSaveGUI(ModEntry modEntry)
    {
        settings.Save(modEntry);
    }
    static bool OnToggle(ModEntry modEntry, bool value)
    {
        enabled = value;
        return true;
    }

    public static bool BuyLocomotive(string id, int miles, float condition, int price, string name)
    {
        if (StateManager.Shared.Balance < price)
        {
            Network.Multiplayer.Broadcast("Funds too low to purchase");
            return false;
        }

        RailroadMark mark = StateManager.Shared.RailroadMark;
        List<CarDescriptor> list = new List<CarDescriptor>();

        TypedContainerItem<CarDefinition> carDefinitionInfo = TrainController.Shared.PrefabStore.CarDefinitionInfoForIdentifier(id);
        list.Add(MakeDescriptor(carDefinitionInfo, condition, miles));

        if (carDefinitionInfo.Definition.TryGetTenderIdentifier(out string tenderId))
        {
            TypedContainerItem<CarDefinition> otherCarDefinitionInfo = TrainController.Shared.PrefabStore.CarDefinitionInfoForIdentifier(tenderId);
            list.Add(MakeDescriptor(otherCarDefinitionInfo, condition, miles));
        }

        IEnumerable<(Location, List<CarDescriptor>)> source = TrainPlacementHelper.FindTracksForCars(TrainController.Shared, list, out Interchange _, (OpsController)null);
        foreach (var placement in source)
        {
            Location location = placement.Item1;
            List<CarDescriptor> carDescriptors = placement.Item2;
            TrainController.Shared.PlaceTrain(location, carDescriptors, handbrakesToSet: null, 0f, 0);
        }

        Network.Multiplayer.Broadcast(name + " has purchased a \"new\" " + list[0].DefinitionInfo.Metadata.Name + " for $" + price.ToString("N0"));
        StateManager.Shared.ApplyToBalance(-price, Game.State.Ledger.Category.Payroll, (EntityReference?)null, (string)null, 0);

        return true;
    }

    static CarDescriptor MakeDescriptor(TypedContainerItem<CarDefinition> carDefinitionInfo, float condition, int miles)
    {
        Dictionary<string, KeyValue.Runtime.Value> collection = new Dictionary<string, KeyValue.Runtime.Value>
        {
            { "owned", KeyValue.Runtime.Value.Bool(true) }
        };
        collection.Add("condition", condition);
        collection.Add("miles", miles);

        return new CarDescriptor(carDefinitionInfo, new CarIdent(StateManager.Shared.RailroadMark) , null, null, false, collection);
    }

}

[HarmonyPatch(typeof(Car), "Setup")]
public static class CarSetupPatch
{
    public static void Postfix(Car __instance, CarDescriptor descriptor)
    {
        if (descriptor.Properties.Keys.Contains("condition"))
        {
            __instance.SetCondition((float)descriptor.Properties["condition"]);
            OdometerServiceCoroutine.Shared.StartSettingOdometerService(__instance, (float)descriptor.Properties["miles"]);
        }
    }
}

[HarmonyPatch(typeof(RepairTrack), "NeedsMinimalRepairBeforeOverhaul")]
public static class MinimalRepairFix
{
    public static void Postfix(
    ref float minRepairTarget,
    ref bool __result)
    {
minRepairTarget = 0.0f;
__result = false;
    }
}

[HarmonyPatch(typeof(GameStorage), nameof(GameStorage.AuthorizationRequirementForPropertyWrite))]
static public class StorageAuthCheckPatch
{
    // This is getting patched so we allow changes to these from the client
    public static void Postfix(string key, ref Game.AccessControl.AuthorizationRequirementInfo __result)
    {
        if(key == "legosusedmarketitems" || key == "legosusedmarketlastupdate" || key == "legosusedmarkettopurchase")
            __result = Game.AccessControl.AuthorizationRequirement.Player;
    }
}


public class MarketWindow : MonoBehaviour
{
    private UI.Common.Window _window;
    private UIPanel _panel;

    private static MarketWindow _instance;
    private bool _isMapLoaded = false;

    bool _toggleValue = false;

    private UnityEngine.InputSystem.InputAction toggleMenuAction;

    private float _sliderValue = 0.5f;
    private string _inputText = "Wow a cool thing";
    private List<UsedItem> usedItems = new List<UsedItem>();

    List<TypedContainerItem<CarDefinition>> allRollingStock;

    private readonly UIState<string> _selectedItem = new UIState<string>(null);

    private PurchaseRequest toPurchase;

    private List<string> oldPurchases = new List<string>();

    private IDisposable observer;

    private KeyValueObject _keyValueObject;

    private string key = "legosusedmarketitems";
    private string lastUpdateKey = "legosusedmarketlastupdate";
    private string toPurchaseKey = "legosusedmarkettopurchase";

    GameDateTime lastUpdate = GameDateTime.Zero;

    private int HourDelay = 12;

    public static MarketWindow Shared
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<MarketWindow>();
            }
            return _instance;
        }
    }

    void Awake()
    {
        _window = GetComponent<Window>();

        toggleMenuAction = new UnityEngine.InputSystem.InputAction("ToggleMenu", binding: "<Keyboard>/u");
        toggleMenuAction.performed += ctx =>
        {
            Toggle();
        };
        toggleMenuAction.Enable();
    }

    void OnEnable()
    {
        GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Game.Events.MapDidLoadEvent>(this, OnMapLoaded);
        GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Game.Events.MapWillUnloadEvent>(this, OnMapUnload);
    }


    void RefreshItems()
    {
        allRollingStock = (from e in TrainController.Shared.PrefabStore.AllCarDefinitionInfos
                           where ShouldShow(e)
                           orderby e.Definition.Archetype.PlacerOrder(), e.Definition.BasePrice
                           select e).ToList();

        usedItems.Clear();

        var steamLocos = allRollingStock.Where(definition => definition.Definition.Archetype == CarArchetype.LocomotiveSteam).ToArray();
        var dieselLocos = allRollingStock.Where(definition => definition.Definition.Archetype == CarArchetype.LocomotiveDiesel).ToArray();
        var passenger = allRollingStock.Where(definition => (definition.Definition.Archetype == CarArchetype.Coach || definition.Definition.Archetype == CarArchetype.Baggage) && !definition.Definition.Archetype.IsLocomotive()).ToArray();
        var freight = allRollingStock.Where(definition => definition.Definition.Archetype.IsFreight()).ToArray();
        var misc = allRollingStock.Where(definition => definition.Definition.Archetype.IsMisc()).ToArray();
        // Each count is rolled once, the maximum included, and a kind with nothing for sale offers none.
        for (int i = 0, n = UnityEngine.Random.Range(Main.settings.minOfSteam, Main.settings.maxOfSteam + 1); i < n && steamLocos.Length > 0; i++)
        {
            UsedItem item = UsedItem.Random(steamLocos[UnityEngine.Random.Range(0, steamLocos.Length)]);
            usedItems.Add(item);
        }
        for (int i = 0, n = UnityEngine.Random.Range(Main.settings.minOfDiesel, Main.settings.maxOfDiesel + 1); i < n && dieselLocos.Length > 0; i++)
        {
            UsedItem item = UsedItem.Random(dieselLocos[UnityEngine.Random.Range(0, dieselLocos.Length)]);
            usedItems.Add(item);
        }
        for (int i = 0, n = UnityEngine.Random.Range(Main.settings.minOfPassenger, Main.settings.maxOfPassenger + 1); i < n && passenger.Length > 0; i++)
        {
            UsedItem item = UsedItem.Random(passenger[UnityEngine.Random.Range(0, passenger.Length)]);
            usedItems.Add(item);
        }
        for (int i = 0, n = UnityEngine.Random.Range(Main.settings.minOfFreight, Main.settings.maxOfFreight + 1); i < n && freight.Length > 0; i++)
        {
            UsedItem item = UsedItem.Random(freight[UnityEngine.Random.Range(0, freight.Length)]);
            usedItems.Add(item);
        }
        for (int i = 0, n = UnityEngine.Random.Range(Main.settings.minOfMisc, Main.settings.maxOfMisc + 1); i < n && misc.Length > 0; i++)
        {
            UsedItem item = UsedItem.Random(misc[UnityEngine.Random.Range(0, misc.Length)]);
            usedItems.Add(item);
        }
        StoreValues();

    }


    private static bool ShouldShow(TypedContainerItem<CarDefinition> info)
    {
        return info.Definition.VisibleInPlacer && info.Definition.BasePrice > 0;
    }

    void OnDisable()
    {
        GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(this);
        if (_panel != null)
        {
            _panel.Dispose();
            _panel = null;
        }
    }

    void OnMapLoaded(Game.Events.MapDidLoadEvent evt)
    {
        _isMapLoaded = true;
        CreateWindow();
        GetKeyValue();
    }

    void OnMapUnload(Game.Events.MapWillUnloadEvent evt)
    {
        _isMapLoaded = false;

        if (_window != null && _window.IsShown)
        {
            _window.CloseWindow();
        }
    }

    public static void Toggle()
    {
        var selectedGO = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
        if (selectedGO != null && selectedGO.GetComponent<TMPro.TMP_InputField>() != null)
        {
            return;
        }

        if (!Shared._isMapLoaded) return;

        if (Shared._window.IsShown)
            Shared.Close();
        else
            Shared.Show();

    }

    public void Show()
    {
        if (!_isMapLoaded) return;

        Populate();
        _window.ShowWindow();
    }
    private void Populate()
    {
        _window.Title = "Crazy Grandpa Sam's Used Equipment Emporium";

        if (_panel != null)
            _panel.Dispose();
        _panel = WindowCreatorHelper.Shared.PopulateWindow(_window, (builder) =>
        {
            BuildDetails(builder);
        });
    }

    private void BuildDetails(UIPanelBuilder builder)
    {
        LoadValues();

        if (lastUpdate.AddingHours(HourDelay) <= Game.TimeWeather.Now)
        {
            while (lastUpdate.AddingHours(HourDelay) <= Game.TimeWeather.Now)
            {
                lastUpdate = lastUpdate.AddingHours(HourDelay);
            }
            RefreshItems();
        }

        // list of entries
        int id = 0;

        var listItems = usedItems.Select(catalogEntry =>
        {
            string category = "Used Rolling Stock";
            var carDefinitionInfo = catalogEntry.CarDefinitionInfo;

            if (carDefinitionInfo.Definition.Archetype == CarArchetype.LocomotiveSteam)
            {
                category = "Used Steam Locomotives";
            }
            if (carDefinitionInfo.Definition.Archetype == CarArchetype.LocomotiveDiesel)
            {
                category = "Used Diesel Locomotives";
            }
            if (carDefinitionInfo.Definition.Archetype.IsFreight())
            {
                category = "Used Freight Cars";
            }
            if (carDefinitionInfo.Definition.Archetype == CarArchetype.Coach || carDefinitionInfo.Definition.Archetype == CarArchetype.Baggage)
            {
                if (!carDefinitionInfo.Definition.Archetype.IsLocomotive())
                {
                    category = "Used Passenger Cars";
                }
            }
            if (carDefinitionInfo.Definition.Archetype.IsMisc())
            {
                category = "Used Cabeese";
            }
            return new UIPanelBuilder.ListItem<UsedItem>(
            $"{++id}+{carDefinitionInfo.Identifier}",
                catalogEntry,
            category,
            carDefinitionInfo.Metadata.Name);
        }).ToList();

        builder.AddListDetail(listItems,
    _selectedItem,
    (builder, entry) =>
    {
        if (entry == null) return;
        builder.AddField("Car Type", builder.AddSelectableControl(true, entry.CarDefinitionInfo.Metadata.Name, null));
        builder.AddField("Car Road Number", builder.AddSelectableControl(true, entry.cars[0].Name, null));
        builder.AddField("Condition", builder.AddSelectableControl(true, (entry.condition * 100).ToString("f2") + "%", null));
        if (Main.settings.useKilos)
        {
            builder.AddField("Miles", builder.AddSelectableControl(true, (entry.miles * 1.609344f).ToString("f2") + "Km", null));
        }
        else
        {
            builder.AddField("Miles", builder.AddSelectableControl(true, entry.miles.ToString("f2") + "Mi", null));
        }

        if (Game.State.StateManager.Shared.Balance >= entry.price)
        {
            builder.AddField("Price", builder.AddSelectableControl(true, "$" + entry.price.ToString("N0"), null));
        }
        else
        {
            builder.AddField("Price", builder.AddSelectableControl(true, "$" + entry.price.ToString("N0"), MessageSeverity.Warning));
        }

        var id = ++builder.currentLineTail;
        builder.Spacer(5f);
        builder.Spacer(5f);
        builder.AddField("Description", builder.AddSelectableControl(true, ("'" + (string)entry.trainset.EventLog.History[0].Event.Message.Arguments[1] + "'").ToUpper(), null));
        builder.AddField("Amenities", builder.AddSelectableControl(true, entry.ammenities, null));
        builder.AddField("Color", builder.AddSelectableControl(true, entry.color, null));
        builder.Spacer(10f);
        builder.HStack(delegate (UIPanelBuilder builder2)
        {
            if (Game.State.StateManager.Shared.Balance >= entry.price)
            {
                builder2.AddButton("Purchase", delegate
                {
                    Purchase(entry);
                });
            }
            else
            {
                builder2.AddLabel("Funds too low to purchase", UI.UIExtensions.SecondaryTextColor);
            }
        });

        builder.currentLineTail = id;
    },
    null);

    }

    private void Purchase(UsedItem item)
    {
        if (usedItems.Contains(item))
        {
            if(Game.State.StateManager.Shared.Balance >= item.price)
            {
                toPurchase = new PurchaseRequest(item, Game.State.StateManager.Shared.PlayersManager.LocalPlayer.Name);
                usedItems.Remove(item);
                StoreValues();
                Show();
                toPurchase = null;
            }
            else
            {
                Network.Multiplayer.Broadcast("Funds too low to purchase");
            }
        }
        else
        {
            Network.Multiplayer.Broadcast("This item is no longer for sale");
        }
    }

    void HostPurchase(Value value)
    {
        if (StateManager.IsHost)
        {
            if (!value.IsNull)
            {
                toPurchase = PurchaseRequest.FromValue(value);
                if (toPurchase == null)
                    return;
                if (!oldPurchases.Contains(toPurchase.PurchaseID))
                {
                    var entry = toPurchase.item;
                    if (entry != null)
                        Main.BuyLocomotive(entry.CarDefinitionInfo.Identifier, entry.miles, entry.condition, entry.price, toPurchase.Purchaser);

                    oldPurchases.Add(toPurchase.PurchaseID);
                    toPurchase = null;
                    _keyValueObject.Set(toPurchaseKey, (string)null);
                    StoreValues();
                }
            }
        }

    }

    public void CreateWindow()
    {
        if (!WindowCreatorHelper.CanCreateWindow) return;

        _window = WindowCreatorHelper.Shared.CreateWindow(700, 500, Window.Position.Center);
        _window.Title = "Bravario Used Rolling Stock Market";
    }

    public void Close()
    {
        if (Shared._window.IsShown) { Shared._window.CloseWindow(); }
    }

    public void LoadValues()
    {
        GetKeyValue();
        if (!_keyValueObject.Keys.Contains(key))
        {
            GetKeyValue();

            RefreshItems();
            StoreValues();
            return;
        }
        var val = _keyValueObject[key];
        lastUpdate = GameDateTime.Zero.AddingDays((float)_keyValueObject[lastUpdateKey]);


        usedItems.Clear();
        foreach (var itemValue in val.ArrayValue)
        {
            var item = UsedItem.LoadFromValue(itemValue);
            if(item == null)
            {
                item = new UsedItem();
            }
            if(item.CarDefinitionInfo != null)
                usedItems.Add(item);
        }

    }

    public void StoreValues()
    {
        GetKeyValue();

        List<IPropertyValue> pValues = new List<IPropertyValue>();
        foreach (var item in usedItems)
        {
            pValues.Add(item.ToValue());
        }

        StateManager.ApplyLocal(new PropertyChange("_game", key, new ArrayPropertyValue(pValues)));
        IPropertyValue value = default(NullPropertyValue);
        if (toPurchase != null)
        {
            value = toPurchase.ToValue();
        }
        StateManager.ApplyLocal(new PropertyChange("_game", toPurchaseKey, value));
        StateManager.ApplyLocal(new PropertyChange("_game", lastUpdateKey, new FloatPropertyValue(lastUpdate.TotalDays)));
    }


    bool GetKeyValue()
    {
        _keyValueObject = FindObjectOfType<StateManager>().GetComponent<KeyValueObject>();
        if (_keyValueObject == null)
            return false;
        if(observer != null)
        {
            observer.Dispose();
        }
        observer = _keyValueObject.Observe(toPurchaseKey, HostPurchase, true);
        return true;
    }


}
