/*
 * Declares an industry component that only supplies track spans: ordering, servicing, Awake and
 * OnDestroy do nothing, and validation logs an error when it has no spans.
 */
using Serilog;
using UnityEngine;

namespace Model.Ops
{
    public class YardComponentTrack : IndustryComponent
    {

        public override void OrderCars(IIndustryContext ctx)
        {
            
        }

        public override void Service(IIndustryContext ctx)
        {
            
        }

        protected override void ValidateIndustryComponent()
        {
            if (trackSpans.Length > 0) return;
            Log.Error("Industry component has no car spans: {identifier}", Identifier);
        }

        private void Awake()
        {
        }

        private void OnDestroy()
        {
        }
    }
}
