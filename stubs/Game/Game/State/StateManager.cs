// Stand-in for the game's state manager: whether this player hosts the game.
using UnityEngine;

namespace Game.State
{
    public class StateManager : MonoBehaviour
    {
        /// <summary>True for the player who started the game; false for one who joined another's.</summary>
        public static bool IsHost { get; set; }

        private void Awake()
        {
            IsHost = true;
        }
    }
}
