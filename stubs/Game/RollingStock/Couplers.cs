// Stand-in for the game's car-end parts: couplers by end, anglecocks with their air hose and the hose's profile.
using Model;
using UnityEngine;

namespace RollingStock
{
    public class Coupler : MonoBehaviour
    {
        public Car.End end;
    }

    public class HoseProfile : ScriptableObject
    {
    }

    public class Hose : MonoBehaviour
    {
        public HoseProfile? profile;

        public MeshRenderer? meshRenderer;
    }

    public class Anglecock : MonoBehaviour
    {
        public Hose? hose;
    }
}
