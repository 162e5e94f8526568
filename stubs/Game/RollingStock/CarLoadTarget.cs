// Stand-in for a car's load target: where on the car (its local z, metres toward the front from the middle) a load slot is filled.
using UnityEngine;

namespace RollingStock
{
    public class CarLoadTarget : MonoBehaviour
    {
        public int slotIndex;
    }
}
