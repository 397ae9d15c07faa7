/*
 * Holds, read-only, the outcome of one analysis: the completion kind, the typed prefix and the
 * 1-based position where a chosen item replaces it. It also carries the owner element, attribute
 * name, namespace map, expected end-tag name, x:Class name and resource keys that the service uses
 * to pick items. The constructor turns a null prefix and a null owner prefix into empty strings,
 * and null namespace maps and key lists into shared empty ones, so readers need no null checks for
 * those four; the other strings stay null when absent.
 */
using System;
using System.Collections.Generic;

namespace Torlerel.Xaml.Completion
{
    /// <summary>
    /// 一次代码补全请求的上下文。
    /// </summary>
    public sealed class XamlCompletionContext
    {
        /// <summary>
        /// Shared empty defaults; as static fields they are the same instances for every context
        /// that receives null.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> EmptyNamespaces =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private static readonly IReadOnlyList<string> EmptyResourceKeys = Array.Empty<string>();

        /// <summary>
        /// 构造一个补全上下文。
        /// </summary>
        public XamlCompletionContext(
            XamlCompletionKind kind,
            string prefix,
            int replaceLine,
            int replaceColumn,
            string ownerTypeName,
            string ownerPrefix,
            string ownerNamespaceUri,
            string attributeName,
            IReadOnlyDictionary<string, string> namespaces,
            string expectedElementName = null,
            string className = null,
            IReadOnlyList<string> resourceKeys = null)
        {
            Kind = kind;
            Prefix = prefix ?? string.Empty;
            ReplaceLine = replaceLine;
            ReplaceColumn = replaceColumn;
            OwnerTypeName = ownerTypeName;
            OwnerPrefix = ownerPrefix ?? string.Empty;
            OwnerNamespaceUri = ownerNamespaceUri;
            AttributeName = attributeName;
            Namespaces = namespaces ?? EmptyNamespaces;
            ExpectedElementName = expectedElementName;
            ClassName = className;
            ResourceKeys = resourceKeys ?? EmptyResourceKeys;
        }

        /// <summary>补全种类。</summary>
        public XamlCompletionKind Kind { get; }

        /// <summary>光标处的部分标识符，用作过滤前缀。</summary>
        public string Prefix { get; }

        /// <summary>补全项应替换到的起始行（1 起始）。</summary>
        public int ReplaceLine { get; }

        /// <summary>补全项应替换到的起始列（1 起始）。</summary>
        public int ReplaceColumn { get; }

        /// <summary>光标处元素对应的类型名（去掉前缀）；元素名补全时为 <c>null</c>。</summary>
        public string OwnerTypeName { get; }

        /// <summary>光标处元素的前缀；默认命名空间时为空字符串。</summary>
        public string OwnerPrefix { get; }

        /// <summary>光标处元素的命名空间；无法确定时为 <c>null</c>。</summary>
        public string OwnerNamespaceUri { get; }

        /// <summary>属性值补全时所属的属性名；其他情况为 <c>null</c>。</summary>
        public string AttributeName { get; }

        /// <summary>当前文档中的前缀→命名空间映射。</summary>
        public IReadOnlyDictionary<string, string> Namespaces { get; }

        /// <summary>闭合标签补全时应给出的名称；其他情况为 <c>null</c>。</summary>
        public string ExpectedElementName { get; }

        /// <summary>
        /// 当前文件通过 <c>x:Class</c> 声明的类型全名；无该声明时为 <c>null</c>。
        /// 用于查找可用的事件处理方法。
        /// </summary>
        public string ClassName { get; }

        /// <summary>
        /// 当前文件已声明的 <c>x:Key</c> 资源键集合，供静态/动态资源引用的标记扩展补全使用。
        /// </summary>
        public IReadOnlyList<string> ResourceKeys { get; }
    }
}
