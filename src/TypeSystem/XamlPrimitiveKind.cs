/*
 * Primitive kinds of a markup type; None is the default.
 */
namespace Torlerel.Xaml.TypeSystem
{
    public enum XamlPrimitiveKind
    {
        None,
        String,
        Boolean,
        Int32,
        Int64,
        Single,
        Double,
        Decimal,
    }
}
