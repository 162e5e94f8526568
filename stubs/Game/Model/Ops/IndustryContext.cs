// Stand-in for what the game hands an industry component when it services it.
using System.Linq;
using Game;
using Model.Definition;
using Model.Definition.Data;

namespace Model.Ops
{
    public class IndustryContext
    {
        public IndustryContext(Industry industry, GameDateTime now)
        {
            Industry = industry;
            Now = now;
        }

        public Industry Industry { get; }

        public GameDateTime Now { get; }

        /// <summary>The game's mark for a car it creates: the connecting railroad's of the industry's interchange.</summary>
        public string ReportingMarkForNewCar(TypedContainerItem<CarDefinition> typedContainerItem)
        {
            var interchange = Industry.Components.OfType<Interchange>().FirstOrDefault();
            return interchange?.reportingMark ?? "GAME";
        }

        /// <summary>The lowest road number from 100 up that no car of the mark has.</summary>
        public string RoadNumberForNewCar(string reportingMark)
        {
            var used = TrainController.Shared.Cars.Where(car => car.Ident.ReportingMark == reportingMark)
                .Select(car => car.Ident.RoadNumber).ToHashSet();
            int number = 100;
            while (used.Contains(number.ToString()))
            {
                number++;
            }
            return number.ToString();
        }
    }
}
