// Reads the world file's player and game settings: the player's name, railroad mark, balance and equipment
// discount, and the miles between overhauls.
using Game.Reputation;
using Game.State;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Host
{
    public static partial class World
    {
        private static void LoadPlayer(JObject world, GameObject game)
        {
            var player = world["player"] ?? new JObject();
            var state = StateManager.Shared;
            state.PlayersManager.LocalPlayer.Name = (string?)player["name"] ?? "";
            state.RailroadMark = new RailroadMark((string?)player["railroadMark"] ?? "");
            state.Balance = (int?)player["balance"] ?? 0;
            game.AddComponent<ReputationTracker>().Discount = (float?)player["equipmentDiscount"] ?? 0;
            state.Storage.OverhaulMiles = (int?)world["game"]?["overhaulMiles"] ?? 0;
        }
    }
}
