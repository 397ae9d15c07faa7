/*
 * Describes one completion candidate: the text to insert, its kind and a short detail label, plus,
 * for a new event-handler declaration, the delegate's parameter types from which a method
 * signature can be built. A null parameter list becomes a shared empty one.
 */
using System.Collections.Generic;

namespace Torlerel.Xaml.Completion
{
    /// <summary>
    /// 一个代码补全候选项。
    /// </summary>
    public sealed class XamlCompletionItem
    {
        /// <summary>
        /// Shared empty list used whenever no parameter types are given.
        /// </summary>
        private static readonly IReadOnlyList<string> EmptyParameterTypes = new string[0];

        /// <summary>构造一个补全项。</summary>
        public XamlCompletionItem(
            string name,
            XamlCompletionItemKind kind,
            string detail,
            IReadOnlyList<string> parameterTypes = null)
        {
            Name = name;
            Kind = kind;
            Detail = detail;
            ParameterTypes = parameterTypes ?? EmptyParameterTypes;
        }

        /// <summary>要插入的文本。</summary>
        public string Name { get; }

        /// <summary>补全项种类。</summary>
        public XamlCompletionItemKind Kind { get; }

        /// <summary>补充说明，例如类型种类或所属类型。</summary>
        public string Detail { get; }

        /// <summary>
        /// <see cref="XamlCompletionItemKind.EventHandlerDeclaration"/> 项的参数类型列表，
        /// 用于生成处理方法签名；其他项为空。
        /// </summary>
        public IReadOnlyList<string> ParameterTypes { get; }
    }
}
