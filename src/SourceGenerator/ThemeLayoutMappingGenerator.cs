using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace Torlerel.Xaml.SourceGenerator;

/// <summary>
/// 主题样式布局属性映射生成器。
///
/// 主题样式类（继承自 <c>Torlerel.TorlerelThemeStyle</c>）的布局属性（BaseSize/Width/Height/
/// MinWidth/MaxWidth/MinHeight/MaxHeight/Margin/Padding/BorderThickness/LayoutTransform/
/// WidthPercent/HeightPercent 等）**全部由样式类自己声明**。
/// 运行时主题 JSON/CSS 按**属性名**读写这些布局属性。本生成器把这部分收到编译期：
/// 扫描当前程序集内继承自样式基类的全部样式类，为每一个类
/// 生成一组读写委托（Get_/Set_ 访问器），连同属性名、类型登记到
/// <c>Torlerel.ThemeLayoutPropertyRegistry</c>。
///
/// 注册在 <c>ModuleInitializer</c> 中自动执行，无任何运行时反射触发。
/// </summary>
[Generator]
public sealed class ThemeLayoutMappingGenerator : IIncrementalGenerator
{
    /// <summary>主题样式基类的完全限定名。</summary>
    private const string StyleTypeMetadataName = "Torlerel.TorlerelThemeStyle";

    /// <summary>主题布局属性注册表的完全限定名。</summary>
    private const string RegistryMetadataName = "Torlerel.ThemeLayoutPropertyRegistry";

    /// <summary>布局属性描述符的完全限定名。</summary>
    private const string DescriptorMetadataName = "Torlerel.LayoutPropertyDescriptor";

    /// <summary>注册入口方法名。</summary>
    private const string RegisterLayoutMethodName = "RegisterLayout";

    /// <summary>生成类所在的命名空间。</summary>
    private const string GeneratedNamespace = "Torlerel.ThemeGenerated";

    /// <summary>生成的注册类名称。</summary>
    private const string GeneratedClassName = "TorlerelThemeLayoutProperties";

    /// <summary>生成的源文件提示名。</summary>
    private const string GeneratedHintName = GeneratedClassName + ".g.cs";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        context.RegisterSourceOutput(context.CompilationProvider, (productionContext, compilation) =>
        {
            Execute(productionContext, compilation);
        });
    }

    /// <summary>
    /// 核心逻辑：从编译单元获取所有主题样式类型并生成注册源代码。
    /// 任何阶段失败都吞掉异常（编译器生成器不该因为工具侧异常而破坏构建）。
    /// </summary>
    private static void Execute(SourceProductionContext context, Compilation compilation)
    {
        try
        {
            INamedTypeSymbol? styleBaseType = compilation.GetTypeByMetadataName(StyleTypeMetadataName);
            INamedTypeSymbol? registryType = compilation.GetTypeByMetadataName(RegistryMetadataName);
            INamedTypeSymbol? descriptorType = compilation.GetTypeByMetadataName(DescriptorMetadataName);

            if (styleBaseType is null || registryType is null || descriptorType is null)
            {
                // 缺失基础设施（旧运行时或下游未引用 Torlerel）时禁止产出任何输出，避免破坏构建。
                return;
            }

            if (!HasStaticMethod(registryType, RegisterLayoutMethodName, 2))
            {
                // 注册表上尚无可用的登记 API 时同样安静退出。
                return;
            }

            List<INamedTypeSymbol> styleTypes = new List<INamedTypeSymbol>();
            // 只扫描当前程序集。
            CollectStyleTypes(compilation.Assembly.GlobalNamespace, styleBaseType, styleTypes);

            if (styleTypes.Count == 0)
            {
                return;
            }

            string generatedSource = BuildSource(styleTypes);
            context.AddSource(GeneratedHintName, SourceText.From(generatedSource, Encoding.UTF8));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>判断注册类型上是否存在指定名称与参数个数的静态方法。</summary>
    private static bool HasStaticMethod(INamedTypeSymbol registryType, string methodName, int parameterCount)
    {
        foreach (ISymbol member in registryType.GetMembers(methodName))
        {
            if (member is IMethodSymbol method && method.IsStatic && method.Parameters.Length == parameterCount)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>递归遍历命名空间，收集所有是 <c>TorlerelThemeStyle</c> 派生的类型。</summary>
    private static void CollectStyleTypes(
        INamespaceSymbol namespaceSymbol,
        INamedTypeSymbol styleBaseType,
        List<INamedTypeSymbol> result)
    {
        foreach (ISymbol member in namespaceSymbol.GetMembers())
        {
            if (member is INamespaceSymbol childNamespace)
            {
                CollectStyleTypes(childNamespace, styleBaseType, result);
            }
            else if (member is INamedTypeSymbol namedType)
            {
                CollectStyleTypesFromType(namedType, styleBaseType, result);
            }
        }
    }

    /// <summary>从类型自身及其嵌套层级中抽取派生于样式基类的类型（排除泛型与本程序集不可访问的类型）。</summary>
    private static void CollectStyleTypesFromType(
        INamedTypeSymbol type,
        INamedTypeSymbol styleBaseType,
        List<INamedTypeSymbol> result)
    {
        if (IsStyleType(type, styleBaseType) && IsWritableType(type))
        {
            result.Add(type);
        }

        foreach (INamedTypeSymbol nested in type.GetTypeMembers())
        {
            CollectStyleTypesFromType(nested, styleBaseType, result);
        }
    }

    /// <summary>判断类型是否为样式基类本身或沿基类链继承自样式基类。</summary>
    private static bool IsStyleType(INamedTypeSymbol type, INamedTypeSymbol styleBaseType)
    {
        for (INamedTypeSymbol? current = type; current is not null; current = current.BaseType)
        {
            if (SymbolEqualityComparer.Default.Equals(current, styleBaseType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 判断类型能否在生成源中被引用：类型及其包含类型均非泛型，且访问级别均允许本程序集访问。
    /// 描述符字段类型取全限定引用名，泛型无法写具体类型引用，因此一并跳过。
    /// </summary>
    private static bool IsWritableType(INamedTypeSymbol type)
    {
        for (INamedTypeSymbol? current = type; current is not null; current = current.ContainingType)
        {
            if (current.TypeParameters.Length > 0 || !IsAccessibleInAssembly(current.DeclaredAccessibility))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 判断访问级别是否允许当前程序集访问（Public / Internal / ProtectedOrInternal）。
    /// 其余级别（Private / Protected / ProtectedAndInternal）生成源不能引用。
    /// </summary>
    private static bool IsAccessibleInAssembly(Accessibility accessibility)
    {
        return accessibility is Accessibility.Public
            or Accessibility.Internal
            or Accessibility.ProtectedOrInternal;
    }

    /// <summary>按样式类型生成注册源代码。</summary>
    private static string BuildSource(List<INamedTypeSymbol> styleTypes)
    {
        StringBuilder builder = new StringBuilder(32 * 1024);
        builder.AppendLine("// <auto-generated/>");
        builder.AppendLine("// 本文件由 Torlerel 主题布局属性映射生成器产出：为程序集内每个样式类登记它自己声明的布局属性，");
        builder.AppendLine("// 供主题 JSON / CSS 按属性名读写（运行时按样式实例的运行时类型沿基类链合并，派生类优先）。");
        builder.AppendLine("// 请勿手工修改——任何手工改动都会在下次编译时被覆盖。");
        builder.AppendLine("#nullable enable");
        builder.AppendLine();
        builder.Append("namespace ");
        builder.Append(GeneratedNamespace);
        builder.AppendLine();
        builder.AppendLine("{");
        builder.AppendLine("    /// <summary>主题布局属性的自动注册入口。</summary>");
        builder.Append("    internal static class ");
        builder.Append(GeneratedClassName);
        builder.AppendLine();
        builder.AppendLine("    {");
        builder.AppendLine("        /// <summary>在程序集加载时登记全部样式类的布局属性。</summary>");
        builder.AppendLine("        [global::System.Runtime.CompilerServices.ModuleInitializer]");
        builder.AppendLine("        internal static void Initialize()");
        builder.AppendLine("        {");

        for (int index = 0; index < styleTypes.Count; index++)
        {
            AppendTypeRegistration(builder, styleTypes[index]);
        }

        builder.AppendLine("        }");
        builder.AppendLine();

        for (int index = 0; index < styleTypes.Count; index++)
        {
            AppendAccessorMethods(builder, styleTypes[index]);
        }

        builder.AppendLine("    }");
        builder.AppendLine("}");
        return builder.ToString();
    }

    /// <summary>生成单个样式类型全部布局属性的登记代码。</summary>
    private static void AppendTypeRegistration(StringBuilder builder, INamedTypeSymbol type)
    {
        List<IPropertySymbol> properties = CollectUsableProperties(type);
        if (properties.Count == 0)
        {
            return;
        }

        string typeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        string sanitizedName = Sanitize(type.ToDisplayString());
        builder.Append("            // 布局属性来源：");
        builder.AppendLine(type.ToDisplayString());
        builder.Append("            global::Torlerel.ThemeLayoutPropertyRegistry.RegisterLayout(typeof(");
        builder.Append(typeName);
        builder.AppendLine("),");
        builder.AppendLine("                new global::Torlerel.LayoutPropertyDescriptor[]");
        builder.AppendLine("                {");

        for (int index = 0; index < properties.Count; index++)
        {
            IPropertySymbol property = properties[index];
            string propertyTypeName = property.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            builder.Append("                    new global::Torlerel.LayoutPropertyDescriptor(");
            builder.Append(SymbolDisplay.FormatLiteral(property.Name, quote: true));
            builder.Append(", typeof(");
            builder.Append(propertyTypeName);
            builder.Append("), Get_");
            builder.Append(sanitizedName);
            builder.Append('_');
            builder.Append(property.Name);
            builder.Append(", Set_");
            builder.Append(sanitizedName);
            builder.Append('_');
            builder.Append(property.Name);
            builder.AppendLine("),");
        }

        builder.AppendLine("                });");
    }

    /// <summary>生成单个样式类型每个布局属性的读写器方法。</summary>
    private static void AppendAccessorMethods(StringBuilder builder, INamedTypeSymbol type)
    {
        List<IPropertySymbol> properties = CollectUsableProperties(type);
        if (properties.Count == 0)
        {
            return;
        }

        string typeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        string sanitizedName = Sanitize(type.ToDisplayString());

        for (int index = 0; index < properties.Count; index++)
        {
            IPropertySymbol property = properties[index];
            string propertyTypeName = property.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

            builder.Append("        /// <summary>读取布局属性 ");
            builder.Append(type.Name);
            builder.Append('.');
            builder.Append(property.Name);
            builder.AppendLine("。</summary>");
            builder.AppendLine("        /// <param name=\"instance\">目标样式对象。</param>");
            builder.AppendLine("        /// <returns>属性值。</returns>");
            builder.Append("        private static object? Get_");
            builder.Append(sanitizedName);
            builder.Append('_');
            builder.Append(property.Name);
            builder.Append("(object instance) => (object?)((");
            builder.Append(typeName);
            builder.Append(")instance).");
            builder.Append(property.Name);
            builder.AppendLine(";");
            builder.AppendLine();

            builder.Append("        /// <summary>写入布局属性 ");
            builder.Append(type.Name);
            builder.Append('.');
            builder.Append(property.Name);
            builder.AppendLine("。</summary>");
            builder.AppendLine("        /// <param name=\"instance\">目标样式对象。</param>");
            builder.AppendLine("        /// <param name=\"value\">新值。</param>");
            builder.Append("        private static void Set_");
            builder.Append(sanitizedName);
            builder.Append('_');
            builder.Append(property.Name);
            builder.Append("(object instance, object? value) => ((");
            builder.Append(typeName);
            builder.Append(")instance).");
            builder.Append(property.Name);
            builder.Append(" = (");
            builder.Append(propertyTypeName);
            builder.AppendLine(")value!;");
            builder.AppendLine();
        }
    }

    /// <summary>
    /// 收集类型自身声明的可用于主题映射的布局属性。
    /// 只取公共实例属性且含公共读取器与公共（非 init）写入器。
    /// </summary>
    private static List<IPropertySymbol> CollectUsableProperties(INamedTypeSymbol type)
    {
        List<IPropertySymbol> result = new List<IPropertySymbol>();
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

        foreach (ISymbol member in type.GetMembers())
        {
            if (member is not IPropertySymbol property)
            {
                continue;
            }

            if (property.IsStatic || property.IsIndexer)
            {
                continue;
            }

            if (property.Parameters.Length > 0)
            {
                continue;
            }

            if (property.DeclaredAccessibility != Accessibility.Public)
            {
                continue;
            }

            if (property.GetMethod is null || property.SetMethod is null)
            {
                continue;
            }

            if (property.GetMethod.DeclaredAccessibility != Accessibility.Public
                || property.SetMethod.DeclaredAccessibility != Accessibility.Public
                || property.SetMethod.IsInitOnly)
            {
                continue;
            }

            if (property.ExplicitInterfaceImplementations.Length > 0 || property.ReturnsByRef || property.ReturnsByRefReadonly)
            {
                continue;
            }

            if (!IsUsableType(property.Type))
            {
                continue;
            }

            if (!names.Add(property.Name))
            {
                continue;
            }

            result.Add(property);
        }

        return result;
    }

    /// <summary>判断属性类型是否可作为描述符类型引用生成（排除类型参数、指针、错误类型、匿名/ref 类型及不可访问类型）。</summary>
    private static bool IsUsableType(ITypeSymbol type)
    {
        switch (type.TypeKind)
        {
            case TypeKind.TypeParameter:
            case TypeKind.Pointer:
            case TypeKind.FunctionPointer:
            case TypeKind.Error:
                return false;
        }

        if (type is INamedTypeSymbol named)
        {
            if (named.IsAnonymousType
                || named.IsRefLikeType
                || !IsAccessibleInAssembly(named.DeclaredAccessibility)
                || (named.ContainingType is not null && !IsUsableType(named.ContainingType)))
            {
                return false;
            }

            foreach (ITypeSymbol argument in named.TypeArguments)
            {
                if (!IsUsableType(argument))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>清理标识符（使之合法用作方法名片段）。</summary>
    private static string Sanitize(string text)
    {
        StringBuilder builder = new StringBuilder(text.Length);
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (char.IsLetterOrDigit(character) || character == '_')
            {
                builder.Append(character);
            }
        }

        if (builder.Length > 0 && char.IsDigit(builder[0]))
        {
            builder.Insert(0, 'T');
        }

        return builder.Length == 0 ? "Style" : builder.ToString();
    }
}
