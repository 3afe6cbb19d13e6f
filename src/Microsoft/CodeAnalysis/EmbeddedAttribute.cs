/*
 * Declares an empty internal attribute class named EmbeddedAttribute, with no members.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
