// Stand-in for the game's decal helper: whether its decal is registered for drawing.
using UnityEngine;

namespace Effects.Decals
{
    public class DecalProjectorHelper : MonoBehaviour
    {
        public bool Registered { get; private set; }

        public void SetDecalRegistered(bool registered)
        {
            Registered = registered;
        }
    }
}
