// Stand-in for the game's definition container entry: an identifier and the definition it names.
namespace Model.Definition
{
    public class TypedContainerItem<T>
    {
        public TypedContainerItem(string identifier, T definition)
        {
            Identifier = identifier;
            Definition = definition;
        }

        public string Identifier { get; }

        public T Definition { get; }
    }
}
