// Stand-in for the game's industry context interface and its formulaic component: one that turns input loads
// into output loads at rates per day, each load stored up to a day and a half of its rate.
using System.Collections.Generic;
using System.Linq;
using Game;
using Model.Ops.Definition;

namespace Model.Ops
{
    public interface IIndustryContext
    {
        GameDateTime Now { get; }

        /// <summary>The seconds each service covers.</summary>
        float DeltaTime { get; }

        float QuantityInStorage(Load load);
    }

    public class FormulaicIndustryComponent : IndustryComponent
    {
        public class Term
        {
            public Load load = null!;

            public float unitsPerDay;
        }

        public List<Term> inputTerms = new();

        public List<Term> outputTerms = new();

        private float MaxStorageForLoad(Load load) =>
            1.5f * inputTerms.Concat(outputTerms).Where(term => term.load == load).Sum(term => term.unitsPerDay) * Industry.GetContractMultiplier();

        /// <summary>Turns stored inputs into outputs over the service's share of a day, as far as the inputs and the output room allow.</summary>
        public override void Service(IIndustryContext context)
        {
            float share = context.DeltaTime / 86400f * Industry.GetContractMultiplier();
            float ratio = 1f;
            foreach (var term in inputTerms.Where(term => term.unitsPerDay > 0f))
            {
                ratio = System.Math.Min(ratio, context.QuantityInStorage(term.load) / (term.unitsPerDay * share));
            }
            foreach (var term in outputTerms.Where(term => term.unitsPerDay > 0f))
            {
                ratio = System.Math.Min(ratio, (MaxStorageForLoad(term.load) - context.QuantityInStorage(term.load)) / (term.unitsPerDay * share));
            }
            if (ratio <= 0f)
            {
                return;
            }
            foreach (var term in inputTerms)
            {
                Industry.Storage[term.load] = context.QuantityInStorage(term.load) - term.unitsPerDay * share * ratio;
            }
            foreach (var term in outputTerms)
            {
                Industry.Storage[term.load] = context.QuantityInStorage(term.load) + term.unitsPerDay * share * ratio;
            }
        }
    }
}
