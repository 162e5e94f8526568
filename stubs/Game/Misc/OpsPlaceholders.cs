// Stand-in placeholders for game namespaces that the ops parts import without using a type of them.
namespace Track.Search
{
    internal class Placeholder
    {
    }
}
