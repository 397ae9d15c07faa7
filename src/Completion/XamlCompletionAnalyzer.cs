/*
 * Works out, from raw XAML text and a 1-based cursor position, what kind of completion fits there,
 * without building a document tree. Analyze first gathers document-wide facts by regex:
 * prefix-to-namespace pairs from xmlns declarations, the first x:Class value and the distinct
 * x:Key values. It then walks the text forward from the start up to the cursor with a three-state
 * scanner (text, inside a tag, inside a quoted value), keeping a stack of open element names. It
 * hands the final state to one of the Create methods, which build an XamlCompletionContext with
 * the typed prefix and the 1-based place where a chosen item should replace it. ToOffset and
 * ToLineColumn convert between positions and string offsets, and both count only '\n' as a line
 * break.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Torlerel.Xaml.Completion
{
    /// <summary>
    /// 分析 XAML 中的光标位置，判断可以提供哪些代码补全。
    /// </summary>
    /// <remarks>
    /// 当前支持元素名、复合属性元素名、属性名、属性值、标记扩展名、资源键与闭合标签名。
    /// 前缀→命名空间通过 <c>xmlns</c> 声明解析。
    /// </remarks>
    public static class XamlCompletionAnalyzer
    {
        /// <summary>
        /// Matches xmlns or xmlns:prefix followed by a quoted value. Group p is the prefix and is
        /// absent for the default namespace, q is the opening quote that \k&lt;q&gt; requires again
        /// at the end, and u is the URI, which cannot itself contain either quote character.
        /// </summary>
        private static readonly Regex NamespacePattern = new Regex(
            @"xmlns(?::(?<p>[A-Za-z_][A-Za-z0-9_.\-]*))?\s*=\s*(?<q>[""'])(?<u>[^""']*)\k<q>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches x:Class with a quoted value in group v; CollectClassName uses only the first
        /// match in the text.
        /// </summary>
        private static readonly Regex ClassNamePattern = new Regex(
            @"x:Class\s*=\s*(?<q>[""'])(?<v>[^""']*)\k<q>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches x:Key with a quoted value in group v; it is shared by CollectResourceKeys and
        /// TryFindResourceKey.
        /// </summary>
        private static readonly Regex ResourceKeyPattern = new Regex(
            @"x:Key\s*=\s*(?<q>[""'])(?<v>[^""']*)\k<q>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Shared ordinal empty map returned for empty text, so the namespace map handed to
        /// contexts is never null.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> EmptyNamespaces = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly IReadOnlyList<string> EmptyResourceKeys = Array.Empty<string>();

        /// <summary>
        /// 分析文本指定位置的补全上下文。
        /// </summary>
        /// <param name="text">XAML 文本。</param>
        /// <param name="line">1 起始的行号。</param>
        /// <param name="column">1 起始的列号。</param>
        /// <returns>补全上下文。</returns>
        public static XamlCompletionContext Analyze(string text, int line, int column)
        {
            // Document-wide facts are collected before the position checks, so even a None result
            // carries the namespace map.
            IReadOnlyDictionary<string, string> namespaces = string.IsNullOrEmpty(text)
                ? EmptyNamespaces
                : CollectNamespaces(text);
            string className = string.IsNullOrEmpty(text) ? null : CollectClassName(text);
            IReadOnlyList<string> resourceKeys = string.IsNullOrEmpty(text)
                ? EmptyResourceKeys
                : CollectResourceKeys(text);

            if (string.IsNullOrEmpty(text) || line <= 0 || column <= 0)
            {
                return CreateNone(namespaces);
            }

            // A column beyond the end of its line is not stopped at the line break: the offset
            // runs on into the next line, and only the text length caps it.
            int offset = ToOffset(text, line, column);
            if (offset < 0)
            {
                return CreateNone(namespaces);
            }

            // 单次前进扫描，维护标签与属性值状态。
            ScanState state = ScanState.Text;
            // Remembers which quote character opened the current value, so the other kind may
            // appear inside it without closing it.
            char quote = '\0';
            // Offset of the '<' of the tag being scanned, or -1 while in text.
            int tagStart = -1;
            // Offset just after the opening quote of the latest attribute value.
            int valueStart = -1;
            // Offset where that attribute's name begins, or -1 when FindAttributeNameStart finds
            // no name.
            int attributeNameStart = -1;
            // Names of start tags whose closing '>' has been seen and that no end tag has popped
            // yet; only the top is read, for end-tag completion.
            var openElements = new Stack<string>();

            // The loop stops before the cursor, so the character at offset never affects the
            // state; for "<Button" with the cursor after the 'n', the scan ends in Tag.
            for (int i = 0; i < offset; i++)
            {
                char c = text[i];
                switch (state)
                {
                    case ScanState.Text:
                        // A comment is passed over whole: a quote inside it, as in "don't", would
                        // otherwise open an attribute value that never closes. A cursor inside it
                        // has no context.
                        if (c == '<' && string.CompareOrdinal(text, i, "<!--", 0, 4) == 0)
                        {
                            // The search for '-->' starts after '<!--', so '<!-->' does not close
                            // itself.
                            int commentEnd = text.IndexOf("-->", i + 4, StringComparison.Ordinal);
                            // An unterminated comment, or one whose '-->' ends after the cursor,
                            // means the cursor is inside it. Example: with '<!--x-->' at offset 0,
                            // commentEnd is 5 and the comment ends at 8, so a cursor at offset 8
                            // scans on while a cursor at 7 returns None.
                            if (commentEnd < 0 || commentEnd + 3 > offset)
                            {
                                return CreateNone(namespaces);
                            }

                            // Points at the final '>' of '-->' so that the loop's i++ resumes
                            // right after the comment.
                            i = commentEnd + 2;
                        }
                        else if (c == '<')
                        {
                            state = ScanState.Tag;
                            tagStart = i;
                        }

                        break;
                    case ScanState.Tag:
                        // A quote inside a tag starts an attribute value, and the attribute's name
                        // is found by scanning back from the quote.
                        if (c == '"' || c == '\'')
                        {
                            state = ScanState.Value;
                            quote = c;
                            valueStart = i + 1;
                            attributeNameStart = FindAttributeNameStart(text, tagStart, i);
                        }
                        else if (c == '>')
                        {
                            // A '>' outside quotes completes the tag, so the tag is recorded
                            // before returning to text. A '>' inside a value is ignored, because
                            // the Value state only watches for the closing quote.
                            TrackTag(text, tagStart, i, openElements);
                            state = ScanState.Text;
                            tagStart = -1;
                        }
                        else if (c == '<')
                        {
                            // A second '<' before any '>' restarts the tag there, so an unfinished
                            // tag followed by a new one is scanned as the new one.
                            tagStart = i;
                        }

                        break;
                    case ScanState.Value:
                        // Only the same quote character closes the value; after it the scanner is
                        // back inside the tag, and the next quote starts another value.
                        if (c == quote)
                        {
                            state = ScanState.Tag;
                        }

                        break;
                }
            }

            // Ending in Value means the cursor is between the quotes of an attribute value.
            if (state == ScanState.Value)
            {
                return CreateAttributeValue(text, offset, tagStart, valueStart, attributeNameStart, namespaces, className, resourceKeys);
            }

            // Ending in Tag means the cursor is in a tag's name or among its attributes, outside
            // any value.
            if (state == ScanState.Tag && tagStart >= 0)
            {
                return CreateElementOrAttribute(text, offset, tagStart, openElements, namespaces, className);
            }

            // The cursor is in element content, where no completion is given.
            return CreateNone(namespaces);
        }

        /// <summary>
        /// 取得指定位置的标识符名称。
        /// </summary>
        public static string GetIdentifierAt(string text, int line, int column)
        {
            // Returns null when no name character touches the cursor on either side.
            if (!TryGetIdentifierBounds(text, line, column, out int start, out int end))
            {
                return null;
            }

            return text.Substring(start, end - start);
        }

        /// <summary>
        /// 取得光标处标识符的范围；若光标不在标识符内则返回 <c>false</c>。
        /// </summary>
        public static bool TryGetIdentifierBounds(string text, int line, int column, out int startOffset, out int endOffset)
        {
            startOffset = 0;
            endOffset = 0;

            if (string.IsNullOrEmpty(text) || line <= 0 || column <= 0)
            {
                return false;
            }

            int offset = ToOffset(text, line, column);
            if (offset < 0)
            {
                return false;
            }

            // Extends forward from the character at the cursor, then backward from the one before
            // it, so a cursor just after a name still finds it. Example: in 'x:Name' with the
            // cursor at offset 2, end runs to 6 and start to 0, giving the whole 'x:Name', because
            // ':' counts as a name character.
            int end = offset;
            while (end < text.Length && IsNameChar(text[end]))
            {
                end++;
            }

            int start = offset;
            while (start > 0 && IsNameChar(text[start - 1]))
            {
                start--;
            }

            // This holds only when neither neighbour of the cursor is a name character, leaving
            // end == start == offset.
            if (end <= start)
            {
                return false;
            }

            startOffset = start;
            endOffset = end;
            return true;
        }

        /// <summary>
        /// 在文档中查找指定静态资源键的位置。
        /// </summary>
        /// <returns>找到时返回 <c>true</c>，并给出定义位置。</returns>
        public static bool TryFindResourceKey(string text, string key, out int line, out int column)
        {
            line = 0;
            column = 0;

            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key))
            {
                return false;
            }

            // Gives the first definition whose key equals the argument ordinally; the line and
            // column point at the key's first character inside the quotes, not at x:Key.
            foreach (Match match in ResourceKeyPattern.Matches(text))
            {
                Group group = match.Groups["v"];
                if (!string.Equals(group.Value, key, StringComparison.Ordinal))
                {
                    continue;
                }

                ToLineColumn(text, group.Index, out line, out column);
                return true;
            }

            return false;
        }

        private static XamlCompletionContext CreateNone(IReadOnlyDictionary<string, string> namespaces)
        {
            return new XamlCompletionContext(
                XamlCompletionKind.None,
                string.Empty,
                1,
                1,
                null,
                string.Empty,
                null,
                null,
                namespaces);
        }

        private static XamlCompletionContext CreateAttributeValue(
            string text,
            int offset,
            int tagStart,
            int valueStart,
            int attributeNameStart,
            IReadOnlyDictionary<string, string> namespaces,
            string className,
            IReadOnlyList<string> resourceKeys)
        {
            // valueStart is the offset after the quote, so when the cursor sits right after the
            // quote, offset equals valueStart and the prefix is empty.
            if (valueStart < 0 || offset < valueStart)
            {
                return CreateNone(namespaces);
            }

            // The text typed so far inside the value, up to the cursor.
            string valuePrefix = text.Substring(valueStart, offset - valueStart);
            // The name runs from attributeNameStart to two characters before valueStart, and the
            // trims then remove spaces and any '=' left inside. Example: for Width="1 with 'W' at
            // 10 and the quote at 16, valueStart is 17, so five characters are taken, giving
            // 'Width'; for 'Width = "', the raw 'Width =' trims down to 'Width'.
            string attributeName = attributeNameStart >= 0 && valueStart >= 2
                ? text.Substring(attributeNameStart, valueStart - 2 - attributeNameStart).Trim().TrimEnd('=').TrimEnd()
                : null;

            // A value with an unclosed '{' is tried as a markup extension first; only when that
            // gives null is it treated as a plain value of the owner element's attribute.
            XamlCompletionContext markupExtension = TryCreateMarkupExtension(text, valuePrefix, valueStart, namespaces, resourceKeys);
            if (markupExtension != null)
            {
                return markupExtension;
            }

            // The owner element comes from the name right after the tag's '<', and its prefix is
            // looked up in the namespace map.
            SplitOwnerElement(text, tagStart, offset, namespaces, out string elementName, out string elementPrefix, out string namespaceUri);
            // Replacement starts at the first character inside the quotes, so a chosen item
            // replaces the whole typed prefix.
            ToLineColumn(text, valueStart, out int line, out int column);
            return new XamlCompletionContext(
                XamlCompletionKind.AttributeValue,
                valuePrefix,
                line,
                column,
                elementName,
                elementPrefix,
                namespaceUri,
                string.IsNullOrEmpty(attributeName) ? null : attributeName,
                namespaces,
                null,
                className,
                resourceKeys);
        }

        /// <summary>
        /// 解析光标所在的元素名与前缀命名空间；若无法识别则保持空值。
        /// </summary>
        private static void SplitOwnerElement(
            string text,
            int tagStart,
            int offset,
            IReadOnlyDictionary<string, string> namespaces,
            out string elementName,
            out string elementPrefix,
            out string namespaceUri)
        {
            elementName = string.Empty;
            elementPrefix = string.Empty;
            namespaceUri = null;

            // At least one character must lie between '<' and the cursor; otherwise the outputs
            // stay empty, or null for the namespace.
            if (tagStart < 0 || tagStart + 1 >= offset)
            {
                return;
            }

            int start = tagStart + 1;
            int end = start;
            // Reads name characters from just after '<', stopping at the cursor, so '<local:Card
            // Title="' gives 'local:Card'. A '/' right after '<' yields no name.
            while (end < offset && IsNameChar(text[end]))
            {
                end++;
            }

            if (end <= start)
            {
                return;
            }

            SplitQualifiedName(text.Substring(start, end - start), out elementPrefix, out elementName);
            // An unknown prefix leaves namespaceUri null, and the default namespace is stored
            // under the empty-string key.
            namespaces.TryGetValue(elementPrefix, out namespaceUri);
        }

        private static XamlCompletionContext TryCreateMarkupExtension(
            string text,
            string prefix,
            int valueStart,
            IReadOnlyDictionary<string, string> namespaces,
            IReadOnlyList<string> resourceKeys)
        {
            // Only the last '{' counts, and only if no '}' follows it in the typed text; a closed
            // extension such as '{Binding}' returns null, so the value is treated as plain.
            int open = prefix.LastIndexOf('{');
            if (open < 0 || prefix.IndexOf('}', open) >= 0)
            {
                return null;
            }

            string inner = prefix.Substring(open + 1);
            // With no whitespace yet, the cursor is still in the extension's name, so that name
            // becomes the prefix and is replaced from just after '{'.
            int whitespace = IndexOfWhitespace(inner, 0, inner.Length);
            if (whitespace < 0)
            {
                // Example: for value text '{Sta' starting at offset 20, open is 0 and the
                // replacement starts at offset 21.
                int replaceOffset = valueStart + open + 1;
                ToLineColumn(text, replaceOffset, out int line, out int column);
                return new XamlCompletionContext(
                    XamlCompletionKind.MarkupExtension,
                    inner,
                    line,
                    column,
                    null,
                    string.Empty,
                    null,
                    null,
                    namespaces,
                    null,
                    null,
                    resourceKeys);
            }

            string name = inner.Substring(0, whitespace);
            // Past the name, only StaticResource and DynamicResource give completions, matched
            // exactly and case-sensitively; any other extension returns null and falls back to
            // plain value completion.
            if (!string.Equals(name, "StaticResource", StringComparison.Ordinal) &&
                !string.Equals(name, "DynamicResource", StringComparison.Ordinal))
            {
                return null;
            }

            // StaticResource / DynamicResource 后跳过空白，剩余部分即已输入的键前缀。
            int keyStart = whitespace;
            // Example: for '{StaticResource  Bru', whitespace is 14, keyStart becomes 16 and the
            // key prefix is 'Bru'.
            while (keyStart < inner.Length && char.IsWhiteSpace(inner[keyStart]))
            {
                keyStart++;
            }

            // Maps back to a document offset: the value start, plus one for the '{', plus the
            // key's index within inner.
            int keyOffset = valueStart + open + 1 + keyStart;
            ToLineColumn(text, keyOffset, out int keyLine, out int keyColumn);
            return new XamlCompletionContext(
                XamlCompletionKind.ResourceKey,
                inner.Substring(keyStart),
                keyLine,
                keyColumn,
                null,
                string.Empty,
                null,
                null,
                namespaces,
                null,
                null,
                resourceKeys);
        }

        private static XamlCompletionContext CreateElementOrAttribute(
            string text,
            int offset,
            int tagStart,
            Stack<string> openElements,
            IReadOnlyDictionary<string, string> namespaces,
            string className)
        {
            // The character after '<' decides whether this is an end tag, and it is only read when
            // it lies before the cursor.
            bool isEndTag = tagStart + 1 < offset && text[tagStart + 1] == '/';
            int nameStart = tagStart + 1;
            if (nameStart < offset && text[nameStart] == '/')
            {
                nameStart++;
            }

            // Whitespace between the name and the cursor means the name is finished and the cursor
            // is among attributes; no whitespace means the cursor is still in the name.
            int nameEnd = IndexOfWhitespace(text, nameStart, offset);
            if (nameEnd < 0)
            {
                // For an end tag the token leaves out the '/', and the expected name is the top of
                // the open-element stack, or null when the stack is empty.
                string token = text.Substring(nameStart, offset - nameStart);
                if (isEndTag)
                {
                    ToLineColumn(text, nameStart, out int line, out int column);
                    return new XamlCompletionContext(
                        XamlCompletionKind.EndElementName,
                        token,
                        line,
                        column,
                        null,
                        string.Empty,
                        null,
                        null,
                        namespaces,
                        openElements.Count > 0 ? openElements.Peek() : null);
                }

                // 复合属性元素（如 <Button.Background）：补全属性名。
                int dot = token.IndexOf('.');
                // dot > 0 requires an owner before the dot; for '<Button.Back' the owner is
                // 'Button' and the prefix is 'Back', replaced from just after the dot.
                if (dot > 0)
                {
                    string ownerToken = token.Substring(0, dot);
                    string memberToken = token.Substring(dot + 1);
                    SplitQualifiedName(ownerToken, out string ownerPrefix, out string ownerName);
                    namespaces.TryGetValue(ownerPrefix, out string ownerNamespace);
                    int memberOffset = nameStart + dot + 1;
                    ToLineColumn(text, memberOffset, out int line, out int column);
                    return new XamlCompletionContext(
                        XamlCompletionKind.PropertyElement,
                        memberToken,
                        line,
                        column,
                        ownerName,
                        ownerPrefix,
                        ownerNamespace,
                        null,
                        namespaces);
                }

                // For a plain element name, the whole typed token, which may carry a prefix such
                // as 'local:Ca', is the prefix and is replaced from just after '<'.
                ToLineColumn(text, nameStart, out int lineStart, out int columnStart);
                return new XamlCompletionContext(
                    XamlCompletionKind.ElementName,
                    token,
                    lineStart,
                    columnStart,
                    null,
                    string.Empty,
                    null,
                    null,
                    namespaces);
            }

            // Walks back from the cursor to the previous whitespace to get the partial attribute
            // name being typed.
            int prefixStart = offset;
            while (prefixStart > nameStart && !char.IsWhiteSpace(text[prefixStart - 1]))
            {
                prefixStart--;
            }

            string prefix = text.Substring(prefixStart, offset - prefixStart);
            // A '=' or quote in that token means the cursor is after an attribute's '=' or after a
            // closed value, where no attribute name fits.
            if (prefix.IndexOf('=') >= 0 || prefix.IndexOf('"') >= 0 || prefix.IndexOf('\'') >= 0)
            {
                return CreateNone(namespaces);
            }

            // The owner is the tag's name up to the first whitespace, split into prefix and local
            // name.
            SplitQualifiedName(text.Substring(nameStart, nameEnd - nameStart), out string elementPrefix, out string elementLocal);
            namespaces.TryGetValue(elementPrefix, out string namespaceUri);
            ToLineColumn(text, prefixStart, out int prefixLine, out int prefixColumn);
            return new XamlCompletionContext(
                XamlCompletionKind.AttributeName,
                prefix,
                prefixLine,
                prefixColumn,
                elementLocal,
                elementPrefix,
                namespaceUri,
                null,
                namespaces);
        }

        private static IReadOnlyDictionary<string, string> CollectNamespaces(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // A later declaration of the same prefix overwrites an earlier one across the whole
            // document, whatever the nesting; a missing p group maps to the empty-string key.
            foreach (Match match in NamespacePattern.Matches(text))
            {
                string prefix = match.Groups["p"].Success ? match.Groups["p"].Value : string.Empty;
                result[prefix] = match.Groups["u"].Value;
            }

            return result;
        }

        private static string CollectClassName(string text)
        {
            // Returns the first x:Class value anywhere in the text, or null when there is none.
            Match match = ClassNamePattern.Match(text);
            return match.Success ? match.Groups["v"].Value : null;
        }

        private static IReadOnlyList<string> CollectResourceKeys(string text)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match match in ResourceKeyPattern.Matches(text))
            {
                string value = match.Groups["v"].Value;
                // Empty keys are dropped and duplicates are kept once, in order of first
                // appearance.
                if (!string.IsNullOrEmpty(value) && seen.Add(value))
                {
                    result.Add(value);
                }
            }

            return result;
        }

        private static int IndexOfWhitespace(string text, int start, int end)
        {
            // Returns the first whitespace index in [start, end), or -1 when there is none.
            for (int i = start; i < end; i++)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 跟踪完整标签（已见 <c>&gt;</c>），用于维护打开的元素栈。
        /// </summary>
        private static void TrackTag(string text, int tagStart, int tagEnd, Stack<string> openElements)
        {
            // A tag with nothing between '<' and '>' is ignored.
            if (tagStart < 0 || tagEnd <= tagStart + 1)
            {
                return;
            }

            char first = text[tagStart + 1];
            // Tags such as '<?xml' or '<!DOCTYPE' never open an element.
            if (first == '?' || first == '!')
            {
                return;
            }

            if (first == '/')
            {
                // An end tag pops the top without comparing names, and the pop is skipped when the
                // stack is empty.
                if (openElements.Count > 0)
                {
                    openElements.Pop();
                }

                return;
            }

            // 自闭合标签（以 '/>' 结尾）不入栈。
            int index = tagEnd - 1;
            // Trailing whitespace is skipped, so '<Image />' is still seen as self-closing.
            while (index > tagStart && char.IsWhiteSpace(text[index]))
            {
                index--;
            }

            if (index > tagStart && text[index] == '/')
            {
                return;
            }

            // The pushed name is the run of name characters after '<', including any prefix, for
            // example 'local:Card'.
            int nameEnd = tagStart + 1;
            while (nameEnd < tagEnd && IsNameChar(text[nameEnd]))
            {
                nameEnd++;
            }

            if (nameEnd > tagStart + 1)
            {
                openElements.Push(text.Substring(tagStart + 1, nameEnd - tagStart - 1));
            }
        }

        private static int FindAttributeNameStart(string text, int tagStart, int quotePosition)
        {
            if (tagStart < 0 || quotePosition <= tagStart)
            {
                return -1;
            }

            // Scans back from the quote over whitespace, one '=', more whitespace, then the name;
            // for 'Width = "' it returns the offset of 'W'.
            int index = quotePosition - 1;
            while (index > tagStart && char.IsWhiteSpace(text[index]))
            {
                index--;
            }

            // 跳过等号及其前面的空白。
            if (index > tagStart && text[index] == '=')
            {
                index--;
            }

            while (index > tagStart && char.IsWhiteSpace(text[index]))
            {
                index--;
            }

            int end = index;
            while (index > tagStart && IsNameChar(text[index]))
            {
                index--;
            }

            // end <= index means no name character was passed, so there is no name; the scans stop
            // at tagStart, so the '<' is never part of a name.
            return end <= index ? -1 : index + 1;
        }

        private static bool IsNameChar(char c)
        {
            // ':' and '.' count as name characters, so prefixed names and property elements such
            // as 'Button.Background' read as one token.
            return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ':' || c == '.';
        }

        private static void SplitQualifiedName(string token, out string prefix, out string localName)
        {
            // Splits at the first ':'; a token without one gets an empty prefix, which is the key
            // of the default namespace.
            int colon = token.IndexOf(':');
            if (colon < 0)
            {
                prefix = string.Empty;
                localName = token;
                return;
            }

            prefix = token.Substring(0, colon);
            localName = token.Substring(colon + 1);
        }

        private static int ToOffset(string text, int line, int column)
        {
            int currentLine = 1;
            int index = 0;
            // Counts '\n' to reach the start of the requested line; '\r' is treated as an ordinary
            // character.
            while (index < text.Length && currentLine < line)
            {
                if (text[index] == '\n')
                {
                    currentLine++;
                }

                index++;
            }

            // A text with fewer lines than requested gives -1.
            if (currentLine != line)
            {
                return -1;
            }

            int offset = index + (column - 1);
            return offset > text.Length ? text.Length : offset;
        }

        private static void ToLineColumn(string text, int offset, out int line, out int column)
        {
            line = 1;
            column = 1;
            // The offset is clamped into [0, text.Length], so out-of-range positions do not throw;
            // column counts characters after the last '\n', starting at 1.
            int limit = Math.Min(Math.Max(offset, 0), text.Length);
            for (int i = 0; i < limit; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                {
                    column++;
                }
            }
        }

        /// <summary>
        /// Text is outside tags, Tag is inside '&lt;...&gt;' but outside quotes, and Value is
        /// inside a quoted attribute value.
        /// </summary>
        private enum ScanState
        {
            Text,
            Tag,
            Value,
        }
    }
}
