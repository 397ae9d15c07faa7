using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace Torlerel.Xaml.SourceGenerator
{
    /// <summary>
    /// 数据绑定访问器的源代码生成器。
    /// 扫描本编译程序集内的本体数据模型类，在编译期登记强类型属性访问器、
    /// 属性成员表与转换器类型，并通过一个模块初始化器在程序集加载时集中
    /// 注册，使运行时绑定路径完全离开反射。
    /// </summary>
    [Generator]
    public sealed class BindingAccessorGenerator : IIncrementalGenerator
    {
        // 运行时注册表类型与注册入口的完全限定名。
        private const string RegistryTypeMetadataName = "Torlerel.Core.Binding.PropertyAccessorRegistry";
        private const string RegistryMethodName = "Register";
        private const string RegisterPropertyMetadataMethodName = "RegisterPropertyMetadata";
        private const string RegisterConverterMethodName = "RegisterConverter";
        private const string RegisterDependencyPropertyMethodName = "RegisterDependencyProperty";
        private const string RegisterFactoryMethodName = "RegisterFactory";
        private const string DependencyPropertyMetadataName = "Torlerel.DependencyModel.DependencyProperty";

        // 可登记的转换器声明特性（BCL 提供，生成器与运行时均零依赖）。
        private const string TypeConverterAttributeMetadataName = "System.ComponentModel.TypeConverterAttribute";

        // 模块初始化器特性（框架型目标由 BCL 提供）；缺失时回退为显式 Initialize。
        private const string ModuleInitializerAttributeMetadataName = "System.Runtime.CompilerServices.ModuleInitializerAttribute";

        // 生成源码的固定落点。
        private const string GeneratedNamespace = "Torlerel.Core.Binding.Generated";
        private const string GeneratedClassName = "TorlerelBindingAccessors";
        private const string GeneratedHintName = GeneratedClassName + ".g.cs";

        /// <inheritdoc />
        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            context.RegisterSourceOutput(context.CompilationProvider, static (productionContext, compilation) =>
            {
                Execute(productionContext, compilation);
            });
        }

        // ============================================================
        // 核心执行路径：扫描 → 生成源码 → 添加到编译。
        //
        // 编译期任何异常都静默降级，不产出源码。
        // ============================================================
        private static void Execute(SourceProductionContext context, Compilation compilation)
        {
            try
            {
                INamedTypeSymbol? registryType =
                    compilation.GetTypeByMetadataName(RegistryTypeMetadataName);

                // 本程序集未构建运行时核时无注册表可用，静默跳过。
                if (registryType is null || !HasRegisterMethod(registryType))
                {
                    return;
                }

                INamedTypeSymbol? typeConverterAttribute =
                    compilation.GetTypeByMetadataName(TypeConverterAttributeMetadataName);
                INamedTypeSymbol? dependencyPropertyType =
                    compilation.GetTypeByMetadataName(DependencyPropertyMetadataName);
                var candidates = new List<INamedTypeSymbol>();
                CollectCandidateTypes(compilation.Assembly.GlobalNamespace, candidates);
                var converters = typeConverterAttribute is null
                    ? new List<ConverterRegistration>()
                    : CollectConverterRegistrations(compilation.Assembly.GlobalNamespace, typeConverterAttribute);
                var dependencyProperties = dependencyPropertyType is null
                    ? new List<DependencyPropertyRegistration>()
                    : CollectDependencyPropertyRegistrations(compilation.Assembly.GlobalNamespace, dependencyPropertyType);

                // 没有候选类型也没有可登记转换器时不产出空文件（与静默容错一致）。
                if (candidates.Count == 0 && converters.Count == 0 && dependencyProperties.Count == 0)
                {
                    return;
                }

                bool isModuleInitializerAvailable =
                    compilation.GetTypeByMetadataName(ModuleInitializerAttributeMetadataName) is not null;
                bool hasPropertyMetadataApi = HasStaticMethod(registryType, RegisterPropertyMetadataMethodName, 2);
                // 数据项属性表同时承载 IsReadOnly；旧式 Type/InvokerReference 表长度固定为 2。
                bool hasWritableMetadataApi = HasPropertyMetadataWritableEntry(registryType);
                bool hasFactoryApi = HasStaticMethod(registryType, RegisterFactoryMethodName, 1);
                bool hasConverterApi = HasStaticMethod(registryType, RegisterConverterMethodName, 2);
                bool hasPropertyConverterApi = HasStaticMethod(registryType, RegisterConverterMethodName, 3);
                bool hasDependencyPropertyApi = HasStaticMethod(registryType, RegisterDependencyPropertyMethodName, 3);

                string source = BuildSource(candidates, converters, dependencyProperties, isModuleInitializerAvailable, hasPropertyMetadataApi, hasWritableMetadataApi, hasFactoryApi, hasConverterApi, hasPropertyConverterApi, hasDependencyPropertyApi);
                context.AddSource(
                    GeneratedHintName,
                    SourceText.From(source, Encoding.UTF8));
            }
            catch (Exception)
            {
                // 编译期任何异常都静默降级：绝不引发诊断错误。
            }
        }

        // ------------------------------------------------------------
        // 签名检查：判断注册表是否提供泛型注册入口。
        // ------------------------------------------------------------
        private static bool HasRegisterMethod(INamedTypeSymbol registryType)
        {
            foreach (ISymbol member in registryType.GetMembers(RegistryMethodName))
            {
                if (member is IMethodSymbol method && method.IsStatic && method.IsGenericMethod
                    && method.Parameters.Length == 3)
                {
                    return true;
                }
            }

            return false;
        }

        // 判断注册表是否提供指定参数个数的静态注册入口。
        private static bool HasStaticMethod(INamedTypeSymbol registryType, string methodName, int parameterCount)
        {
            foreach (ISymbol member in registryType.GetMembers(methodName))
            {
                if (member is IMethodSymbol method
                    && method.IsStatic
                    && method.Parameters.Length == parameterCount)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasPropertyMetadataWritableEntry(INamedTypeSymbol registryType)
        {
            foreach (INamedTypeSymbol nested in registryType.GetTypeMembers("PropertyMetadataEntry"))
            {
                foreach (IMethodSymbol constructor in nested.InstanceConstructors)
                {
                    if (constructor.Parameters.Length == 3)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // ------------------------------------------------------------
        // 扫描全部命名空间下的类、结构体与记录。
        // ------------------------------------------------------------
        private static void CollectCandidateTypes(INamespaceSymbol namespaceSymbol, List<INamedTypeSymbol> result)
        {
            foreach (ISymbol member in namespaceSymbol.GetMembers())
            {
                if (member is INamespaceSymbol nested)
                {
                    CollectCandidateTypes(nested, result);
                }
                else if (member is INamedTypeSymbol type)
                {
                    CollectCandidateTypesFromType(type, result);
                }
            }
        }

        private static void CollectCandidateTypesFromType(INamedTypeSymbol type, List<INamedTypeSymbol> result)
        {
            if (IsCandidateType(type))
            {
                result.Add(type);
            }

            foreach (INamedTypeSymbol nested in type.GetTypeMembers())
            {
                CollectCandidateTypesFromType(nested, result);
            }
        }

        private static bool IsCandidateType(INamedTypeSymbol type)
        {
            // 仅登记类、结构体与记录（record class / record struct）。
            if (type.TypeKind != TypeKind.Class
                && type.TypeKind != TypeKind.Struct)
            {
                return false;
            }

            // 抽象基类不可实例化，静态类不可绑定访问。
            if (type.IsAbstract || type.IsStatic)
            {
                return false;
            }

            // 开放泛型定义的类型参数在编译期不可知，无法登记强类型访问器；
            // 仅登记本程序集内可访问的类型，包含类型也须可访问。
            for (INamedTypeSymbol? current = type; current is not null; current = current.ContainingType)
            {
                if (current.TypeParameters.Length > 0 || !IsAccessibleInAssembly(current.DeclaredAccessibility))
                {
                    return false;
                }
            }

            // 至少一个可读公共实例属性才登记。
            return CollectBindableProperties(type).Count > 0;
        }

        private static bool IsAccessibleInAssembly(Accessibility accessibility)
        {
            return accessibility == Accessibility.Public
                || accessibility == Accessibility.Internal
                || accessibility == Accessibility.ProtectedOrInternal;
        }

        private static bool IsObsolete(IPropertySymbol property)
        {
            foreach (AttributeData attribute in property.GetAttributes())
            {
                INamedTypeSymbol? attributeClass = attribute.AttributeClass;
                if (attributeClass is not null
                    && string.Equals(attributeClass.ToDisplayString(), "System.ObsoleteAttribute", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        // ------------------------------------------------------------
        // 收集可读公共实例属性。
        // ------------------------------------------------------------
        private static List<BindableProperty> CollectBindableProperties(INamedTypeSymbol type)
        {
            var result = new List<BindableProperty>();

            foreach (ISymbol member in type.GetMembers())
            {
                if (!(member is IPropertySymbol property))
                {
                    continue;
                }

                // 跳过静态属性、索引器、带参数属性、不可读属性、按引用返回属性与已过时属性。
                if (property.IsStatic
                    || property.IsIndexer
                    || property.Parameters.Length > 0
                    || property.DeclaredAccessibility != Accessibility.Public
                    || property.GetMethod is null
                    || property.GetMethod.DeclaredAccessibility != Accessibility.Public
                    || property.ReturnsByRef
                    || property.ReturnsByRefReadonly
                    || IsObsolete(property)
                    || property.ContainingType.SpecialType == SpecialType.System_Object)
                {
                    continue;
                }

                // ref struct、指针、函数指针与类型参数属性无法安全登记为对象访问器。
                if (!IsUsablePropertyType(property.Type))
                {
                    continue;
                }

                // 结构体实例按值传入登记的 setter，写入只落在副本上，因此结构体属性登记为只读。
                bool hasPublicSetter = property.SetMethod is not null
                    && property.SetMethod.DeclaredAccessibility == Accessibility.Public
                    && !property.SetMethod.IsInitOnly
                    && !type.IsValueType;

                result.Add(new BindableProperty(
                    property.Name,
                    property.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
                    hasPublicSetter));
            }

            return result;
        }

        // ref struct 与指针无法安全登记为对象类型的访问器与元数据。
        private static bool IsUsablePropertyType(ITypeSymbol type)
        {
            if (type is IArrayTypeSymbol array)
            {
                return IsUsablePropertyType(array.ElementType);
            }

            switch (type.TypeKind)
            {
                case TypeKind.Pointer:
                case TypeKind.FunctionPointer:
                case TypeKind.TypeParameter:
                case TypeKind.Error:
                    return false;
            }

            if (type is INamedTypeSymbol named)
            {
                if (named.IsAnonymousType || named.IsRefLikeType)
                {
                    return false;
                }

                if (!IsAccessibleInAssembly(named.DeclaredAccessibility)
                    || (named.ContainingType is not null && !IsUsablePropertyType(named.ContainingType)))
                {
                    return false;
                }

                foreach (ITypeSymbol argument in named.TypeArguments)
                {
                    if (!IsUsablePropertyType(argument))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        // ------------------------------------------------------------
        // 拼装生成的源文件。
        // ------------------------------------------------------------
        private static string BuildSource(List<INamedTypeSymbol> candidates, List<ConverterRegistration> converters, List<DependencyPropertyRegistration> dependencyProperties, bool hasModuleInitializer, bool hasPropertyMetadataApi, bool hasWritableMetadataApi, bool hasFactoryApi, bool hasConverterApi, bool hasPropertyConverterApi, bool hasDependencyPropertyApi)
        {
            var builder = new StringBuilder(16 * 1024);

            builder.AppendLine("// <auto-generated/>");
            builder.AppendLine("// 本文件由 Torlerel 数据绑定访问器源生成器产出：为本程序集内的数据模型注册强类型属性访问器、");
            builder.AppendLine("// 属性元数据表（供绑定回写取值转换与 DataGridView 自动建列使用）与转换器注册表。");
            builder.AppendLine("// 请勿手工修改——任何手工改动都会在下次编译时被覆盖。");
            builder.AppendLine("#nullable enable");
            builder.AppendLine();
            builder.Append("namespace ").Append(GeneratedNamespace).AppendLine();
            builder.AppendLine("{");
            builder.AppendLine("    /// <summary>");
            builder.AppendLine("    /// 数据绑定访问器的自动注册入口。");
            builder.AppendLine("    /// </summary>");
            builder.Append("    internal static class ").Append(GeneratedClassName).AppendLine();
            builder.AppendLine("    {");
            // 框架型目标由 BCL 提供特性，程序集加载时直接注册；其他目标由调用方显式调用 Initialize。
            if (hasModuleInitializer)
            {
                builder.AppendLine("        /// <summary>");
                builder.AppendLine("        /// 在程序集加载时注册本程序集内全部数据模型的属性访问器、属性元数据与转换器（模块初始化器由运行时保证只执行一次）。");
                builder.AppendLine("        /// </summary>");
                builder.AppendLine("        [global::System.Runtime.CompilerServices.ModuleInitializer]");
            }
            else
            {
                builder.AppendLine("        /// <summary>");
                builder.AppendLine("        /// 注册本程序集内全部数据模型的属性访问器、属性元数据与转换器。");
                builder.AppendLine("        /// 目标框架未提供模块初始化器特性，因此需要由调用方显式调用本方法。");
                builder.AppendLine("        /// </summary>");
            }
            builder.AppendLine("        internal static void Initialize()");
            builder.AppendLine("        {");

            for (int i = 0; i < candidates.Count; i++)
            {
                INamedTypeSymbol type = candidates[i];
                List<BindableProperty> properties = CollectBindableProperties(type);

                if (properties.Count == 0)
                {
                    continue;
                }

                AppendRegistrations(builder, type, properties);

                if (hasFactoryApi && CanGenerateFactory(type))
                {
                    AppendFactoryRegistration(builder, type);
                }

                if (hasPropertyMetadataApi)
                {
                    AppendPropertyMetadata(builder, type, properties, hasWritableMetadataApi);
                }
            }

            if (hasConverterApi)
            {
                AppendConverterRegistrations(builder, converters, hasPropertyConverterApi);
            }

            if (hasDependencyPropertyApi)
            {
                AppendDependencyPropertyRegistrations(builder, dependencyProperties);
            }

            builder.AppendLine("        }");
            builder.AppendLine("    }");
            builder.AppendLine("}");

            return builder.ToString();
        }

        private static bool CanGenerateFactory(INamedTypeSymbol type)
        {
            if (type.TypeKind != TypeKind.Class
                || !type.IsReferenceType
                || type.IsAbstract
                || type.IsStatic)
            {
                return false;
            }

            // required 成员须在对象初始化器中赋值，无参工厂给不出它们的值。
            for (INamedTypeSymbol? current = type; current is not null; current = current.BaseType)
            {
                if (current.GetMembers().Any(member => member is IPropertySymbol { IsRequired: true } or IFieldSymbol { IsRequired: true }))
                {
                    return false;
                }
            }

            foreach (IMethodSymbol constructor in type.InstanceConstructors)
            {
                if (constructor.Parameters.Length == 0
                    && constructor.DeclaredAccessibility == Accessibility.Public)
                {
                    return true;
                }
            }

            return false;
        }

        private static void AppendFactoryRegistration(StringBuilder builder, INamedTypeSymbol type)
        {
            string qualifiedTypeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            builder.Append("            // 数据项工厂：").AppendLine(type.ToDisplayString());
            builder.Append("            global::Torlerel.Core.Binding.PropertyAccessorRegistry.RegisterFactory<")
                .Append(qualifiedTypeName).AppendLine(">(");
            builder.Append("                static () => new ").Append(qualifiedTypeName).AppendLine("());");
        }

        private static void AppendPropertyMetadata(StringBuilder builder, INamedTypeSymbol type, List<BindableProperty> properties, bool hasWritableMetadataApi)
        {
            string qualifiedTypeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            builder.Append("            // 属性元数据表：").AppendLine(type.ToDisplayString());
            builder.Append("            global::Torlerel.Core.Binding.PropertyAccessorRegistry.RegisterPropertyMetadata(")
                .AppendLine();
            builder.Append("                typeof(").Append(qualifiedTypeName).AppendLine("),");
            builder.AppendLine("                new global::Torlerel.Core.Binding.PropertyAccessorRegistry.PropertyMetadataEntry[]");
            builder.AppendLine("                {");

            for (int i = 0; i < properties.Count; i++)
            {
                BindableProperty property = properties[i];
                builder.Append("                    new global::Torlerel.Core.Binding.PropertyAccessorRegistry.PropertyMetadataEntry(")
                    .Append(SymbolDisplay.FormatLiteral(property.Name, true))
                    .Append(", typeof(").Append(property.TypeName).Append(')');

                if (hasWritableMetadataApi)
                {
                    builder.Append(", ").Append(property.HasPublicSetter ? "true" : "false");
                }

                builder.AppendLine("),");
            }

            builder.AppendLine("                });");
        }

        private static void AppendConverterRegistrations(StringBuilder builder, List<ConverterRegistration> converters, bool hasPropertyConverterApi)
        {
            for (int i = 0; i < converters.Count; i++)
            {
                ConverterRegistration converter = converters[i];

                if (converter.PropertyName is null)
                {
                    builder.Append("            // 类型级转换器：").AppendLine(converter.TargetTypeName);
                    builder.Append("            global::Torlerel.Core.Binding.PropertyAccessorRegistry.RegisterConverter(typeof(")
                        .Append(converter.TargetTypeName).Append("), static () => new ")
                        .Append(converter.ConverterTypeName).AppendLine("());");
                }
                else if (hasPropertyConverterApi)
                {
                    builder.Append("            // 属性级转换器：").Append(converter.TargetTypeName).Append('.').AppendLine(converter.PropertyName);
                    builder.Append("            global::Torlerel.Core.Binding.PropertyAccessorRegistry.RegisterConverter(typeof(")
                        .Append(converter.TargetTypeName).Append("), ")
                        .Append(SymbolDisplay.FormatLiteral(converter.PropertyName!, true)).Append(", static () => new ")
                        .Append(converter.ConverterTypeName).AppendLine("());");
                }
            }
        }

        private static void AppendDependencyPropertyRegistrations(StringBuilder builder, List<DependencyPropertyRegistration> dependencyProperties)
        {
            for (int i = 0; i < dependencyProperties.Count; i++)
            {
                DependencyPropertyRegistration dependencyProperty = dependencyProperties[i];
                builder.Append("            // 依赖属性字段：").Append(dependencyProperty.OwnerTypeName).Append('.').AppendLine(dependencyProperty.FieldName);
                builder.Append("            global::Torlerel.Core.Binding.PropertyAccessorRegistry.RegisterDependencyProperty(typeof(")
                    .Append(dependencyProperty.OwnerTypeName).Append("), ")
                    .Append(SymbolDisplay.FormatLiteral(dependencyProperty.FieldName, true))
                    .Append(", static () => ")
                    .Append(dependencyProperty.OwnerTypeName).Append('.').Append(dependencyProperty.FieldName).AppendLine(");");
            }
        }

        private static List<DependencyPropertyRegistration> CollectDependencyPropertyRegistrations(INamespaceSymbol namespaceSymbol, INamedTypeSymbol dependencyPropertyType)
        {
            var result = new List<DependencyPropertyRegistration>();
            CollectDependencyPropertyRegistrationsFromNamespace(namespaceSymbol, dependencyPropertyType, result);
            return result;
        }

        private static void CollectDependencyPropertyRegistrationsFromNamespace(INamespaceSymbol namespaceSymbol, INamedTypeSymbol dependencyPropertyType, List<DependencyPropertyRegistration> result)
        {
            foreach (ISymbol member in namespaceSymbol.GetMembers())
            {
                if (member is INamespaceSymbol nested)
                {
                    CollectDependencyPropertyRegistrationsFromNamespace(nested, dependencyPropertyType, result);
                }
                else if (member is INamedTypeSymbol type)
                {
                    CollectDependencyPropertyRegistrationsFromType(type, dependencyPropertyType, result);
                }
            }
        }

        private static void CollectDependencyPropertyRegistrationsFromType(INamedTypeSymbol type, INamedTypeSymbol dependencyPropertyType, List<DependencyPropertyRegistration> result)
        {
            bool isAccessible = IsAccessibleInAssembly(type.DeclaredAccessibility);

            for (INamedTypeSymbol? current = type; current is not null; current = current.ContainingType)
            {
                if (current.TypeParameters.Length > 0 || !IsAccessibleInAssembly(current.DeclaredAccessibility))
                {
                    isAccessible = false;
                    break;
                }
            }

            if (isAccessible)
            {
                string ownerTypeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

                foreach (ISymbol member in type.GetMembers())
                {
                    if (member is IFieldSymbol field
                        && field.IsStatic
                        && field.IsReadOnly
                        && field.DeclaredAccessibility == Accessibility.Public
                        && SymbolEqualityComparer.Default.Equals(field.Type, dependencyPropertyType))
                    {
                        result.Add(new DependencyPropertyRegistration(ownerTypeName, field.Name));
                    }
                }
            }

            foreach (INamedTypeSymbol nested in type.GetTypeMembers())
            {
                CollectDependencyPropertyRegistrationsFromType(nested, dependencyPropertyType, result);
            }
        }

        private static List<ConverterRegistration> CollectConverterRegistrations(INamespaceSymbol namespaceSymbol, INamedTypeSymbol typeConverterAttribute)
        {
            var result = new List<ConverterRegistration>();
            CollectConverterRegistrationsFromNamespace(namespaceSymbol, typeConverterAttribute, result);
            return result;
        }

        private static void CollectConverterRegistrationsFromNamespace(INamespaceSymbol namespaceSymbol, INamedTypeSymbol typeConverterAttribute, List<ConverterRegistration> result)
        {
            foreach (ISymbol member in namespaceSymbol.GetMembers())
            {
                if (member is INamespaceSymbol nested)
                {
                    CollectConverterRegistrationsFromNamespace(nested, typeConverterAttribute, result);
                }
                else if (member is INamedTypeSymbol type)
                {
                    CollectConverterRegistrationsFromType(type, typeConverterAttribute, result);
                }
            }
        }

        private static void CollectConverterRegistrationsFromType(INamedTypeSymbol type, INamedTypeSymbol typeConverterAttribute, List<ConverterRegistration> result)
        {
            string? converterTypeName = GetConverterTypeName(type.GetAttributes(), typeConverterAttribute);

            if (converterTypeName is not null && IsUsablePropertyType(type))
            {
                result.Add(new ConverterRegistration(
                    type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
                    null,
                    converterTypeName));
            }

            foreach (ISymbol member in type.GetMembers())
            {
                if (!(member is IPropertySymbol property)
                    || property.IsStatic
                    || property.IsIndexer
                    || property.Parameters.Length > 0
                    || property.DeclaredAccessibility != Accessibility.Public
                    || !IsUsablePropertyType(property.Type))
                {
                    continue;
                }

                converterTypeName = GetConverterTypeName(property.GetAttributes(), typeConverterAttribute);
                if (converterTypeName is not null)
                {
                    result.Add(new ConverterRegistration(
                        property.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
                        property.Name,
                        converterTypeName));
                }
            }

            foreach (INamedTypeSymbol nested in type.GetTypeMembers())
            {
                CollectConverterRegistrationsFromType(nested, typeConverterAttribute, result);
            }
        }

        private static string? GetConverterTypeName(ImmutableArray<AttributeData> attributes, INamedTypeSymbol typeConverterAttribute)
        {
            foreach (AttributeData attribute in attributes)
            {
                if (!SymbolEqualityComparer.Default.Equals(attribute.AttributeClass, typeConverterAttribute)
                    || attribute.ConstructorArguments.Length != 1)
                {
                    continue;
                }

                TypedConstant argument = attribute.ConstructorArguments[0];
                if (argument.Kind == TypedConstantKind.Type
                    && argument.Value is INamedTypeSymbol converterType
                    && IsAccessibleInAssembly(converterType.DeclaredAccessibility))
                {
                    return converterType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                }
            }

            return null;
        }

        private static void AppendRegistrations(StringBuilder builder, INamedTypeSymbol type, List<BindableProperty> properties)
        {
            string qualifiedTypeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

            builder.Append("            // ").AppendLine(type.ToDisplayString());

            for (int i = 0; i < properties.Count; i++)
            {
                BindableProperty property = properties[i];
                string valueAccessor = "instance." + EscapeIdentifier(property.Name);

                builder.Append("            global::Torlerel.Core.Binding.PropertyAccessorRegistry.Register<")
                    .Append(qualifiedTypeName).AppendLine(">(");

                builder.Append("                ").Append(SymbolDisplay.FormatLiteral(property.Name, true))
                    .AppendLine(",");

                builder.Append("                static (").Append(qualifiedTypeName).Append(" instance) => (object?)(")
                    .Append(valueAccessor).AppendLine("),");

                if (property.HasPublicSetter)
                {
                    builder.Append("                static (").Append(qualifiedTypeName).Append(" instance, object? value) => ")
                        .Append(valueAccessor).Append(" = (").Append(property.TypeName).Append(")value!);");
                    builder.AppendLine();
                }
                else
                {
                    builder.AppendLine("                null);");
                }
            }
        }

        // 与关键字或上下文关键字同名的属性名需加 @ 转义。
        private static string EscapeIdentifier(string name)
        {
            return SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None
                || SyntaxFacts.GetContextualKeywordKind(name) != SyntaxKind.None
                ? "@" + name
                : name;
        }

        // ------------------------------------------------------------
        // 候选属性的编译期形态。
        // ------------------------------------------------------------
        private readonly struct BindableProperty
        {
            internal BindableProperty(string name, string typeName, bool hasPublicSetter)
            {
                Name = name;
                TypeName = typeName;
                HasPublicSetter = hasPublicSetter;
            }

            internal string Name { get; }

            internal string TypeName { get; }

            internal bool HasPublicSetter { get; }
        }

        private readonly struct ConverterRegistration
        {
            internal ConverterRegistration(string targetTypeName, string? propertyName, string converterTypeName)
            {
                TargetTypeName = targetTypeName;
                PropertyName = propertyName;
                ConverterTypeName = converterTypeName;
            }

            internal string TargetTypeName { get; }

            internal string? PropertyName { get; }

            internal string ConverterTypeName { get; }
        }

        private readonly struct DependencyPropertyRegistration
        {
            internal DependencyPropertyRegistration(string ownerTypeName, string fieldName)
            {
                OwnerTypeName = ownerTypeName;
                FieldName = fieldName;
            }

            internal string OwnerTypeName { get; }

            internal string FieldName { get; }
        }
    }
}
