using System;
using Torlerel.Xaml.Completion;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml
{
    /// <summary>
    /// Hover 与导航共享的小工具：限定名拆分、XAML 上下文类型/成员解析。
    /// </summary>
    internal static class XamlContextResolver
    {
        /// <summary>
        /// 把限定名拆成前缀与本地名（"local:App" → ("local","App")；"Button" → ("","Button")）。
        /// </summary>
        internal static void SplitQualified(string token, out string prefix, out string localName)
        {
            // Splits at the first colon only, so "a:b:c" gives prefix "a" and local name "b:c". A
            // token starting with ':' gives an empty prefix, the same as an unqualified name.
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

        /// <summary>
        /// 解析上下文所处元素的类型（由 OwnerTypeName / OwnerNamespaceUri 定位）。
        /// </summary>
        internal static IXamlTypeInfo ResolveOwner(XamlCompletionContext context, IXamlTypeSystem typeSystem)
        {
            // Both owner name and namespace are required; a missing type system also yields null
            // so callers can treat "no owner" uniformly.
            if (typeSystem == null || string.IsNullOrEmpty(context.OwnerTypeName) || string.IsNullOrEmpty(context.OwnerNamespaceUri))
            {
                return null;
            }
            return typeSystem.ResolveType(context.OwnerNamespaceUri, context.OwnerTypeName);
        }

        /// <summary>
        /// 在上下文所属元素的类型里查找当前属性名对应的成员。
        /// </summary>
        internal static IXamlMemberInfo FindOwnerMember(XamlCompletionContext context, IXamlTypeSystem typeSystem)
        {
            string attributeName = context.AttributeName;
            if (string.IsNullOrEmpty(attributeName))
            {
                return null;
            }
            IXamlTypeInfo owner = ResolveOwner(context, typeSystem);
            if (owner == null)
            {
                return null;
            }
            // The false argument is passed through unchanged; its meaning belongs to the type
            // system.
            return typeSystem.FindMember(owner, attributeName, false);
        }

        /// <summary>
        /// 属性值里已经打开了 { 但还没有对应的 } 时返回 true。
        /// 这种场景下光标位于 MarkupExtension 之内，不应按宿主类型的成员值处理。
        /// </summary>
        internal static bool IsInsideOpenMarkupExtension(string valuePrefix)
        {
            if (string.IsNullOrEmpty(valuePrefix))
            {
                return false;
            }
            // Braces are counted, so a closed nested extension such as "{Binding X, Converter={A}, "
            // leaves the outer one open; "{A}{B" is open too, and "{Binding X}" is not.
            int depth = 0;
            foreach (char c in valuePrefix)
            {
                if (c == '{')
                {
                    depth++;
                }
                else if (c == '}' && depth > 0)
                {
                    depth--;
                }
            }
            return depth > 0;
        }
    }
}
