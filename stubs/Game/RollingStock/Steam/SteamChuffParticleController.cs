// Stand-in for the game's exhaust particle emitter: emits continuously or stops, with the effort it shows.
using UnityEngine;

namespace RollingStock.Steam
{
    public class SteamChuffParticleController : MonoBehaviour
    {
        private float _targetTractiveEffort;

        public bool continuous;

        public bool isStopped;
    }
}
