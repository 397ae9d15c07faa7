/*
 * Holds an element's non-blank text content, trimmed by the parser and positioned at its first
 * non-whitespace character.
 */
namespace Torlerel.Xaml
{
    /// <summary>
    /// XAML 子文本节点，例如 Button.Content 中的文本。
    /// </summary>
    public sealed class XamlTextNode : XamlNode
    {
        public XamlTextNode(string text, int line, int column)
            : base(XamlNodeKind.Text, line, column)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
