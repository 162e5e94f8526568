/*
 * Declares an empty internal sealed attribute class that has no members.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {

    }
}
