// Stand-in for the game's car inspector window: it shows one car and fills its equipment panel.
using Model;
using UI.Builder;
using UnityEngine;

namespace UI.CarInspector
{
    public class CarInspector : MonoBehaviour
    {
        private Car? _car;

        private void PopulateEquipmentPanel(UIPanelBuilder builder)
        {
        }
    }
}
