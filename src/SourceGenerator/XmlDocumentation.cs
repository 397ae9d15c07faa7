/*
 * Extracts a plain-text summary from a symbol's XML documentation comment. GetSummary cuts out the
 * first summary element, and Normalize strips inner tags, decodes the five predefined XML entities
 * and collapses whitespace. A missing symbol, no documentation, no summary element or text that is
 * only whitespace all yield null, never an empty string.
 */
using System;
using System.Text;
using Microsoft.CodeAnalysis;

namespace Torlerel.Xaml.SourceGenerator
{
    internal static class XmlDocumentation
    {
        private const string SummaryOpenTag = "<summary>";
        private const string SummaryCloseTag = "</summary>";

        internal static string? GetSummary(ISymbol? symbol)
        {
            if (symbol == null)
            {
                return null;
            }

            string? xml;
            try
            {
                // Any exception from reading the documentation is swallowed and reported as no
                // summary.
                xml = symbol.GetDocumentationCommentXml();
            }
            catch (Exception)
            {
                return null;
            }

            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            int start = xml!.IndexOf(SummaryOpenTag, StringComparison.Ordinal);
            if (start < 0)
            {
                return null;
            }

            // Only the first summary is read. A nested "</summary>" would end it early.
            int end = xml.IndexOf(SummaryCloseTag, start + SummaryOpenTag.Length, StringComparison.Ordinal);
            if (end < 0)
            {
                return null;
            }

            // For "<summary>Hi</summary>", start is 0 and end is 11, so the substring starts at 9
            // with length 11 - 0 - 9 = 2, giving "Hi".
            string raw = xml.Substring(start + SummaryOpenTag.Length, end - start - SummaryOpenTag.Length);
            string text = Normalize(raw);
            return text.Length == 0 ? null : text;
        }

        private static string Normalize(string raw)
        {
            StringBuilder stripped = new StringBuilder(raw.Length);
            bool inTag = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Everything from '<' to the next '>' is dropped, attributes included, so an
                // element such as <see cref="..."/> leaves no text behind.
                if (c == '<')
                {
                    inTag = true;
                    continue;
                }

                if (c == '>')
                {
                    inTag = false;
                    continue;
                }

                if (!inTag)
                {
                    stripped.Append(c);
                }
            }

            // Entities are decoded only after tag stripping, so escaped &lt;T&gt; text survives as
            // <T> instead of being removed as a tag.
            string decoded = DecodeEntities(stripped.ToString());
            StringBuilder collapsed = new StringBuilder(decoded.Length);
            bool pendingSpace = false;
            for (int i = 0; i < decoded.Length; i++)
            {
                char c = decoded[i];
                if (char.IsWhiteSpace(c))
                {
                    // A space is queued only after text has started and is written only before the
                    // next visible character. So leading and trailing whitespace vanish, and a
                    // newline plus indentation becomes one space.
                    if (collapsed.Length > 0)
                    {
                        pendingSpace = true;
                    }
                    continue;
                }

                if (pendingSpace)
                {
                    collapsed.Append(' ');
                    pendingSpace = false;
                }

                collapsed.Append(c);
            }

            return collapsed.ToString().Trim();
        }

        /// <summary>
        /// Example: "&amp;amp;lt;" becomes "&amp;lt;", not "&lt;".
        /// </summary>
        private static string DecodeEntities(string text)
        {
            if (text.IndexOf('&') < 0)
            {
                return text;
            }

            // &amp; is intentionally handled last to avoid double-decoding.
            return text
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'")
                .Replace("&amp;", "&");
        }
    }
}
