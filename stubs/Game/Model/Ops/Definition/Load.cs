// Stand-in for the game's load (a kind of cargo or supply); its name is its id, as parts that make one by name look it up by id.
namespace Model.Ops.Definition
{
    public class Load : UnityEngine.Object
    {
        public string id => name;

        public override string ToString() => id;

        public string description = "";

        public LoadUnits units;
    }

    public enum LoadUnits
    {
        Quantity,
        Pounds,
        Gallons,
        Unitary
    }
}
