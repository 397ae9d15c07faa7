/*
 * Warns at build time about concrete classes in the compiling assembly whose names end in the
 * overrides suffix but whose type never appears among the instance property types of the aggregate
 * tokens class. Execute first resolves the aggregate type and the probe type. It then uses
 * AddTypeName to build a set of display names from the aggregate's properties. Next it walks every
 * namespace and nested type to gather candidates, and matches each candidate's display name
 * against that set. Nothing is generated: the only output is one warning per unmatched candidate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;

namespace Torlerel.Xaml.SourceGenerator;

/// <summary>
/// 主题 JSON 的编译期可见性校验生成器。
///
/// 背景约定（反射的显式约束）：主题令牌源类型虽然**源码上不被生成器引用**（反射设计本身
/// 就允许新增令牌而无需改生成器），但**必须**作为 <c>Torlerel.TorlerelThemeTokens</c> 的属性
/// 才能被主题 JSON 导入/导出覆盖。漏挂会造成静默失效。
/// 本生成器在构建期把这个遗漏升级为警告：扫描程序集中命名符合“令牌覆盖类”
/// (<c>*TokenOverrides</c>）的类型，逐一核对它是否已在聚合类型上出现。
/// </summary>
[Generator]
public sealed class ThemeJsonRegistrationGenerator : IIncrementalGenerator
{
    /// <summary>主题令牌聚合类型的完全限定名（要核对是否已接入）。</summary>
    private const string TokensMetadataName = "Torlerel.TorlerelThemeTokens";

    /// <summary>用作上下文存在的探针类型（仅用于确认上下文类确实存在）。</summary>
    private const string ContextMetadataName = "Torlerel.ThemeJsonSerializerContext";

    /// <summary>令牌覆盖类的命名后缀约定。</summary>
    private const string TokenOverridesSuffix = "TokenOverrides";

    /// <summary>未接入提醒的诊断描述符（执行警告、不阻止构建）。</summary>
    private static readonly DiagnosticDescriptor UnregisteredTokenOverridesRule =
        new DiagnosticDescriptor(
            id: "TORLEREL0001",
            title: "主题令牌类型未接入主题令牌聚合类型",
            messageFormat: "类型 '{0}' 命名符合令牌覆盖类约定（*TokenOverrides），但未作为 TorlerelThemeTokens 的公共属性出现，主题 JSON 导入/导出不会覆盖它",
            category: "Torlerel.Theme",
            defaultSeverity: DiagnosticSeverity.Warning,
            isEnabledByDefault: true,
            description: "主题令牌必须挂在聚合类型 TorlerelThemeTokens 上才能被主题 JSON 的序列化上下文覆盖；漏挂会造成令牌静默失效（不报错但也不生效）。请在 TorlerelThemeTokens 上补充对应属性。");

    /// <summary>
    /// Because the check is bound to the whole compilation, it reruns on every edit, and no
    /// pipeline step filters its inputs.
    /// </summary>
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        context.RegisterSourceOutput(context.CompilationProvider, (productionContext, compilation) =>
        {
            Execute(productionContext, compilation);
        });
    }

    /// <summary>
    /// 核心逻辑：找到全部“令牌覆盖类”并核对是否出现在 <c>TorlerelThemeTokens</c> 的属性类型上。
    /// 任何阶段失败都吞掉异常（编译器生成器不该因为工具侧异常而破坏构建）。
    /// </summary>
    private static void Execute(SourceProductionContext context, Compilation compilation)
    {
        try
        {
            // Both lookups return null when the name is missing or ambiguous. The context type is
            // only checked for presence and is not used further.
            INamedTypeSymbol? tokensType = compilation.GetTypeByMetadataName(TokensMetadataName);
            INamedTypeSymbol? contextType = compilation.GetTypeByMetadataName(ContextMetadataName);
            if (tokensType is null || contextType is null)
            {
                // 缺失基础设施时禁止产出任何输出，避免误报。
                return;
            }

            // Entries are display strings without the nullable annotation, so a `Foo?` property
            // carries `Foo` as well.
            HashSet<string> registeredNames = CollectTokensPropertyTypeNames(tokensType);

            // 扫描程序集内的令牌覆盖类（name 以 "TokenOverrides" 结尾）。
            List<INamedTypeSymbol> tokenOverrides = new List<INamedTypeSymbol>();
            // The assembly's own global namespace holds only types declared in this compilation,
            // so classes from referenced assemblies are never checked.
            CollectTokenOverridesTypes(compilation.Assembly.GlobalNamespace, tokenOverrides);

            foreach (INamedTypeSymbol overrideType in tokenOverrides)
            {
                string displayName = overrideType.ToDisplayString();
                // Matching uses the default display string, e.g.
                // Torlerel.Demo.ButtonTokenOverrides, or Outer.InnerTokenOverrides for a nested
                // class. This works because AddTypeName builds its entries in the same format.
                if (registeredNames.Contains(displayName))
                {
                    continue;
                }

                // A partial class has one location per declaration, so the warning lands on the
                // first one. A symbol without source locations falls back to Location.None.
                Location location = overrideType.Locations.Length > 0
                    ? overrideType.Locations[0]
                    : Location.None;

                // The message argument is the simple Name, so two unmatched classes with the same
                // name in different namespaces produce identical text.
                context.ReportDiagnostic(Diagnostic.Create(
                    UnregisteredTokenOverridesRule,
                    location,
                    overrideType.Name));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 收集 <c>TorlerelThemeTokens</c> 上全部实例属性的类型名（含泛型实参递归展开），
    /// 用于核对哪些令牌覆盖类已被接入。
    /// </summary>
    private static HashSet<string> CollectTokensPropertyTypeNames(INamedTypeSymbol tokensType)
    {
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        foreach (ISymbol member in tokensType.GetMembers())
        {
            // Only static properties are skipped and accessibility is not checked, so a private
            // instance property still counts as registration.
            if (member is IPropertySymbol property && !property.IsStatic)
            {
                AddTypeName(property.Type, names);
            }
        }
        return names;
    }

    /// <summary>把类型本身和其泛型实参（例如 <c>List</c>&lt;<c>X</c>&gt; 里的 <c>X</c>）的名字都登记到集合里。</summary>
    private static void AddTypeName(ITypeSymbol type, HashSet<string> names)
    {
        // Stripping the annotation turns a Foo? reference-type property into Foo, which matches
        // the unannotated display name compared in Execute.
        names.Add(type.WithNullableAnnotation(NullableAnnotation.NotAnnotated).ToDisplayString());
        if (type is INamedTypeSymbol named)
        {
            // For a value-type Nullable such as Bar?, the string Bar? is stored first, then this
            // branch adds Bar itself.
            if (named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T
                && named.TypeArguments.Length == 1)
            {
                AddTypeName(named.TypeArguments[0], names);
                return;
            }

            // Example: Dictionary<string, XTokenOverrides> yields the full dictionary name, then
            // string, then XTokenOverrides; deeper generic arguments recurse further.
            foreach (ITypeSymbol argument in named.TypeArguments)
            {
                AddTypeName(argument, names);
            }
        }
        else if (type is IArrayTypeSymbol array)
        {
            // An XTokenOverrides[] property adds XTokenOverrides[] and then XTokenOverrides.
            AddTypeName(array.ElementType, names);
        }
    }

    /// <summary>递归遍历命名空间，收集名称以 <c>TokenOverrides</c> 结尾的类型。</summary>
    private static void CollectTokenOverridesTypes(INamespaceSymbol namespaceSymbol, List<INamedTypeSymbol> result)
    {
        foreach (ISymbol member in namespaceSymbol.GetMembers())
        {
            if (member is INamespaceSymbol childNamespace)
            {
                CollectTokenOverridesTypes(childNamespace, result);
            }
            else if (member is INamedTypeSymbol namedType)
            {
                CollectTokenOverridesTypesFromType(namedType, result);
            }
        }
    }

    /// <summary>从类型自身及其嵌套层级中抽取名称以 <c>TokenOverrides</c> 结尾的类（只取具体类）。</summary>
    private static void CollectTokenOverridesTypesFromType(INamedTypeSymbol type, List<INamedTypeSymbol> result)
    {
        // Abstract classes, structs and interfaces are excluded, and the suffix test is
        // case-sensitive.
        if (type.TypeKind == TypeKind.Class
            && !type.IsAbstract
            && type.Name.EndsWith(TokenOverridesSuffix, StringComparison.Ordinal))
        {
            result.Add(type);
        }

        // Nested types are searched whether or not the outer type matched.
        foreach (INamedTypeSymbol nested in type.GetTypeMembers())
        {
            CollectTokenOverridesTypesFromType(nested, result);
        }
    }
}
