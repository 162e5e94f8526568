// Stand-in for the game's load definition: what a car carries and an industry stores.
namespace Model.Ops.Definition
{
    public class Load
    {
        public string id = "";

        public override string ToString() => id;
    }
}
