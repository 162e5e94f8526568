// Stand-in for a car definition's load slot: the load it takes and how much of it.
namespace Model.Definition.Data
{
    public class LoadSlot
    {
        public string RequiredLoadIdentifier { get; set; } = "";

        public float MaximumCapacity { get; set; }
    }
}
