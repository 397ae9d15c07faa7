/*
 * Kinds of member a markup type exposes; Unknown is the default.
 */
namespace Torlerel.Xaml.TypeSystem
{
    public enum XamlMemberKind
    {
        Unknown,
        Property,
        Field,
        Event,
        Method,
    }
}
