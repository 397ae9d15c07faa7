/*
 * Models a parsed {…} attribute value. It keeps the raw text, the extension name and prefix, the
 * namespace resolved from that prefix (empty if unmapped or unprefixed), at most one positional
 * argument, and the named arguments in source order. It also keeps the prefix map that was in
 * scope for the element. FindArgument does a linear search over the named arguments, and
 * IsXamlLanguage compares the resolved namespace.
 */
using System.Collections.Generic;

namespace Torlerel.Xaml
{
    /// <summary>
    /// XAML MarkupExtension 的统一模型。
    /// </summary>
    public sealed class XamlMarkupExtension
    {
        /// <summary>
        /// Takes the prefix map in scope for the element where the value was parsed; the parser
        /// passes that map itself, without copying it.
        /// </summary>
        public XamlMarkupExtension(string rawText, string name, string prefix, string namespaceUri, string positionalArgument, IReadOnlyList<XamlMarkupArgument> namedArguments, IReadOnlyDictionary<string, string> prefixMap)
        {
            RawText = rawText;
            Name = name;
            Prefix = prefix;
            NamespaceUri = namespaceUri;
            PositionalArgument = positionalArgument;
            NamedArguments = namedArguments;
            PrefixMap = prefixMap;
        }

        public string RawText { get; }

        public string Name { get; }

        public string Prefix { get; }

        public string NamespaceUri { get; }

        public string PositionalArgument { get; }

        public IReadOnlyList<XamlMarkupArgument> NamedArguments { get; }

        public IReadOnlyDictionary<string, string> PrefixMap { get; }

        public bool IsXamlLanguage
        {
            // An unprefixed extension has an empty namespace and so is never counted as XAML
            // language here.
            get { return NamespaceUri == XamlNamespaces.XamlLanguage; }
        }

        /// <summary>
        /// 按具名参数名查找对应的参数值字符串（未出现则返回 null）。
        /// </summary>
        public string FindArgument(string argumentName)
        {
            // The match is an ordinal ==, so names are case-sensitive; with duplicate names the
            // first one wins, and null means the name does not occur.
            int count = NamedArguments.Count;
            for (int i = 0; i < count; i++)
            {
                if (NamedArguments[i].Name == argumentName)
                {
                    return NamedArguments[i].Value;
                }
            }
            return null;
        }
    }
}
