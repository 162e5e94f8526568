// Stand-in for the game's cab lever: a control the player drags, allowed only while CheckAuthorized says so.
using System;
using UnityEngine;

namespace RollingStock.ContinuousControls
{
    public class RadialAnimatedControl : MonoBehaviour
    {
        public Func<bool> CheckAuthorized = () => true;
    }
}
