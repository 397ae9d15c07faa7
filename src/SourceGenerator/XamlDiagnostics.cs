/*
 * Turns each definition in the shared catalog into a Roslyn descriptor once, when the class is
 * first used, and serves them by kind through Get. Severity follows each definition's IsError
 * flag, and the category is the same for all.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Torlerel.Xaml.Diagnostics;

namespace Torlerel.Xaml.SourceGenerator;

/// <summary>
/// 生成器侧的诊断描述符表：从 <see cref="XamlDiagnosticCatalog" /> 的元数据转换而来，
/// 保持 <see cref="XamlDiagnosticDefinition.Kind" /> 与 <see cref="DiagnosticDescriptor.Id" /> 一一对应，
/// 避免两份编号/文案各自维护产生错位。
/// </summary>
internal static class XamlDiagnostics
{
    /// <summary>
    /// The table is filled by the static initializer, so an exception while reading the catalog
    /// surfaces as a type initialization failure on first access.
    /// </summary>
    private static readonly Dictionary<XamlDiagnosticKind, DiagnosticDescriptor> Descriptors = BuildDescriptors();

    public static DiagnosticDescriptor Get(XamlDiagnosticKind kind)
    {
        // The fallback assumes the catalog defines ParseError; if it does not, this indexer
        // throws.
        if (!Descriptors.TryGetValue(kind, out DiagnosticDescriptor? descriptor))
        {
            // 兜底：未知枚举也返回一个"解析失败"描述符，保增量构建不崩。
            return Descriptors[XamlDiagnosticKind.ParseError];
        }

        return descriptor;
    }

    /// <summary>按目录中的全部诊断定义构建描述符表。</summary>
    private static Dictionary<XamlDiagnosticKind, DiagnosticDescriptor> BuildDescriptors()
    {
        var descriptors = new Dictionary<XamlDiagnosticKind, DiagnosticDescriptor>();
        IReadOnlyList<XamlDiagnosticDefinition> all = XamlDiagnosticCatalog.All;
        for (var index = 0; index < all.Count; index++)
        {
            XamlDiagnosticDefinition definition = all[index];
            // Because this is indexer assignment, a kind listed twice keeps its last definition
            // instead of throwing.
            descriptors[definition.Kind] = new DiagnosticDescriptor(
                definition.Id,
                definition.Title,
                definition.MessageFormat,
                category: "Torlerel.Xaml",
                defaultSeverity: definition.IsError ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning,
                isEnabledByDefault: true,
                description: definition.Description);
        }

        return descriptors;
    }
}
