/*
 * Provides go-to-definition for two kinds of target in XAML text. FindDefinitionInDocument checks
 * that the cursor is on a resource key reference, then returns the position of the matching x:Key
 * declaration in the same text. TryGetEventHandlerReference checks that the cursor is on an
 * attribute value whose owner member is an event, then reports the context's class name and the
 * identifier as the method name, so the editor can find the code-behind. Both use
 * XamlCompletionAnalyzer and XamlContextResolver as the hover service does, and any condition that
 * fails gives null or false.
 */
using Torlerel.Xaml.Completion;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.Navigation
{
    /// <summary>
    /// 导航目标：编辑器按它定位光标 / 打开文件。
    /// </summary>
    public sealed class XamlNavigationTarget
    {
        public XamlNavigationTarget(int line, int column, string description)
        {
            // Line and column are stored as given; the callers pass the position that
            // TryFindResourceKey returned.
            Line = line;
            Column = column;
            // A null description becomes empty so the status text is never null.
            Description = description ?? string.Empty;
        }

        /// <summary>1 基行号。</summary>
        public int Line { get; }

        /// <summary>1 基列号。</summary>
        public int Column { get; }

        /// <summary>对目标的文字描述（状态栏 / 提示用）。</summary>
        public string Description { get; }
    }

    /// <summary>
    /// 跳转定义服务。覆盖两类目标：本文档内可定位的资源键、以及指向代码隐藏的事件处理器查询。
    /// </summary>
    public static class XamlNavigationService
    {
        /// <summary>
        /// 在资源键引用处返回 x:Key 声明位置。
        /// 光标不在资源键引用、或文档内找不到同名 x:Key 时返回 null。
        /// </summary>
        public static XamlNavigationTarget FindDefinitionInDocument(string text, int line, int column)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            XamlCompletionContext context = XamlCompletionAnalyzer.Analyze(text, line, column);
            // Only resource key references navigate; the same identifier anywhere else returns
            // null.
            if (context.Kind != XamlCompletionKind.ResourceKey)
            {
                return null;
            }

            string key = XamlCompletionAnalyzer.GetIdentifierAt(text, line, column);
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            int declLine;
            int declColumn;
            // An undeclared key gives null, with no partial target.
            if (!XamlCompletionAnalyzer.TryFindResourceKey(text, key, out declLine, out declColumn))
            {
                return null;
            }

            return new XamlNavigationTarget(declLine, declColumn, "资源 " + key);
        }

        /// <summary>
        /// 当光标落在事件处理器名上时，返回宿主类名与处理方法名，供编辑器定位代码隐藏。
        /// 光标不在事件处理器值上、类型系统缺失或事件未被解析时返回 false。
        /// </summary>
        public static bool TryGetEventHandlerReference(string text, int line, int column, IXamlTypeSystem typeSystem,
            out string className, out string methodName)
        {
            // The out values are set first, so they hold empty strings on every false return.
            className = string.Empty;
            methodName = string.Empty;

            if (string.IsNullOrEmpty(text) || typeSystem == null)
            {
                return false;
            }

            XamlCompletionContext context = XamlCompletionAnalyzer.Analyze(text, line, column);
            // Without a class name in the context, there is no code-behind class to report.
            if (context.Kind != XamlCompletionKind.AttributeValue || string.IsNullOrEmpty(context.ClassName))
            {
                return false;
            }

            // {Binding ...} 之类 MarkupExtension 内部的光标不是处理器名。
            if (XamlContextResolver.IsInsideOpenMarkupExtension(context.Prefix))
            {
                // Inside an open {…}, the identifier belongs to the extension, not to the event.
                return false;
            }

            IXamlMemberInfo member = XamlContextResolver.FindOwnerMember(context, typeSystem);
            // Property or field values, and attributes that resolve to no member at all, are not
            // handler references.
            if (member == null || member.Kind != XamlMemberKind.Event)
            {
                return false;
            }

            string identifier = XamlCompletionAnalyzer.GetIdentifierAt(text, line, column);
            if (string.IsNullOrEmpty(identifier))
            {
                return false;
            }

            // The out values are filled only after every check has passed.
            className = context.ClassName;
            methodName = identifier;
            return true;
        }
    }
}
