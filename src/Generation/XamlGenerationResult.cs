using System.Collections.Generic;
using Torlerel.Xaml.Diagnostics;


namespace Torlerel.Xaml.Generation
{
    /// <summary>
    /// XAML 生成结果。
    /// 约定：失败时 <see cref="Source"/> 为 null 且 <see cref="Diagnostics"/> 非空（含错误级项），
    /// 成功时 <see cref="Diagnostics"/> 可带警告/提示。无 Roslyn 依赖。
    /// </summary>
    public sealed class XamlGenerationResult
    {
        /// <summary>构造结果。</summary>
        public XamlGenerationResult(string source, IReadOnlyList<XamlDiagnostic> diagnostics)
        {
            // Neither argument is checked; the success and failure rules in the summary rest on
            // the caller.
            Source = source;
            Diagnostics = diagnostics;
        }

        /// <summary>生成的 C# 源码文件内容；生成失败时为 null。</summary>
        public string Source { get; }

        /// <summary>诊断列表；失败时非空（含错误级项），成功时可带警告/提示。</summary>
        public IReadOnlyList<XamlDiagnostic> Diagnostics { get; }

        /// <summary>是否成功产出 C# 源码。</summary>
        public bool Succeeded => Source != null;
    }
}
