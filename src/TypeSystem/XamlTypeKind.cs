/*
 * Broad kinds of a markup type; Unknown is the default.
 */
namespace Torlerel.Xaml.TypeSystem
{
    public enum XamlTypeKind
    {
        Unknown,
        Class,
        Struct,
        Interface,
        Enum,
        Delegate,
    }
}
