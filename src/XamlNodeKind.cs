/*
 * Enumerates three node kinds; Object, being first, is the default value.
 */
namespace Torlerel.Xaml
{
    public enum XamlNodeKind
    {
        Object,
        Attribute,
        Text,
    }
}
