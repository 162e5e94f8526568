// Stand-in for the game's car customize window: its basics tab for one car (its base colour) and copying to the
// coupled cars.
using Model;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace UI.CarCustomizeWindow
{
    public class CarCustomizeWindow : MonoBehaviour
    {
        private Car _car = null!;
        private Window _window = null!;
        private UIPanel? _panel;

        private void Awake()
        {
            _window = GetComponent<Window>()!;
        }

        public void Show(Car car)
        {
            _car = car;
            _window.Title = $"Customize {car.DisplayName}";
            _panel?.Dispose();
            _panel = WindowCreatorHelper.Shared.PopulateWindow(_window, builder => BuildBasicsTab(builder));
            _window.ShowWindow();
        }

        private void BuildBasicsTab(UIPanelBuilder builder)
        {
            builder.AddField("Car", _car.DisplayName);
            var scheme = RollingStock.CarColorScheme.From(_car.KeyValueObject["_colorScheme"]);
            builder.AddField("Base Color", builder.AddInputField(scheme.BaseHex, hex => SetBaseColor(hex, scheme.DecalHex)));
            builder.AddButton("Copy to Coupled", CopyToCoupled);
        }

        /// <summary>The paint picked for the body: the car's "_colorScheme" (base and decal colours).</summary>
        private void SetBaseColor(string hex, string decalHex)
        {
            if (ColorUtility.TryParseHtmlString(hex, out _))
            {
                _car.KeyValueObject["_colorScheme"] = KeyValue.Runtime.Value.Dictionary(new System.Collections.Generic.Dictionary<string, KeyValue.Runtime.Value>
                {
                    ["base"] = KeyValue.Runtime.Value.String(hex),
                    ["decal"] = KeyValue.Runtime.Value.String(decalHex)
                });
            }
        }

        /// <summary>The basics this stand-in keeps (none beyond the car's definition; the colour scheme is not copied) go to the coupled cars.</summary>
        private void CopyToCoupled()
        {
        }
    }
}
