// Stand-in for the company window's locations: the industries by area, and the one selected in detail
// with its contract (a tier the player picks) when it uses one.
using System.Collections.Generic;
using System.Linq;
using Model.Ops;
using UI.Builder;

namespace UI.CompanyWindow
{
    public class LocationsPanelBuilder
    {
        private readonly UIState<string> _selected = new("");

        public void Build(UIPanelBuilder builder)
        {
            var items = OpsController.Shared.Areas.SelectMany(area => area.GetComponentsInChildren<Industry>()
                .Select(industry => new UIPanelBuilder.ListItem<Industry>(industry.identifier, industry, area.name, industry.name)));
            builder.AddListDetail(items, _selected, (detail, industry) =>
            {
                if (industry != null)
                {
                    new IndustryDetailBuilder(industry).Build(detail);
                }
            });
        }

        private class IndustryDetailBuilder
        {
            private static readonly List<string> Tiers = new() { "None", "Tier 1", "Tier 2", "Tier 3", "Tier 4", "Tier 5" };

            private readonly Industry _industry;

            public IndustryDetailBuilder(Industry industry)
            {
                _industry = industry;
            }

            public void Build(UIPanelBuilder builder)
            {
                builder.AddSection(_industry.name);
                if (_industry.usesContract)
                {
                    AddContractSection(builder);
                }
            }

            private void AddContractSection(UIPanelBuilder builder)
            {
                builder.AddField("Contract", builder.AddDropdown(Tiers, _industry.Contract?.Tier ?? 0, tier =>
                {
                    _industry.Contract = tier == 0 ? null : new Contract(tier);
                }));
            }
        }
    }
}
