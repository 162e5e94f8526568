// Stand-in for the game's state manager: the map loading and unloading, the player's access, and
// changes applied to a car's or the game's key-value store when the player may write that key; the
// game's storage, the players, the railroad's mark and balance, and whether this player hosts the game.
using System;
using Game.AccessControl;
using Game.Events;
using Game.Messages;
using GalaSoft.MvvmLight.Messaging;
using KeyValue.Runtime;
using Model;
using Serilog;
using UnityEngine;

namespace Game.State
{
    public class StateManager : MonoBehaviour
    {
        public static StateManager Shared { get; private set; } = null!;

        /// <summary>The most the local player may do (the world file's player access).</summary>
        public AuthorizationRequirement PlayerAccess { get; set; } = AuthorizationRequirement.LeadPartner;

        public bool IsMapLoaded { get; private set; }

        private void Awake()
        {
            Shared = this;
            IsHost = true;
            Storage = new GameStorage(gameObject.AddComponent<KeyValueObject>());
        }

        public void OnMapDidLoad()
        {
            IsMapLoaded = true;
            Messenger.Default.Send(new MapDidLoadEvent());
        }

        /// <summary>The map goes away: first MapWillUnloadEvent, then OnMapDidUnload.</summary>
        public void UnloadMap()
        {
            Messenger.Default.Send(new MapWillUnloadEvent());
            OnMapDidUnload();
        }

        public void OnMapDidUnload()
        {
            IsMapLoaded = false;
        }

        /// <summary>Applies the change to the car's (or, for "_game", the game's) store when the player meets the key's write requirement.</summary>
        public static void ApplyLocal(PropertyChange change)
        {
            if (Shared._propertyObjects.TryGetValue(change.ObjectId, out var registered))
            {
                var requirement = registered.Item2.AuthorizationRequirementForPropertyWrite(change.Key).Requirement;
                if (Shared.PlayerAccess < requirement)
                {
                    Log.Warning("Not authorized: writing {Key} on {Object} needs {Requirement}", change.Key, change.ObjectId, requirement);
                    return;
                }
                registered.Item1[change.Key] = change.Value.ToRuntimeValue();
                return;
            }
            var storage = change.ObjectId == GameStorage.ObjectId ? Shared.Storage : null;
            var car = storage == null ? TrainController.Shared.CarForId(change.ObjectId) : null;
            var keyValueObject = storage?.KeyValueObject ?? car?.KeyValueObject;
            if (keyValueObject == null)
            {
                return;
            }
            var required = (storage?.AuthorizationRequirementForPropertyWrite(change.Key) ?? car!.AuthorizationRequirementForPropertyWrite(change.Key)).Requirement;
            string name = car?.DisplayName ?? "the game";
            if (Shared.PlayerAccess < required)
            {
                Log.Warning("Not authorized: writing {Key} on {Object} needs {Requirement}", change.Key, name, required);
                return;
            }
            keyValueObject[change.Key] = change.Value.ToRuntimeValue();
        }

        public GameStorage Storage { get; private set; } = null!;

        /// <summary>True for the player who started the game; false for one who joined another's.</summary>
        public static bool IsHost { get; set; }

        public PlayersManager PlayersManager { get; } = new();

        public RailroadMark RailroadMark { get; set; }

        /// <summary>The railroad's money, in dollars.</summary>
        public int Balance { get; set; }

        public void ApplyToBalance(int amount, Ledger.Category category, EntityReference? entityReference, string? memo, int count)
        {
            Balance += amount;
            Log.Information("Balance {Balance:N0} ({Amount:N0}, {Category})", Balance, amount, category);
        }

        /// <summary>Changes made inside are sent together; with no other player they apply at once.</summary>
        public static IDisposable TransactionScope() => new Transaction();

        private sealed class Transaction : IDisposable
        {
            public void Dispose()
            {
            }
        }

        private readonly System.Collections.Generic.Dictionary<string, (IKeyValueObject, IPropertyAccessControlDelegate)> _propertyObjects = new();

        public bool HasPropertyObject(string id) => _propertyObjects.ContainsKey(id);

        public void RegisterPropertyObject(string id, IKeyValueObject keyValueObject, IPropertyAccessControlDelegate accessControl) =>
            _propertyObjects[id] = (keyValueObject, accessControl);

        public void UnregisterPropertyObject(string id) => _propertyObjects.Remove(id);
    }
}
