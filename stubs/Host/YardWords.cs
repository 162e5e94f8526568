// Host word for industries: the player opens an industry's panel, each of its components building its part.
using Model.Ops;
using UI.Builder;

namespace Host
{
    public sealed partial class Session
    {
        [HostWord("industry")]
        private string OpenIndustry(string identifier)
        {
            var industry = OpsController.Shared.IndustryForId(identifier.Trim());
            if (industry == null)
            {
                return $"No industry {identifier}.";
            }
            Close("");
            _openWindow = new UIPanel(builder =>
            {
                foreach (var component in industry.Components)
                {
                    component.BuildPanel(builder);
                }
            });
            return Screen("");
        }
    }
}
