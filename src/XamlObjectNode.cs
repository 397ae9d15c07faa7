/*
 * An element node that holds its attributes and child nodes. The parser adds to it through the
 * internal AddAttribute and AddChild methods. Both set the added node's Parent, and AddChild keeps
 * two lists in step: every child in document order, and the object-element subset in the same
 * relative order. FindAttribute searches by local name only.
 */
using System.Collections.Generic;

namespace Torlerel.Xaml
{
    /// <summary>
    /// XAML 对象元素节点，例如 Window、Grid、Button。
    /// </summary>
    public sealed class XamlObjectNode : XamlNode
    {
        /// <summary>
        /// Mixes object and text nodes in the order they appear in the document.
        /// </summary>
        private readonly List<XamlNode> _children = new List<XamlNode>();
        /// <summary>
        /// A filtered view that AddChild fills, so callers can walk only the elements without type
        /// checks.
        /// </summary>
        private readonly List<XamlObjectNode> _objectChildren = new List<XamlObjectNode>();
        private readonly List<XamlAttributeNode> _attributes = new List<XamlAttributeNode>();

        public XamlObjectNode(string typeName, string namespaceUri, string prefix, int line, int column)
            : base(XamlNodeKind.Object, line, column)
        {
            TypeName = typeName;
            NamespaceUri = namespaceUri;
            Prefix = prefix;
        }

        public string TypeName { get; }

        public string NamespaceUri { get; }

        public string Prefix { get; }

        /// <summary>
        /// The parser sets this to the empty-prefix namespace in scope, including this element's
        /// own xmlns, or to null when none is declared.
        /// </summary>
        public string DefaultNamespaceUri { get; internal set; }

        public IReadOnlyList<XamlAttributeNode> Attributes
        {
            get { return _attributes; }
        }

        public IReadOnlyList<XamlNode> Children
        {
            get { return _children; }
        }

        public IReadOnlyList<XamlObjectNode> ObjectChildren
        {
            get { return _objectChildren; }
        }

        internal void AddAttribute(XamlAttributeNode attribute)
        {
            attribute.Parent = this;
            _attributes.Add(attribute);
        }

        internal void AddChild(XamlNode child)
        {
            // Parent is set before the child is stored, so a stored child always points back to
            // this node.
            child.Parent = this;
            _children.Add(child);

            XamlObjectNode childObject = child as XamlObjectNode;
            if (childObject != null)
            {
                _objectChildren.Add(childObject);
            }
        }

        /// <summary>
        /// Prefixes are ignored, so "x:Name" and "Name" both match "Name" and the first one in
        /// source order is returned; null when nothing matches.
        /// </summary>
        public XamlAttributeNode FindAttribute(string name)
        {
            int count = _attributes.Count;
            for (int i = 0; i < count; i++)
            {
                if (_attributes[i].Name == name)
                {
                    return _attributes[i];
                }
            }
            return null;
        }
    }
}
