// Stand-in for the game's car customize window: a panel built for one car.
using UI.Builder;
using UnityEngine;

namespace UI.CarCustomizeWindow
{
    public class CarCustomizeWindow : MonoBehaviour
    {
        private UIPanel? _panel;
    }
}
