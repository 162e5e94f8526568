/*
 * Models one used car for sale: its definition, a random wear condition and mileage, and a price
 * derived from those. Random builds a fresh offer. ToValue and LoadFromValue save and restore only
 * the identifier, condition and miles, so the price is recomputed on every load with whatever
 * reputation discount applies at that moment. The records at the end give the market's detail view
 * the nested shape it reads: a trainset holds an event log, whose entries hold events whose
 * messages carry their arguments.
 */
using System;
using System.Collections.Generic;
using Game.Messages;
using Model;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;
using UnityEngine;
using UnityEngine.UIElements;
using KeyValue.Runtime;
using Game.Reputation;
using Game.State;

namespace PelviZa;

public class UsedItem
{
    public TypedContainerItem<CarDefinition> CarDefinitionInfo;

    public int price;
    public float condition;
    public int miles;
    /// <summary>
    /// The price is the base price less the reputation discount, then less up to 45% of the base
    /// for wear, then less 90% of the base times one minus the mileage repair cap, and it is never
    /// below 10. Example: a base of 10000, a discount of 0.1, a condition of 0.8 and a cap of 0.7
    /// give 9000 - 900 - 2700 = 5400.
    /// </summary>
    public void SetPrice()
    {
        price = CarDefinitionInfo.Definition.BasePrice - Mathf.FloorToInt(CarDefinitionInfo.Definition.BasePrice * ReputationTracker.Shared.EquipmentDiscount());
        int wearDeduction = (int)Math.Round(CarDefinitionInfo.Definition.BasePrice * (1f - condition) * 0.45f);
        // Miles are converted to kilometres before the repair cap is asked for. Math.Round rounds
        // exact halves to the nearest even number.
        int mileageDeduction = (int)Math.Round(CarDefinitionInfo.Definition.BasePrice * (1f - RepairTrack.RepairCapForKilometersSinceOverhaul(miles * 1.60934f)) * 0.9f);
        price -= wearDeduction;
        price -= mileageDeduction;
        if (price < 10)
        {
            price = 10;
        }
    }
    public static UsedItem Random(TypedContainerItem<CarDefinition> definition)
    {
        UsedItem usedItem = new UsedItem
        {
            CarDefinitionInfo = definition,
            condition = UnityEngine.Random.Range(0f, 1f),
            miles = UnityEngine.Random.Range(0, StateManager.Shared.Storage.OverhaulMiles*5 + 1)
        };
        usedItem.SetPrice();
        return usedItem;
    }

    public static UsedItem LoadFromValue(Value value)
    {
        UsedItem usedItem = new UsedItem();
        try{
            Main.myModEntry.Logger.Log($"Trying to find definition for: {value.DictionaryValue["identifier"]}");

            usedItem.CarDefinitionInfo = TrainController.Shared.PrefabStore.CarDefinitionInfoForIdentifier((string)value.DictionaryValue["identifier"]);
            Main.myModEntry.Logger.Log($"Definition: {usedItem.CarDefinitionInfo}");
            // If the lookup returns null, the item is dropped rather than kept without a
            // definition. A missing key or a failed cast is caught below, logged, and also gives
            // null.
            if (usedItem.CarDefinitionInfo is null)
            {
                Main.myModEntry.Logger.Log($"No definition found for : {value.DictionaryValue["identifier"]}");
                return null;
            }
            usedItem.condition = (float)value.DictionaryValue["condition"];
            usedItem.miles = (int)value.DictionaryValue["miles"];
            usedItem.SetPrice();
            return usedItem;
        }catch(Exception e)
        {
            Main.myModEntry.Logger.Log("Broke: " + e.Message + "\nStatck Trace: " + e.StackTrace);
        }
        return null;

    }

    /// <summary>
    /// Stores just enough to rebuild the item: price is left out because SetPrice derives it again
    /// on load.
    /// </summary>
    public DictionaryPropertyValue ToValue()
    {
        return new DictionaryPropertyValue(new Dictionary<string, IPropertyValue>
        {
            { "condition", new FloatPropertyValue(condition) },
            { "miles", new IntPropertyValue(miles) },
            { "identifier", new StringPropertyValue(CarDefinitionInfo.Identifier) }
        });
    }

    // Shown in the market's detail view: the car offered (its road number, the definition's
    // base one), its history (the first event's message names the car and its description), amenities, colour.
    public List<UsedCar> cars => new() { new UsedCar(CarDefinitionInfo.Definition.BaseRoadNumber) };
    /// <summary>
    /// Built anew on each read; the message's arguments are the definition's name and description.
    /// </summary>
    public Trainset trainset => new(new EventLog(new() { new LogEntry(new LoggedEvent(new LogMessage(new object[] { CarDefinitionInfo.Metadata.Name, CarDefinitionInfo.Metadata.Description }))) }));
    public string ammenities = "";
    public string color = "";
}

public record UsedCar(string Name);
public record Trainset(EventLog EventLog);
public record EventLog(List<LogEntry> History);
public record LogEntry(LoggedEvent Event);
public record LoggedEvent(LogMessage Message);
public record LogMessage(object[] Arguments);
