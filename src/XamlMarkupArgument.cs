/*
 * Holds one name=value pair from inside a markup extension, both as trimmed strings, with the
 * value left unparsed.
 */
namespace Torlerel.Xaml
{
    /// <summary>
    /// MarkupExtension 具名参数。
    /// </summary>
    public sealed class XamlMarkupArgument
    {
        public XamlMarkupArgument(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }
}
