/*
 * Candidate destination for a rerouted car: Weight sets its share of the random draw, and
 * ProposedPayout or ProposedGraceDays, when set, replace the values WaybillCar would compute. A
 * null component throws.
 */
using System;
using Model.Ops;

namespace SomeKindOfMadness;

public class TargetIndustry
{
    public IndustryComponent Component { get; set; }
    public float Weight { get; set; }
    public float? ProposedPayout { get; set; }
    public int? ProposedGraceDays { get; set; }

    public TargetIndustry(IndustryComponent component, float value, float? proposedPayout = null, int? proposedGraceDays = null)
    {
        Component = component ?? throw new ArgumentNullException(nameof(component));
        Weight = value;
        ProposedPayout = proposedPayout;
        ProposedGraceDays = proposedGraceDays;
    }
}
