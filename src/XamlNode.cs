/*
 * A base node with a kind, a 1-based line and column (0 when the reader had no line information),
 * and a Parent that XamlObjectNode sets when the node is added.
 */
namespace Torlerel.Xaml
{
    /// <summary>
    /// XAML 文档节点基类，供生成器、高亮和智能提示复用。
    /// </summary>
    public abstract class XamlNode
    {
        protected XamlNode(XamlNodeKind kind, int line, int column)
        {
            Kind = kind;
            Line = line;
            Column = column;
        }

        public XamlNodeKind Kind { get; }

        public int Line { get; }

        public int Column { get; }

        /// <summary>
        /// Null for the root; it is set only by XamlObjectNode.AddAttribute and AddChild.
        /// </summary>
        public XamlNode Parent { get; internal set; }
    }
}
