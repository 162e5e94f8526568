// Stand-in for the game's definition container entry: an identifier, the definition it names and its metadata.
namespace Model.Definition
{
    public class TypedContainerItem<T>
    {
        public TypedContainerItem(string identifier, T definition, Metadata? metadata = null)
        {
            Identifier = identifier;
            Definition = definition;
            Metadata = metadata ?? new Metadata();
        }

        public string Identifier { get; }

        public T Definition { get; }

        public Metadata Metadata { get; }
    }
}
