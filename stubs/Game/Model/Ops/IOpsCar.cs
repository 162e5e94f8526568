// Stand-in for the game's view of a car for operations.
using Model.Ops.Definition;

namespace Model.Ops
{
    public interface IOpsCar
    {
        /// <summary>Puts up to quantity of the load into the car's slots that take it; how much went in.</summary>
        float Load(Load load, float quantity);
    }
}
