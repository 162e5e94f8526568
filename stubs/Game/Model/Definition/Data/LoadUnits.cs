// Stand-in for the units a load is measured in.
namespace Model.Definition.Data
{
    public enum LoadUnits
    {
        Quantity,
        Pounds,
        Tons,
        Gallons,
        Unitary
    }
}
