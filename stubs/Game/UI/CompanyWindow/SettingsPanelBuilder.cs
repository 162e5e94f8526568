// Stand-in for the company window's settings panel: its interchange blocking feature.
using Model.Ops;
using UI.Builder;

namespace UI.CompanyWindow
{
    public class SettingsPanelBuilder
    {
        public void Build(UIPanelBuilder builder) => BuildFeatureInterchangeBlocking(builder);

        private void BuildFeatureInterchangeBlocking(UIPanelBuilder builder) =>
            builder.AddField("Blocking", builder.AddToggle(() => OpsController.Shared.InterchangeBlocking, on => OpsController.Shared.InterchangeBlocking = on));
    }
}
