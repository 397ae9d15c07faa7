/*
 * An immutable attribute node that holds the attribute's name, namespace and prefix, its value,
 * and the parsed markup extension when the value is written in braces. It also records the
 * attribute's own position and the position and length of the value's content in the source. The
 * parser fills it in; IsMarkupExtension tells which form the value has, and IsDirective checks the
 * namespace against XamlNamespaces.XamlLanguage.
 */
namespace Torlerel.Xaml
{
    /// <summary>
    /// XAML 属性节点，可表示普通字符串值或 MarkupExtension 值。
    /// </summary>
    public sealed class XamlAttributeNode : XamlNode
    {
        /// <summary>
        /// The value position parameters default to 0, meaning the parser could not find a quoted
        /// value on the attribute's line.
        /// </summary>
        public XamlAttributeNode(string name, string namespaceUri, string prefix, string value, XamlMarkupExtension markupExtension, int line, int column, int valueLine = 0, int valueColumn = 0, int valueLength = 0)
            : base(XamlNodeKind.Attribute, line, column)
        {
            Name = name;
            NamespaceUri = namespaceUri;
            Prefix = prefix;
            // Value stays the raw attribute text even when a markup extension was parsed; only the
            // "{}" escape prefix is removed.
            Value = value;
            MarkupExtension = markupExtension;
            ValueLine = valueLine;
            ValueColumn = valueColumn;
            ValueLength = valueLength;
        }

        public string Name { get; }

        public string NamespaceUri { get; }

        public string Prefix { get; }

        public string Value { get; }

        public XamlMarkupExtension MarkupExtension { get; }

        /// <summary>
        /// 属性值在源码中的行（1 基；0 表示无源码定位）。
        /// </summary>
        public int ValueLine { get; }

        /// <summary>
        /// 属性值内容起始列（第一个引号之后的那个字符列；0 表示无源码定位，1 基）。
        /// </summary>
        public int ValueColumn { get; }

        /// <summary>
        /// 属性值内容在源码中的字符数（不含两端引号，按单行计算；0 表示无源码定位）。
        /// </summary>
        public int ValueLength { get; }

        /// <summary>
        /// True exactly when the parser turned a {…} value into an extension model.
        /// </summary>
        public bool IsMarkupExtension
        {
            get { return MarkupExtension != null; }
        }

        public bool IsDirective
        {
            // A string equality on the namespace URI; the prefix used in the source plays no part.
            get { return NamespaceUri == XamlNamespaces.XamlLanguage; }
        }
    }
}
