/*
 * Pairs a used item with the name of the player buying it and an ID, and converts all three to and
 * from a keyed dictionary value. When no ID is given, one of eight characters is drawn from
 * capital letters and digits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PelviZa;
using Game.Messages;
using KeyValue.Runtime;


public class PurchaseRequest
{
    public UsedItem item;
    public string Purchaser;
    public string PurchaseID;
    public PurchaseRequest(UsedItem usedItem, string player, string id)
    {
        item = usedItem;
        Purchaser = player;
        // Only null triggers generation; an empty string is kept as the ID.
        if (id is not null)
        {
            PurchaseID = id;
            return;
        }
        PurchaseID = "";
        string possible = "ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890";
        for (int i = 0; i < 8; i++)
        {
            // The integer overload of Range excludes its upper bound, so every index from 0 to 35
            // can be picked.
            PurchaseID += possible[UnityEngine.Random.Range(0, possible.Length)];
        }
        
    }
    // A new request, with a generated id.
    public PurchaseRequest(UsedItem usedItem, string player) : this(usedItem, player, null)
    {
    }
    public DictionaryPropertyValue ToValue()
    {
        return new DictionaryPropertyValue(new Dictionary<string, IPropertyValue>
        {
            { "item", item.ToValue() },
            { "purchaser", new StringPropertyValue(Purchaser) },
            { "id", new StringPropertyValue(PurchaseID) },

        });
    }
    public static PurchaseRequest FromValue(Value value)
    {
        // The item is loaded twice, so its lookup and log lines run twice. If loading returns
        // null, whether from an unknown identifier or a caught exception, the whole request is
        // null.
        if (PelviZa.UsedItem.LoadFromValue(value["item"]) is not null)
        {
            return new PurchaseRequest(PelviZa.UsedItem.LoadFromValue(value["item"]), (string)value["purchaser"], (string)value["id"]);
        }
        return null;
    }
}
