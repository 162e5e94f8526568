// Stand-in for the game's load (a kind of cargo or supply); its name is its id, as parts that make one by name look it up by id.
using Model.Definition.Data;

namespace Model.Ops.Definition
{
    public class Load : UnityEngine.Object
    {
        public string id => name;

        public LoadUnits units;

        public string description = "";

        public float payPerQuantity;

        public override string ToString() => id;
    }
}
