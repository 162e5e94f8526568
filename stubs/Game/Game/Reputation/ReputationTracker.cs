// Stand-in for the game's reputation: the share taken off the price of equipment the railroad buys.
using UnityEngine;

namespace Game.Reputation
{
    public class ReputationTracker : MonoBehaviour
    {
        public static ReputationTracker Shared { get; private set; } = null!;

        /// <summary>0 none, 0.1 a tenth off (the world file's equipment discount).</summary>
        public float Discount { get; set; }

        private void Awake()
        {
            Shared = this;
        }

        public float EquipmentDiscount() => Discount;
    }
}
