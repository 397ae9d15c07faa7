/*
 * Holds one XAML diagnostic as a kind, a source location and message arguments. The title,
 * template and severity are looked up in XamlDiagnosticCatalog by kind on each access rather than
 * stored here, so GetMessage and IsError always follow the catalog entry.
 */
using System;
using System.Globalization;

namespace Torlerel.Xaml.Diagnostics
{
    /// <summary>
    /// XAML 诊断实例（统一通过返回值传递错误）。
    /// 由解析/生成流程产出，再由源生成器入口映射为 Roslyn Diagnostic。
    /// </summary>
    public sealed class XamlDiagnostic
    {
        public XamlDiagnostic(XamlDiagnosticKind kind, XamlSourceLocation location, params object[] messageArgs)
        {
            Kind = kind;
            Location = location;
            // An explicit null passed to the params parameter becomes an empty array, so
            // GetMessage never hands string.Format a null argument list.
            MessageArgs = messageArgs ?? Array.Empty<object>();
        }

        /// <summary>诊断类别。</summary>
        public XamlDiagnosticKind Kind { get; }

        /// <summary>源位置。</summary>
        public XamlSourceLocation Location { get; }

        /// <summary>占位符参数（message building args）。</summary>
        public object[] MessageArgs { get; }

        /// <summary>目录定义。</summary>
        public XamlDiagnosticDefinition Definition => XamlDiagnosticCatalog.Get(Kind);

        /// <summary>是否为错误级别（阻断生成）。</summary>
        public bool IsError => Definition.IsError;

        /// <summary>按消息模板渲染消息。</summary>
        public string GetMessage()
        {
            return string.Format(CultureInfo.InvariantCulture, Definition.MessageFormat, MessageArgs);
        }
    }
}
