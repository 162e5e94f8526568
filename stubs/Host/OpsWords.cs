// Host words for operations: the cars' waybills and loads, the company window, joining another's game.
using System.Linq;
using Game.State;
using Model;
using Model.Ops;
using UI.Builder;
using UI.CompanyWindow;

namespace Host
{
    public sealed partial class Session
    {
        private UIPanel? _openWindow;

        /// <summary>Each car with ops state: where it stands, what it holds and its waybill.</summary>
        [HostWord("waybills")]
        private static string Waybills(string _) => string.Join("\n", TrainController.Shared.Cars
            .Select(car => (car, ops: OpsController.Shared.OpsCarFor(car)))
            .Where(c => c.ops.Position != null || c.ops.Waybill != null)
            .Select(c => $"{c.car.id} {c.car.DisplayName} at {c.ops.Position?.DisplayName ?? "-"}, "
                         + (c.ops.Quantity > 0f ? $"{c.ops.Quantity} {c.ops.Load}" : "empty")
                         + (c.ops.Waybill == null ? "" : $", waybill {c.ops.Waybill}")));

        /// <summary>Opens a game window: "company" is the company window's settings.</summary>
        [HostWord("window")]
        private string OpenWindow(string name)
        {
            if (name != "company")
            {
                return $"No window {name}.";
            }
            Close("");
            _openWindow = new UIPanel(new SettingsPanelBuilder().Build);
            return Screen("");
        }

        /// <summary>The player is in another's game: not the host.</summary>
        [HostWord("join")]
        private static string Join(string _)
        {
            StateManager.IsHost = false;
            return "Joined as a guest (not the host).";
        }
    }
}
