/*
 * Turns XAML text into a tree of XamlObjectNode and XamlTextNode through an XmlReader. Parse also
 * splits the text into lines with normalized line ends; these lines let positions be found by
 * rescanning the source. ReadRoot finds the single root, and ReadObject recurses through elements,
 * each with the prefix map that BuildPrefixMap builds from the inherited map plus the element's
 * own xmlns declarations. ReadAttributes skips namespace declarations, locates each value in its
 * source line, and uses ParseAttributeValue to turn {…} values into XamlMarkupExtension. Text
 * children are trimmed and positioned at their first non-blank character, and XmlException is
 * rethrown as XamlParseException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Torlerel.Xaml
{
    /// <summary>
    /// XAML 解析器：将 XML 树转换为自己的节点模型。
    /// </summary>
    public static class XamlParser
    {
        /// <summary>
        /// The root's inherited map; it is shared and never written, because BuildPrefixMap clones
        /// before adding entries.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> EmptyPrefixMap =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public static XamlObjectNode Parse(string xamlText)
        {
            if (xamlText == null)
            {
                throw new ArgumentNullException(nameof(xamlText));
            }

            // With DTDs prohibited, a DOCTYPE raises an XmlException, which is reported as a
            // XamlParseException; comments and processing instructions never reach the node loop.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = false,
                CloseInput = true
            };

            // 属性值定位依据原始行内容做前向扫描，与原文换行符无关，这里统一转成 \n。
            string[] sourceLines = xamlText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            // Only XmlException is converted; a XamlParseException thrown during reading passes
            // through unchanged.
            try
            {
                using (StringReader textReader = new StringReader(xamlText))
                using (XmlReader reader = XmlReader.Create(textReader, settings))
                {
                    return ReadRoot(reader, sourceLines);
                }
            }
            catch (XmlException ex)
            {
                // The XML reader's line and position become the error's location.
                throw new XamlParseException("XAML 语法错误：" + ex.Message, ex.LineNumber, ex.LinePosition, ex);
            }
        }

        private static XamlObjectNode ReadRoot(XmlReader reader, string[] sourceLines)
        {
            // Declarations, whitespace and other non-element nodes before the root are skipped.
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // The root starts from the empty map, so only its own xmlns declarations are in
                // scope.
                XamlObjectNode root = ReadObject(reader, EmptyPrefixMap, sourceLines);

                // ReadObject leaves the reader on the root's end tag or empty tag; reading on to
                // the end means a second top-level element is an error.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        throw new XamlParseException("XAML 只允许一个根元素。", GetLine(reader), GetColumn(reader));
                    }
                }

                return root;
            }

            // Reached only when the document holds no element at all.
            throw new XamlParseException("XAML 内容为空，未找到根元素。", 1, 1);
        }

        private static XamlObjectNode ReadObject(XmlReader reader, IReadOnlyDictionary<string, string> inheritedPrefixMap, string[] sourceLines)
        {
            // The map is built before the node, so this element's own default xmlns can set
            // DefaultNamespaceUri.
            IReadOnlyDictionary<string, string> prefixMap = BuildPrefixMap(reader, inheritedPrefixMap);
            XamlObjectNode node = new XamlObjectNode(
                reader.LocalName,
                reader.NamespaceURI ?? string.Empty,
                reader.Prefix ?? string.Empty,
                GetLine(reader),
                GetColumn(reader));

            string defaultNamespaceUri;
            // The empty-string key holds the default namespace; null means none is in scope.
            node.DefaultNamespaceUri = prefixMap.TryGetValue(string.Empty, out defaultNamespaceUri) ? defaultNamespaceUri : null;
            // ReadAttributes and BuildPrefixMap move the reader back to the element, which
            // IsEmptyElement below needs.
            ReadAttributes(reader, node, prefixMap, sourceLines);

            // A self-closing element has no content and no end-tag node to wait for.
            if (reader.IsEmptyElement)
            {
                return node;
            }

            // The matching end tag has the same depth as the start tag, and nested end tags are
            // deeper, so the loop stops only at this element's own end.
            int objectDepth = reader.Depth;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == objectDepth)
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    // The recursive call consumes the child up to its own end tag, and passes this
                    // element's map down as the inherited one.
                    node.AddChild(ReadObject(reader, prefixMap, sourceLines));
                    continue;
                }

                // CDATA counts as text; whitespace-only content is dropped, so indentation makes
                // no nodes.
                if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                {
                    string text = reader.Value;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        int textLine;
                        int textColumn;
                        // The reader's position is where the text node begins, before any leading
                        // whitespace; this moves it to the first character kept by Trim.
                        ResolveTextLocation(sourceLines, GetLine(reader), GetColumn(reader), text, out textLine, out textColumn);
                        node.AddChild(new XamlTextNode(text.Trim(), textLine, textColumn));
                    }
                }
            }

            return node;
        }

        private static void ReadAttributes(XmlReader reader, XamlObjectNode node, IReadOnlyDictionary<string, string> prefixMap, string[] sourceLines)
        {
            if (!reader.HasAttributes)
            {
                return;
            }

            while (reader.MoveToNextAttribute())
            {
                // "xmlns" and "xmlns:x" declarations have already gone into the prefix map and do
                // not become attribute nodes.
                if (reader.Name == "xmlns" || reader.Prefix == "xmlns")
                {
                    continue;
                }

                // On an attribute, the reader reports where the attribute name starts.
                int attributeLine = GetLine(reader);
                int attributeColumn = GetColumn(reader);
                int valueLine;
                int valueColumn;
                int valueLength;
                ResolveValueLocation(reader, sourceLines, attributeLine, attributeColumn,
                    out valueLine, out valueColumn, out valueLength);

                string value;
                XamlMarkupExtension markupExtension;
                // reader.Value already has entities expanded; an unclosed brace throws at the
                // attribute's position.
                ParseAttributeValue(reader.Value, prefixMap, attributeLine, attributeColumn, out value, out markupExtension);
                // LocalName drops the prefix, so "x:Key" is stored as "Key" with its prefix and
                // namespace kept separately.
                node.AddAttribute(new XamlAttributeNode(
                    reader.LocalName,
                    reader.NamespaceURI ?? string.Empty,
                    reader.Prefix ?? string.Empty,
                    value,
                    markupExtension,
                    attributeLine,
                    attributeColumn,
                    valueLine,
                    valueColumn,
                    valueLength));
            }

            // The reader is returned to the element so the caller can test IsEmptyElement and keep
            // reading.
            reader.MoveToElement();
        }

        /// <summary>
        /// 根据属性节点的位置定位属性值内容位置（第一个引号之后）。
        /// 从属性名之后在该行内跳过空白，依次找到等号与引号；值跨行或找不到时返回 0。
        /// </summary>
        private static void ResolveValueLocation(XmlReader reader, string[] sourceLines,
            int attributeLine, int attributeColumn,
            out int valueLine, out int valueColumn, out int valueLength)
        {
            // All zeros mean "no location", and they are left as they are on every early return.
            valueLine = 0;
            valueColumn = 0;
            valueLength = 0;

            // Zero positions from a reader without line information, or out-of-range lines, give
            // no location.
            if (sourceLines == null || attributeLine <= 0 || attributeColumn <= 0 || attributeLine > sourceLines.Length)
            {
                return;
            }

            string lineText = sourceLines[attributeLine - 1];
            // reader.Name includes the prefix, so the index lands right after the full qualified
            // name in 0-based terms.
            int i = attributeColumn - 1 + (reader.Name == null ? 0 : reader.Name.Length);
            if (i > lineText.Length)
            {
                return;
            }

            // Only spaces and tabs are skipped, so an '=' or a quote on a later line gives no
            // location.
            i = SkipBlanks(lineText, i);
            if (i >= lineText.Length || lineText[i] != '=')
            {
                return;
            }

            i = SkipBlanks(lineText, i + 1);
            // Both quote kinds are accepted, and the closing quote must match the opening one.
            if (i >= lineText.Length || (lineText[i] != '"' && lineText[i] != '\''))
            {
                return;
            }

            char quote = lineText[i];
            int contentStart = i + 1;
            // A value that runs past the end of the line has no closing quote here and gets no
            // location.
            int close = lineText.IndexOf(quote, contentStart);
            if (close < 0)
            {
                return;
            }

            valueLine = attributeLine;
            // For `    Width="100"`, the name starts at column 5: i = 4 + 5 = 9 is '=', 10 is the
            // quote, contentStart = 11, and the close is at 14, giving column 12 and length 3.
            valueColumn = contentStart + 1;
            // The length counts source characters, so an entity such as "&amp;" counts as 5 even
            // though the value holds one character.
            valueLength = close - contentStart;
        }

        private static int SkipBlanks(string lineText, int index)
        {
            // Returns the line length when the rest of the line is blank, which the callers treat
            // as nothing found.
            while (index < lineText.Length && (lineText[index] == ' ' || lineText[index] == '\t'))
            {
                index++;
            }
            return index;
        }

        /// <summary>
        /// 定位元素文本内容中实际字符的位置（跳过开头空白）。
        /// XmlReader 的文本节点位置指向起始标签的 > 之后，这里跨行推进到真实字符。
        /// </summary>
        private static void ResolveTextLocation(string[] sourceLines, int line, int column, string rawValue,
            out int textLine, out int textColumn)
        {
            // The reader's position is the fallback whenever no better one can be found.
            textLine = line;
            textColumn = column;

            if (sourceLines == null || line <= 0 || column <= 0 || line > sourceLines.Length || string.IsNullOrEmpty(rawValue))
            {
                return;
            }

            // char.IsWhiteSpace also counts newlines, which AdvancePosition turns into line
            // changes.
            int leadingWhitespace = 0;
            while (leadingWhitespace < rawValue.Length && char.IsWhiteSpace(rawValue[leadingWhitespace]))
            {
                leadingWhitespace++;
            }

            // All-blank text keeps the reader's position; the caller has already filtered it out.
            if (leadingWhitespace >= rawValue.Length)
            {
                return;
            }

            AdvancePosition(sourceLines, ref line, ref column, leadingWhitespace);
            textLine = line;
            textColumn = column;
        }

        private static void AdvancePosition(string[] sourceLines, ref int line, ref int column, int count)
        {
            // After a '>' ending a 10-character line at column 11 with 5 leading characters ("\n"
            // plus 4 spaces), the first pass has 0 free columns, so it takes 1 for the newline and
            // moves to line+1, column 1; the second pass adds 4 to reach column 5.
            int remaining = count;
            // The loop stops at the last line, leaving whatever position it reached when the count
            // runs past the text.
            while (remaining > 0 && line > 0 && line <= sourceLines.Length)
            {
                string lineText = sourceLines[line - 1];
                // Max keeps the free count at 0 when the column is already past the end of the
                // line.
                int columnFree = Math.Max(0, lineText.Length - (column - 1));
                if (remaining <= columnFree)
                {
                    column += remaining;
                    return;
                }

                remaining -= columnFree + 1; // 跳过当前行剩余字符和换行符
                line += 1;
                column = 1;
            }
        }

        private static void ParseAttributeValue(string rawValue, IReadOnlyDictionary<string, string> prefixMap, int line, int column, out string value, out XamlMarkupExtension markupExtension)
        {
            // Plain strings are the default; a markup extension is produced only on the last path.
            value = rawValue;
            markupExtension = null;

            // Only a leading '{' can start an extension; braces anywhere else are ordinary text.
            if (string.IsNullOrEmpty(rawValue) || rawValue[0] != '{')
            {
                return;
            }

            // The "{}" escape makes the rest a literal, so "{}{literal}" becomes the plain value
            // "{literal}".
            if (rawValue.Length >= 2 && rawValue[1] == '}')
            {
                value = rawValue.Substring(2);
                return;
            }

            // "{" alone or "{Binding" with no closing brace is a parse error at the attribute's
            // position.
            if (rawValue.Length < 2 || rawValue[rawValue.Length - 1] != '}')
            {
                throw new XamlParseException("MarkupExtension 缺少收尾花括号：" + rawValue, line, column);
            }

            // The extension is stored alongside the raw value, which is kept unchanged.
            markupExtension = ParseMarkupExtension(rawValue, prefixMap);
        }

        private static XamlMarkupExtension ParseMarkupExtension(string text, IReadOnlyDictionary<string, string> prefixMap)
        {
            // "{Binding Path=Name, Mode=TwoWay}" gives the body "Binding Path=Name, Mode=TwoWay",
            // the name token "Binding", and the argument text "Path=Name, Mode=TwoWay".
            string body = text.Substring(1, text.Length - 2).Trim();
            int firstWhitespace = IndexOfWhitespace(body);
            string nameToken = firstWhitespace < 0 ? body : body.Substring(0, firstWhitespace);
            string argumentsText = firstWhitespace < 0 ? string.Empty : body.Substring(firstWhitespace + 1).Trim();
            string prefix = string.Empty;
            string name = nameToken;

            // The first colon separates the prefix, so "x:Static" gives the prefix "x" and the
            // name "Static".
            int colonIndex = nameToken.IndexOf(':');
            if (colonIndex >= 0)
            {
                prefix = nameToken.Substring(0, colonIndex);
                name = nameToken.Substring(colonIndex + 1);
            }

            string namespaceUri = string.Empty;
            string mappedNamespace;
            // An unmapped prefix leaves the namespace empty without an error, and an unprefixed
            // name also stays empty even when a default namespace is in scope.
            if (prefix.Length > 0 && prefixMap.TryGetValue(prefix, out mappedNamespace))
            {
                namespaceUri = mappedNamespace;
            }

            string positionalArgument = null;
            List<XamlMarkupArgument> namedArguments = new List<XamlMarkupArgument>();
            if (argumentsText.Length > 0)
            {
                // The split happens at every comma, whether or not it sits inside nested braces or
                // quotes.
                string[] arguments = argumentsText.Split(',');
                for (int i = 0; i < arguments.Length; i++)
                {
                    string raw = arguments[i].Trim();
                    // Empty pieces, from ",," or a trailing comma, are skipped.
                    if (raw.Length == 0)
                    {
                        continue;
                    }

                    int equalIndex = raw.IndexOf('=');
                    // A piece is named only when the text before its first '=' is an identifier,
                    // so "Converter={StaticResource A}" is named; "a.b=c" or "=x" falls through to
                    // positional.
                    if (equalIndex > 0 && IsIdentifier(raw.Substring(0, equalIndex).Trim()))
                    {
                        string argumentName = raw.Substring(0, equalIndex).Trim();
                        string argumentValue = raw.Substring(equalIndex + 1).Trim();
                        namedArguments.Add(new XamlMarkupArgument(argumentName, argumentValue));
                    }
                    else if (positionalArgument == null)
                    {
                        positionalArgument = raw;
                    }
                }
            }

            // The raw text keeps its braces, and the whole element map goes with the extension.
            return new XamlMarkupExtension(text, name, prefix, namespaceUri, positionalArgument, namedArguments, prefixMap);
        }

        private static IReadOnlyDictionary<string, string> BuildPrefixMap(XmlReader reader, IReadOnlyDictionary<string, string> inheritedPrefixMap)
        {
            // The map stays null unless the element declares a namespace, so such elements reuse
            // their parent's dictionary instance.
            Dictionary<string, string> map = null;
            if (reader.HasAttributes)
            {
                while (reader.MoveToNextAttribute())
                {
                    if (reader.Name == "xmlns")
                    {
                        if (map == null)
                        {
                            // The clone is made on the first declaration, so the parent's map, and
                            // therefore any sibling's, is never changed.
                            map = ClonePrefixMap(inheritedPrefixMap);
                        }
                        // The default namespace goes under the empty key, which ReadObject reads
                        // for DefaultNamespaceUri.
                        map[string.Empty] = reader.Value;
                    }
                    else if (reader.Prefix == "xmlns")
                    {
                        if (map == null)
                        {
                            map = ClonePrefixMap(inheritedPrefixMap);
                        }
                        // For "xmlns:x", LocalName is "x", which becomes the key.
                        map[reader.LocalName] = reader.Value;
                    }
                }
                // Going back to the element lets ReadAttributes start again from the first
                // attribute.
                reader.MoveToElement();
            }

            return map ?? inheritedPrefixMap;
        }

        private static Dictionary<string, string> ClonePrefixMap(IReadOnlyDictionary<string, string> source)
        {
            // The ordinal comparer makes prefix lookups case-sensitive.
            Dictionary<string, string> clone = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> item in source)
            {
                clone[item.Key] = item.Value;
            }
            return clone;
        }

        private static int IndexOfWhitespace(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                // Any whitespace counts, including tabs and newlines, so "Binding\nPath=X" splits
                // after "Binding".
                if (char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool IsIdentifier(string text)
        {
            if (text.Length == 0)
            {
                return false;
            }

            // Only a letter or an underscore may start the name; digits, dots and colons elsewhere
            // make it fail, so "a.b" and "x:Key" are not identifiers.
            if (!char.IsLetter(text[0]) && text[0] != '_')
            {
                return false;
            }

            for (int i = 1; i < text.Length; i++)
            {
                if (!char.IsLetterOrDigit(text[i]) && text[i] != '_')
                {
                    return false;
                }
            }

            return true;
        }

        private static int GetLine(XmlReader reader)
        {
            IXmlLineInfo lineInfo = reader as IXmlLineInfo;
            // Zero stands for "unknown", and it turns off value and text location downstream.
            if (lineInfo == null || !lineInfo.HasLineInfo())
            {
                return 0;
            }
            return lineInfo.LineNumber;
        }

        private static int GetColumn(XmlReader reader)
        {
            IXmlLineInfo lineInfo = reader as IXmlLineInfo;
            if (lineInfo == null || !lineInfo.HasLineInfo())
            {
                return 0;
            }
            // LinePosition is 1-based, matching the columns stored on the nodes.
            return lineInfo.LinePosition;
        }
    }
}
