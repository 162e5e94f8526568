// Stand-in for the game's state manager: the map loading and unloading, the player's access, and
// changes applied to a car's key-value store when the player may write that key.
using Game.AccessControl;
using Game.Events;
using Game.Messages;
using GalaSoft.MvvmLight.Messaging;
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

        /// <summary>Applies the change to the car's store when the player meets the key's write requirement.</summary>
        public static void ApplyLocal(PropertyChange change)
        {
            var car = TrainController.Shared.CarForId(change.ObjectId);
            if (car == null)
            {
                return;
            }
            var required = car.AuthorizationRequirementForPropertyWrite(change.Key).Requirement;
            if (Shared.PlayerAccess < required)
            {
                Log.Warning("Not authorized: writing {Key} on {Car} needs {Requirement}", change.Key, car.DisplayName, required);
                return;
            }
            car.KeyValueObject[change.Key] = change.Value.ToRuntimeValue();
        }
    }
}
