// Stand-in for what the game hands an industry component when it services it or orders its cars.
namespace Model.Ops
{
    public interface IIndustryContext
    {
    }
}
