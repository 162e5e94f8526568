// Host words for the player's hand on a car's cab controls: a click on a pickable part, and a cab control writing its key.
using System.Globalization;
using System.Linq;
using KeyValue.Runtime;
using Model;
using UnityEngine;

namespace Host
{
    public sealed partial class Session
    {
        /// <summary>Clicks the selected car's pickable on the child of that name, with Shift and/or Ctrl held; runs a frame
        /// and shows its tooltip and the car's keys; then lets go (another frame), showing the keys again if that changed them.</summary>
        [HostWord("pickable")]
        private static string Pickable(string line)
        {
            var words = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (TrainController.Shared.SelectedCar is not { } car || words.Length == 0)
            {
                return "pickable <child> [shift] [ctrl], on a selected car";
            }
            var pickable = car.GetComponentsInChildren<MonoBehaviour>(true).OfType<IPickable>()
                .FirstOrDefault(p => ((MonoBehaviour)p).gameObject.name == words[0]);
            if (pickable == null)
            {
                return $"No pickable {words[0]} on {car.DisplayName}.";
            }
            pickable.Activate(new PickableActivateEvent { IsShiftDown = words.Contains("shift"), IsControlDown = words.Contains("ctrl") });
            Engine.RunFrame();
            var tooltip = pickable.TooltipInfo;
            string pressed = Keys(car);
            // The mouse button comes up: a part that acts only while held lets go.
            pickable.Deactivate();
            Engine.RunFrame();
            string released = Keys(car);
            return $"{tooltip.Title}: {tooltip.Text}\n  keys: {pressed}" + (released == pressed ? "" : $"\n  released: {released}");
        }

        private static string Keys(Car car) => string.Join(", ", car.KeyValueObject.Keys.OrderBy(k => k, System.StringComparer.Ordinal)
            .Select(key => $"{key}={car.KeyValueObject[key]}"));

        /// <summary>A cab control writes the selected car's key: "key name = value" (true/false, an integer, a number or
        /// text); runs a frame.</summary>
        [HostWord("key")]
        private static string Key(string line)
        {
            int equals = line.IndexOf('=');
            if (TrainController.Shared.SelectedCar is not { } car || equals < 0)
            {
                return "key <name> = <value>, on a selected car";
            }
            string name = line[..equals].Trim(), text = line[(equals + 1)..].Trim();
            Value value = bool.TryParse(text, out bool flag) ? Value.Bool(flag)
                : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? Value.Int(number)
                : float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real) ? Value.Float(real)
                : Value.String(text);
            car.KeyValueObject.Set(name, value, SetValueOrigin.User);
            Engine.RunFrame();
            return $"{name}={car.KeyValueObject[name]}";
        }
    }
}
