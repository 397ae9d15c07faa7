using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace Torlerel.Xaml.SourceGenerator
{
    /// <summary>
    /// 脚本对象源生成器：在编译期为「被 <c>WebView.RegisterScriptableObject&lt;T&gt;</c> 注册的类型」
    /// 与「标注 <c>[Scriptable]</c> 的类型」生成方法描述符，避免运行期反射在 NativeAOT 下失效。
    /// </summary>
    /// <remarks>
    /// 生成内容还包含逐类型的 JSON 读写方法：NativeAOT 未开启 JsonSerializer 反射模式时，
    /// 任何依赖运行期编译代码的 System.Text.Json 用法都会抛错，因此所有编解码都在编译期展开，
    /// 运行期只做纯数据访问（例如 JsonNode 树的遍历）。
    /// </remarks>
    [Generator]
    public sealed class ScriptableGenerator : IIncrementalGenerator
    {
        private const string ScriptableAttributeMetadataName = "Torlerel.Core.Scripting.ScriptableAttribute";
        private const string WebViewMetadataName = "Torlerel.Controls.WebView";
        private const string RegisterMethodName = "RegisterScriptableObject";
        private const string RegistryTypeMetadataName = "Torlerel.Core.Scripting.ScriptableTypeRegistry";
        private const string CodecTypeName = "global::Torlerel.Core.Scripting.ScriptableJsonCodec";
        private const string JsonNodeTypeName = "global::System.Text.Json.Nodes.JsonNode";
        private const string JsonObjectTypeName = "global::System.Text.Json.Nodes.JsonObject";
        private const string JsonArrayTypeName = "global::System.Text.Json.Nodes.JsonArray";
        private const string JsonValueTypeName = "global::System.Text.Json.Nodes.JsonValue";
        private const string GeneratedNamespace = "Torlerel.Core.Scripting.Generated";
        private const string GeneratedClassName = "TorlerelScriptableObjects";
        private const string GeneratedHintName = GeneratedClassName + ".g.cs";

        private static readonly DiagnosticDescriptor RegisterTargetNotStaticRule = new DiagnosticDescriptor(
            "TORLEREL0002",
            title: "脚本对象注册的类型无法在编译期确定",
            messageFormat: "RegisterScriptableObject 的类型实参无法在编译期确定（{0}）：AOT 形态下该类型的方法描述符无法登记，页面调用会失败。请传入具体类型的变量或显式指定泛型实参，或为该类型标注 [Torlerel.Scriptable]。",
            category: "Torlerel.Scriptable",
            defaultSeverity: DiagnosticSeverity.Warning,
            isEnabledByDefault: true);

        /// <inheritdoc />
        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            context.RegisterSourceOutput(
                context.CompilationProvider,
                static (productionContext, compilation) => Execute(productionContext, compilation));
        }

        private static void Execute(SourceProductionContext context, Compilation compilation)
        {
            try
            {
                INamedTypeSymbol? scriptableAttribute = compilation.GetTypeByMetadataName(ScriptableAttributeMetadataName);

                // 编译图中看不到注册集合时无需生成。
                if (compilation.GetTypeByMetadataName(RegistryTypeMetadataName) is null)
                {
                    return;
                }

                INamedTypeSymbol? webViewType = compilation.GetTypeByMetadataName(WebViewMetadataName);
                List<INamedTypeSymbol> targets = new List<INamedTypeSymbol>();

                // 1) 扫描全部语法树中对 RegisterScriptableObject<T> 的调用，收集实参类型。
                CollectRegisterCallTargets(context, compilation, webViewType, targets);

                // 2) 收集标注了 [Scriptable] 的类型表示「始终登记」。
                if (scriptableAttribute is not null)
                {
                    CollectScriptableTypes(compilation.Assembly.GlobalNamespace, scriptableAttribute, targets);
                }

                if (targets.Count == 0)
                {
                    return;
                }

                HashSet<INamedTypeSymbol> seen = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);
                List<INamedTypeSymbol> registered = new List<INamedTypeSymbol>(targets.Count);
                for (int i = 0; i < targets.Count; i++)
                {
                    if (seen.Add(targets[i]))
                    {
                        registered.Add(targets[i]);
                    }
                }

                string source = BuildSource(registered);
                context.AddSource(GeneratedHintName, SourceText.From(source, Encoding.UTF8));
            }
            catch (Exception)
            {
                // 生成器绝不能让编译崩溃；失败时静默跳过。
            }
        }

        private static void CollectRegisterCallTargets(
            SourceProductionContext context,
            Compilation compilation,
            INamedTypeSymbol? webViewType,
            List<INamedTypeSymbol> result)
        {
            if (webViewType is null)
            {
                return;
            }

            foreach (SyntaxTree tree in compilation.SyntaxTrees)
            {
                SyntaxNode root;
                try
                {
                    root = tree.GetRoot();
                }
                catch (Exception)
                {
                    continue;
                }

                SemanticModel? model = null;
                foreach (SyntaxNode node in root.DescendantNodes())
                {
                    if (node is not InvocationExpressionSyntax invocation)
                    {
                        continue;
                    }

                    SimpleNameSyntax? name = invocation.Expression switch
                    {
                        MemberAccessExpressionSyntax memberAccess => memberAccess.Name,
                        SimpleNameSyntax simple => simple,
                        _ => null
                    };
                    if (name is null || !string.Equals(name.Identifier.ValueText, RegisterMethodName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    model ??= compilation.GetSemanticModel(tree);
                    SymbolInfo info = model.GetSymbolInfo(invocation);
                    if (info.Symbol is not IMethodSymbol method || !method.IsGenericMethod)
                    {
                        continue;
                    }

                    // 仅识别 WebView.RegisterScriptableObject<T> 这一唯一的类型参数注册 API。
                    if (method.TypeArguments.Length != 1
                        || !string.Equals(method.Name, RegisterMethodName, StringComparison.Ordinal)
                        || !IsWebViewOrDerived(method.ContainingType, webViewType))
                    {
                        continue;
                    }

                    if (method.TypeArguments[0] is INamedTypeSymbol named && IsWritableType(named))
                    {
                        result.Add(named);
                    }
                    else
                    {
                        // 类型实参无法静态确定（泛型参数等）：该类型的方法描述符无法在编译期登记，
                        // 该类型的脚本互操作在 AOT 形态下不可用。这里把原本的静默失败变成一条构建期诊断。
                        context.ReportDiagnostic(Diagnostic.Create(
                            RegisterTargetNotStaticRule,
                            invocation.GetLocation(),
                            method.TypeArguments[0].ToDisplayString()));
                    }
                }
            }
        }

        private static bool IsWebViewOrDerived(INamedTypeSymbol candidate, INamedTypeSymbol webViewType)
        {
            for (INamedTypeSymbol? current = candidate; current is not null; current = current.BaseType)
            {
                if (SymbolEqualityComparer.Default.Equals(current, webViewType))
                {
                    return true;
                }
            }
            return false;
        }

        private static void CollectScriptableTypes(
            INamespaceSymbol namespaceSymbol,
            INamedTypeSymbol scriptableAttribute,
            List<INamedTypeSymbol> result)
        {
            foreach (ISymbol member in namespaceSymbol.GetMembers())
            {
                if (member is INamespaceSymbol child)
                {
                    CollectScriptableTypes(child, scriptableAttribute, result);
                    continue;
                }

                if (member is INamedTypeSymbol type)
                {
                    CollectScriptableTypesFromType(type, scriptableAttribute, result);
                }
            }
        }

        private static void CollectScriptableTypesFromType(
            INamedTypeSymbol type,
            INamedTypeSymbol scriptableAttribute,
            List<INamedTypeSymbol> result)
        {
            if (HasScriptableAttribute(type, scriptableAttribute) && IsWritableType(type))
            {
                result.Add(type);
            }

            foreach (INamedTypeSymbol nested in type.GetTypeMembers())
            {
                CollectScriptableTypesFromType(nested, scriptableAttribute, result);
            }
        }

        private static bool HasScriptableAttribute(INamedTypeSymbol type, INamedTypeSymbol scriptableAttribute)
        {
            // 标注在基类上时，派生类型同样登记。
            for (INamedTypeSymbol? current = type; current is not null; current = current.BaseType)
            {
                foreach (AttributeData data in current.GetAttributes())
                {
                    if (SymbolEqualityComparer.Default.Equals(data.AttributeClass, scriptableAttribute))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsWritableType(INamedTypeSymbol type)
        {
            if (type.IsStatic || type.TypeKind == TypeKind.Interface)
            {
                return false;
            }

            for (INamedTypeSymbol? current = type; current is not null; current = current.ContainingType)
            {
                if (current.TypeParameters.Length > 0 || !IsAccessibleInAssembly(current.DeclaredAccessibility))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsAccessibleInAssembly(Accessibility accessibility)
        {
            return accessibility == Accessibility.Public
                || accessibility == Accessibility.Internal
                || accessibility == Accessibility.ProtectedOrInternal;
        }

        private static string BuildSource(List<INamedTypeSymbol> targets)
        {
            StringBuilder builder = new StringBuilder(32 * 1024);
            builder.AppendLine("// <auto-generated/>");
            builder.AppendLine("// 本文件由 Torlerel 脚本对象源生成器产出：为「被 WebView.RegisterScriptableObject<T> 注册的类型」");
            builder.AppendLine("// 与「标注 [Torlerel.Scriptable] 的类型」注册方法描述符，并提供逐类型的 JSON 读写方法");
            builder.AppendLine("// （替代 NativeAOT 下不可用的运行期反射与 JsonSerializer）。");
            builder.AppendLine("// 请勿手工修改——任何手工改动都会在下次编译时被覆盖。");
            builder.AppendLine("#nullable disable");
            builder.AppendLine();
            builder.Append("namespace ").Append(GeneratedNamespace).AppendLine();
            builder.AppendLine("{");
            builder.AppendLine("    /// <summary>脚本对象描述符与 JSON 映射的自动注册入口。</summary>");
            builder.Append("    internal static class ").Append(GeneratedClassName).AppendLine();
            builder.AppendLine("    {");
            builder.AppendLine("        /// <summary>在程序集加载时注册全部脚本对象类型的方法描述符。</summary>");
            builder.AppendLine("        [global::System.Runtime.CompilerServices.ModuleInitializer]");
            builder.AppendLine("        internal static void Initialize()");
            builder.AppendLine("        {");

            MappingContext mapping = new MappingContext();
            for (int i = 0; i < targets.Count; i++)
            {
                AppendTypeRegistration(builder, mapping, targets[i]);
            }

            builder.AppendLine("        }");

            mapping.Flush();
            builder.Append(mapping.GetMethodSource());

            builder.AppendLine("    }");
            builder.AppendLine("}");
            return builder.ToString();
        }

        private static void AppendTypeRegistration(StringBuilder builder, MappingContext mapping, INamedTypeSymbol type)
        {
            string fullName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            List<IMethodSymbol> methods = CollectPublicMethods(type);
            if (methods.Count == 0)
            {
                return;
            }

            builder.Append("            // 脚本对象：").AppendLine(type.ToDisplayString());
            builder.Append("            global::Torlerel.Core.Scripting.ScriptableTypeRegistry.Register(typeof(").Append(fullName).AppendLine("),");
            builder.AppendLine("                new global::Torlerel.Core.Scripting.ScriptableMethodDescriptor[]");
            builder.AppendLine("                {");
            for (int i = 0; i < methods.Count; i++)
            {
                IMethodSymbol method = methods[i];
                string invokeName = mapping.RegisterInvokeMethod(type, method, i);
                builder.Append("                    new global::Torlerel.Core.Scripting.ScriptableMethodDescriptor(")
                    .Append(SymbolDisplay.FormatLiteral(method.Name, true)).Append(", ")
                    .Append(method.Parameters.Length.ToString(CultureInfo.InvariantCulture)).Append(", ")
                    .Append(invokeName).AppendLine("),");
            }
            builder.AppendLine("                });");
        }

        /// <summary>
        /// 收集可调用的公开实例方法。
        /// </summary>
        /// <remarks>
        /// 任何 out/ref/params 形参都会令该方法整体不可登记。基类声明的方法同样登记，被重写的只取最派生的一份。
        /// </remarks>
        private static List<IMethodSymbol> CollectPublicMethods(INamedTypeSymbol type)
        {
            List<IMethodSymbol> result = new List<IMethodSymbol>();
            HashSet<IMethodSymbol> overridden = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
            foreach (ISymbol member in GetMembersWithBases(type))
            {
                if (member is not IMethodSymbol method)
                {
                    continue;
                }

                if (method.OverriddenMethod is not null)
                {
                    overridden.Add(method.OverriddenMethod);
                }

                if (overridden.Contains(method)
                    || method.IsStatic
                    || method.MethodKind != MethodKind.Ordinary
                    || method.DeclaredAccessibility != Accessibility.Public
                    || method.IsGenericMethod
                    || method.ReturnsByRef
                    || method.ReturnsByRefReadonly)
                {
                    continue;
                }

                bool usesUnsupportedParameter = false;
                foreach (IParameterSymbol parameter in method.Parameters)
                {
                    if (parameter.RefKind != RefKind.None || parameter.IsParams)
                    {
                        usesUnsupportedParameter = true;
                        break;
                    }
                }

                if (usesUnsupportedParameter)
                {
                    continue;
                }

                result.Add(method);
            }

            return result;
        }

        /// <summary>类型自身及其基类（System.Object、System.ValueType 除外）声明的成员，派生类在前。</summary>
        private static IEnumerable<ISymbol> GetMembersWithBases(ITypeSymbol type)
        {
            for (ITypeSymbol? current = type;
                current is not null && current.SpecialType != SpecialType.System_Object && current.SpecialType != SpecialType.System_ValueType;
                current = current.BaseType)
            {
                foreach (ISymbol member in current.GetMembers())
                {
                    yield return member;
                }
            }
        }

        /// <summary>收集类型 JSON 映射所需的去重上下文。</summary>
        private sealed class MappingContext
        {
            private readonly Dictionary<ITypeSymbol, string> _suffixes = new Dictionary<ITypeSymbol, string>(SymbolEqualityComparer.Default);
            private readonly Queue<ITypeSymbol> _pending = new Queue<ITypeSymbol>();
            private readonly StringBuilder _methods = new StringBuilder(32 * 1024);

            /// <summary>生成并登记一个把「参数数组」转为「返回结果」的调用体方法名。</summary>
            internal string RegisterInvokeMethod(INamedTypeSymbol ownerType, IMethodSymbol method, int index)
            {
                string methodName = "Invoke_" + Sanitize(ownerType) + "_" + index.ToString(CultureInfo.InvariantCulture);
                string ownerDisplay = ownerType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

                _methods.Append("        private static async global::System.Threading.Tasks.Task<").Append(JsonNodeTypeName).AppendLine("> " + methodName + "(object target, global::System.Text.Json.Nodes.JsonArray args)");
                _methods.AppendLine("        {");
                _methods.Append("            var instance = (").Append(ownerDisplay).AppendLine(")target;");

                // 准备形参。
                for (int i = 0; i < method.Parameters.Length; i++)
                {
                    _methods.Append("            var arg").Append(i.ToString(CultureInfo.InvariantCulture)).Append(" = (args != null && args.Count > ").Append(i.ToString(CultureInfo.InvariantCulture)).Append(") ? args[").Append(i.ToString(CultureInfo.InvariantCulture)).AppendLine("] : null;");
                }

                string argumentList = BuildArgumentList(method);
                string returnKind = GetAsyncReturnKind(method.ReturnType, out ITypeSymbol? resultType);

                if (returnKind == "void")
                {
                    _methods.Append("            instance.").Append(method.Name).Append('(').Append(argumentList).AppendLine(");");
                    _methods.AppendLine("            return null;");
                }
                else if (returnKind == "task")
                {
                    _methods.Append("            await instance.").Append(method.Name).Append('(').Append(argumentList).AppendLine(").ConfigureAwait(false);");
                    _methods.AppendLine("            return null;");
                }
                else if (returnKind == "taskResult" && !(resultType is null))
                {
                    _methods.Append("            var result = await instance.").Append(method.Name).Append('(').Append(argumentList).AppendLine(").ConfigureAwait(false);");
                    _methods.Append("            return ").Append(GetWriteMethod(resultType!)).AppendLine("(result);");
                }
                else
                {
                    ITypeSymbol returnType = method.ReturnType;
                    _methods.Append("            var result = instance.").Append(method.Name).Append('(').Append(argumentList).AppendLine(");");
                    _methods.Append("            return ").Append(GetWriteMethod(returnType)).AppendLine("(result);");
                }

                _methods.AppendLine("        }");
                return methodName;
            }

            /// <summary>按参数类型把入参节点解码为对应的读方法调用链，编译期展开。</summary>
            private string BuildArgumentList(IMethodSymbol method)
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < method.Parameters.Length; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(GetReadMethod(method.Parameters[i].Type)).Append("(arg").Append(i.ToString(CultureInfo.InvariantCulture)).Append(')');
                }
                return builder.ToString();
            }

            private static string GetAsyncReturnKind(ITypeSymbol returnType, out ITypeSymbol? resultType)
            {
                resultType = null;
                if (returnType.SpecialType == SpecialType.System_Void)
                {
                    return "void";
                }

                if (returnType is INamedTypeSymbol named && named.IsGenericType)
                {
                    INamedTypeSymbol original = named.OriginalDefinition;
                    if (string.Equals(original.ContainingNamespace.ToDisplayString(), "System.Threading.Tasks", StringComparison.Ordinal))
                    {
                        if ((string.Equals(original.Name, "Task", StringComparison.Ordinal)
                            || string.Equals(original.Name, "ValueTask", StringComparison.Ordinal))
                            && named.TypeArguments.Length == 1)
                        {
                            resultType = named.TypeArguments[0];
                            return "taskResult";
                        }
                    }
                }

                if (returnType is INamedTypeSymbol namedTask && !namedTask.IsGenericType)
                {
                    INamedTypeSymbol original = namedTask.OriginalDefinition;
                    if (string.Equals(original.ContainingNamespace.ToDisplayString(), "System.Threading.Tasks", StringComparison.Ordinal)
                        && (string.Equals(original.Name, "Task", StringComparison.Ordinal)
                            || string.Equals(original.Name, "ValueTask", StringComparison.Ordinal)))
                    {
                        return "task";
                    }
                }

                return "sync";
            }

            /// <summary>输出所有尚未写出方法体的类型的读写方法。</summary>
            internal void Flush()
            {
                while (_pending.Count > 0)
                {
                    ITypeSymbol type = _pending.Dequeue();
                    AppendTypeMethods(type);
                }
            }

            /// <summary>返回类型的「写出为 JSON 节点」方法名。</summary>
            internal string GetWriteMethod(ITypeSymbol type)
            {
                EnsureRegistered(type);
                return "Write_" + _suffixes[type];
            }

            /// <summary>返回类型的「由 JSON 节点读入」方法名。</summary>
            internal string GetReadMethod(ITypeSymbol type)
            {
                EnsureRegistered(type);
                return "Read_" + _suffixes[type];
            }

            /// <summary>获取已生成的全部映射方法的 C# 源码。</summary>
            internal string GetMethodSource()
            {
                return _methods.ToString();
            }

            private void EnsureRegistered(ITypeSymbol type)
            {
                if (_suffixes.ContainsKey(type))
                {
                    return;
                }
                _suffixes[type] = Sanitize(type) + "_" + _suffixes.Count.ToString(CultureInfo.InvariantCulture);
                _pending.Enqueue(type);
            }

            private void AppendTypeMethods(ITypeSymbol type)
            {
                string suffix = _suffixes[type];
                string typeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                bool isValueType = type.IsValueType;

                _methods.Append("        /// <summary>把 ").Append(typeName).AppendLine(" 写出为 JSON 节点。</summary>");
                _methods.Append("        private static ").Append(JsonNodeTypeName).Append(" Write_").Append(suffix).Append('(').Append(typeName).AppendLine(" value)");
                _methods.AppendLine("        {");
                AppendWriteBody(type, isValueType, typeName);
                _methods.AppendLine("        }");

                _methods.Append("        /// <summary>从 JSON 节点读入 ").Append(typeName).AppendLine("。</summary>");
                _methods.Append("        private static ").Append(typeName).Append(" Read_").Append(suffix).Append('(').Append(JsonNodeTypeName).AppendLine(" node)");
                _methods.AppendLine("        {");
                AppendReadBody(type, typeName);
                _methods.AppendLine("        }");
            }

            private void AppendWriteBody(ITypeSymbol type, bool isValueType, string typeName)
            {
                if (!isValueType)
                {
                    _methods.AppendLine("            if (value == null) return null;");
                }

                // JsonNode 族：直接返回树，无需拷贝。
                if (IsJsonNodeFamily(type))
                {
                    _methods.AppendLine("            return value;");
                    return;
                }

                // System.Object：仅当其本身是 JsonNode 时写出，否则为 null。
                if (type.SpecialType == SpecialType.System_Object)
                {
                    _methods.AppendLine("            return value as global::System.Text.Json.Nodes.JsonNode;");
                    return;
                }

                if (TryGetNullableUnderlying(type, out ITypeSymbol? nullableUnderlying) && !(nullableUnderlying is null))
                {
                    _methods.Append("            return value.HasValue ? ").Append(GetWriteMethod(nullableUnderlying)).AppendLine("(value.Value) : null;");
                    return;
                }

                if (TryGetScalarWrite(type, out string? scalarExpression) && !(scalarExpression is null))
                {
                    _methods.Append("            return ").Append(scalarExpression).AppendLine(";");
                    return;
                }

                // 枚举按数值写出。
                if (type.TypeKind == TypeKind.Enum)
                {
                    _methods.Append("            return ").Append(JsonValueTypeName).AppendLine(".Create((long)value);");
                    return;
                }

                // 一维数组逐元素写出。
                if (type is IArrayTypeSymbol array && array.Rank == 1)
                {
                    _methods.AppendLine("            var arr = new global::System.Text.Json.Nodes.JsonArray();");
                    _methods.AppendLine("            for (int i = 0; i < value.Length; i++)");
                    _methods.AppendLine("            {");
                    _methods.Append("                arr.Add(").Append(GetWriteMethod(array.ElementType)).AppendLine("(value[i]));");
                    _methods.AppendLine("            }");
                    _methods.AppendLine("            return arr;");
                    return;
                }

                if (TryGetDictionaryTypes(type, out _, out ITypeSymbol? dictionaryValueType) && !(dictionaryValueType is null))
                {
                    _methods.AppendLine("            var obj = new global::System.Text.Json.Nodes.JsonObject();");
                    _methods.AppendLine("            foreach (var pair in value)");
                    _methods.AppendLine("            {");
                    _methods.Append("                obj[global::System.Convert.ToString(pair.Key, global::System.Globalization.CultureInfo.InvariantCulture)] = ").Append(GetWriteMethod(dictionaryValueType)).AppendLine("(pair.Value);");
                    _methods.AppendLine("            }");
                    _methods.AppendLine("            return obj;");
                    return;
                }

                if (TryGetEnumerableElementType(type, out ITypeSymbol? elementType) && !(elementType is null))
                {
                    _methods.AppendLine("            var arr = new global::System.Text.Json.Nodes.JsonArray();");
                    _methods.AppendLine("            foreach (var item in value)");
                    _methods.AppendLine("            {");
                    _methods.Append("                arr.Add(").Append(GetWriteMethod(elementType)).AppendLine("(item));");
                    _methods.AppendLine("            }");
                    _methods.AppendLine("            return arr;");
                    return;
                }

                // 类与结构体：写出声明的公开属性。
                if (type.TypeKind == TypeKind.Class || type.TypeKind == TypeKind.Struct)
                {
                    List<IPropertySymbol> writableProperties = CollectSettableOrReadableProperties(type, requireSetter: false);
                    if (writableProperties.Count > 0)
                    {
                        _methods.AppendLine("            var obj = new global::System.Text.Json.Nodes.JsonObject();");
                        for (int i = 0; i < writableProperties.Count; i++)
                        {
                            IPropertySymbol property = writableProperties[i];
                            _methods.Append("            obj[").Append(SymbolDisplay.FormatLiteral(property.Name, true)).Append("] = ")
                                .Append(GetWriteMethod(property.Type)).Append("(value.").Append(property.Name).AppendLine(");");
                        }
                        _methods.AppendLine("            return obj;");
                        return;
                    }
                }

                AppendUnsupportedWriteBody(typeName);
            }

            private void AppendReadBody(ITypeSymbol type, string typeName)
            {
                if (IsJsonNodeFamily(type))
                {
                    _methods.AppendLine("            return node;");
                    return;
                }

                if (type.SpecialType == SpecialType.System_Object)
                {
                    _methods.AppendLine("            return node;");
                    return;
                }

                if (TryGetNullableUnderlying(type, out ITypeSymbol? nullableUnderlying) && !(nullableUnderlying is null))
                {
                    _methods.Append("            return node == null ? default(").Append(typeName).Append(") : ").Append(GetReadMethod(nullableUnderlying)).AppendLine("(node);");
                    return;
                }

                if (TryGetScalarReader(type, out string? scalarReader) && !(scalarReader is null))
                {
                    _methods.Append("            return ").Append(scalarReader).AppendLine(";");
                    return;
                }

                if (type.TypeKind == TypeKind.Enum)
                {
                    _methods.Append("            return ").Append(CodecTypeName).Append(".ReadEnum<").Append(typeName).AppendLine(">(node);");
                    return;
                }

                // 一维数组按长度分配后逐元素读入。
                if (type is IArrayTypeSymbol array && array.Rank == 1)
                {
                    // 交错数组的长度写在最内层元素类型之后：元素为 int[] 时分配 new int[n][]。
                    ITypeSymbol innermost = array.ElementType;
                    string ranks = string.Empty;
                    while (innermost is IArrayTypeSymbol inner)
                    {
                        ranks += "[" + new string(',', inner.Rank - 1) + "]";
                        innermost = inner.ElementType;
                    }

                    _methods.Append("            var arr = ").Append(CodecTypeName).AppendLine(".ReadArray(node);");
                    _methods.Append("            var result = new ").Append(innermost.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat))
                        .Append("[arr.Count]").Append(ranks).AppendLine(";");
                    _methods.AppendLine("            for (int i = 0; i < arr.Count; i++)");
                    _methods.AppendLine("            {");
                    _methods.Append("                result[i] = ").Append(GetReadMethod(array.ElementType)).AppendLine("(arr[i]);");
                    _methods.AppendLine("            }");
                    _methods.AppendLine("            return result;");
                    return;
                }

                // 接口声明的字典读为 Dictionary，其余构造其自身类型：须可无参构造并有公开可写索引器，
                // 只读或不可变字典不支持读入。
                if (TryGetDictionaryTypes(type, out ITypeSymbol? dictionaryKeyType, out ITypeSymbol? dictionaryValueType)
                    && !(dictionaryKeyType is null)
                    && !(dictionaryValueType is null))
                {
                    if (type.TypeKind != TypeKind.Interface
                        && !(type is INamedTypeSymbol namedDictionary
                            && HasParameterlessConstructor(namedDictionary)
                            && new RoslynXamlTypeInfo(namedDictionary).HasPublicIndexer))
                    {
                        AppendUnsupportedReadBody(typeName);
                        return;
                    }

                    string keyReader = BuildDictionaryKeyReadExpression(dictionaryKeyType);
                    _methods.Append("            var obj = ").Append(CodecTypeName).AppendLine(".ReadObject(node);");
                    if (type.TypeKind == TypeKind.Interface)
                    {
                        _methods.Append("            var result = new global::System.Collections.Generic.Dictionary<")
                            .Append(dictionaryKeyType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)).Append(", ")
                            .Append(dictionaryValueType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)).AppendLine(">();");
                    }
                    else
                    {
                        _methods.Append("            var result = new ").Append(typeName).AppendLine("();");
                    }
                    _methods.AppendLine("            foreach (var pair in obj)");
                    _methods.AppendLine("            {");
                    _methods.Append("                result[").Append(keyReader).Append("] = ").Append(GetReadMethod(dictionaryValueType)).AppendLine("(pair.Value);");
                    _methods.AppendLine("            }");
                    _methods.AppendLine("            return result;");
                    return;
                }

                if (TryGetEnumerableElementType(type, out ITypeSymbol? elementType) && !(elementType is null))
                {
                    string elementDisplay = elementType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

                    // 接口声明的集合读为 List<T>（ISet / IReadOnlySet 读为 HashSet<T>）；具体集合须可无参构造并实现 ICollection<T>，否则不支持。
                    bool readAsList = type.TypeKind == TypeKind.Interface;
                    bool canFill = !readAsList
                        && type is INamedTypeSymbol namedCollection
                        && HasParameterlessConstructor(namedCollection)
                        && ImplementsCollectionOf(type, elementType);

                    if (!readAsList && !canFill)
                    {
                        AppendUnsupportedReadBody(typeName);
                        return;
                    }

                    _methods.Append("            var arr = ").Append(CodecTypeName).AppendLine(".ReadArray(node);");
                    if (readAsList)
                    {
                        bool isSet = MatchesGenericInterface(type.OriginalDefinition, "ISet") || MatchesGenericInterface(type.OriginalDefinition, "IReadOnlySet");
                        _methods.Append("            var result = new global::System.Collections.Generic.").Append(isSet ? "HashSet<" : "List<").Append(elementDisplay).AppendLine(">(arr.Count);");
                    }
                    else
                    {
                        _methods.Append("            var result = new ").Append(typeName).AppendLine("();");
                    }
                    _methods.AppendLine("            for (int i = 0; i < arr.Count; i++)");
                    _methods.AppendLine("            {");

                    if (readAsList)
                    {
                        _methods.Append("                result.Add(").Append(GetReadMethod(elementType)).AppendLine("(arr[i]));");
                    }
                    else
                    {
                        _methods.Append("                ((global::System.Collections.Generic.ICollection<").Append(elementDisplay).Append(">)result).Add(")
                            .Append(GetReadMethod(elementType)).AppendLine("(arr[i]));");
                    }
                    _methods.AppendLine("            }");
                    _methods.AppendLine("            return result;");
                    return;
                }

                if (type.TypeKind == TypeKind.Class || type.TypeKind == TypeKind.Struct)
                {
                    List<IPropertySymbol> readableProperties = CollectSettableOrReadableProperties(type, requireSetter: true);
                    if (readableProperties.Count > 0 && type is INamedTypeSymbol namedType && HasParameterlessConstructor(namedType))
                    {
                        _methods.Append("            var obj = ").Append(CodecTypeName).AppendLine(".ReadObject(node);");
                        _methods.Append("            var result = new ").Append(typeName).Append("()");

                        // required 成员须在对象初始化器中赋值，否则构造表达式无法编译。
                        HashSet<string> requiredNames = new HashSet<string>(StringComparer.Ordinal);
                        foreach (ISymbol member in GetMembersWithBases(type))
                        {
                            ITypeSymbol? requiredType = member is IPropertySymbol { IsRequired: true } requiredProperty ? requiredProperty.Type
                                : member is IFieldSymbol { IsRequired: true } requiredField ? requiredField.Type : null;
                            if (requiredType is not null && requiredNames.Add(member.Name))
                            {
                                _methods.Append(requiredNames.Count == 1 ? " { " : ", ").Append(member.Name).Append(" = ")
                                    .Append(GetReadMethod(requiredType)).Append("(obj[").Append(SymbolDisplay.FormatLiteral(member.Name, true)).Append("])");
                            }
                        }

                        _methods.AppendLine(requiredNames.Count > 0 ? " };" : ";");
                        for (int i = 0; i < readableProperties.Count; i++)
                        {
                            IPropertySymbol property = readableProperties[i];
                            if (requiredNames.Contains(property.Name))
                            {
                                continue;
                            }

                            string key = SymbolDisplay.FormatLiteral(property.Name, true);
                            _methods.Append("            if (obj.ContainsKey(").Append(key).AppendLine("))");
                            _methods.AppendLine("            {");
                            _methods.Append("                result.").Append(property.Name).Append(" = ")
                                .Append(GetReadMethod(property.Type)).Append("(obj[").Append(key).AppendLine("]);");
                            _methods.AppendLine("            }");
                        }
                        _methods.AppendLine("            return result;");
                        return;
                    }
                }

                AppendUnsupportedReadBody(typeName);
            }

            private void AppendUnsupportedWriteBody(string typeName)
            {
                _methods.Append("            throw new global::System.NotSupportedException(").Append(SymbolDisplay.FormatLiteral("脚本互操作不支持类型 " + typeName + " 的结果序列化。", true)).AppendLine(");");
            }

            private void AppendUnsupportedReadBody(string typeName)
            {
                _methods.Append("            throw new global::System.NotSupportedException(").Append(SymbolDisplay.FormatLiteral("脚本互操作不支持类型 " + typeName + " 的参数反序列化。", true)).AppendLine(");");
            }

            /// <summary>
            /// 收集公开的实例属性；<paramref name="requireSetter"/> 控制是否必须具备公开、非 init 的 setter
            /// （只序列化不写回时只要求可读 getter）。
            /// </summary>
            private static List<IPropertySymbol> CollectSettableOrReadableProperties(ITypeSymbol type, bool requireSetter)
            {
                List<IPropertySymbol> result = new List<IPropertySymbol>();
                // 基类声明的属性同样读写；同名属性（重写或隐藏）只取最派生的一份。
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                foreach (ISymbol member in GetMembersWithBases(type))
                {
                    if (member is not IPropertySymbol property || property.IsStatic || property.IsIndexer || !names.Add(property.Name))
                    {
                        continue;
                    }

                    if (property.Parameters.Length != 0)
                    {
                        continue;
                    }

                    if (property.DeclaredAccessibility != Accessibility.Public)
                    {
                        continue;
                    }

                    if (property.GetMethod is null || property.ReturnsByRef || property.ReturnsByRefReadonly)
                    {
                        continue;
                    }

                    // 写回需要公开、非 init 的 setter；仅序列化时不要求。
                    if (requireSetter)
                    {
                        if (property.SetMethod is null || property.SetMethod.DeclaredAccessibility != Accessibility.Public || property.SetMethod.IsInitOnly)
                        {
                            continue;
                        }
                    }
                    result.Add(property);
                }
                return result;
            }

            private static bool HasParameterlessConstructor(INamedTypeSymbol type)
            {
                if (type.IsValueType)
                {
                    return !type.IsReadOnly;
                }

                foreach (IMethodSymbol constructor in type.InstanceConstructors)
                {
                    if (constructor.Parameters.Length == 0 && constructor.DeclaredAccessibility == Accessibility.Public)
                    {
                        return true;
                    }
                }
                return false;
            }

            private static bool IsJsonNodeFamily(ITypeSymbol type)
            {
                if (!(type is INamedTypeSymbol named))
                {
                    return false;
                }
                string ns = named.ContainingNamespace.ToDisplayString();
                if (!string.Equals(ns, "System.Text.Json.Nodes", StringComparison.Ordinal))
                {
                    return false;
                }
                return string.Equals(named.Name, "JsonNode", StringComparison.Ordinal)
                    || string.Equals(named.Name, "JsonObject", StringComparison.Ordinal)
                    || string.Equals(named.Name, "JsonArray", StringComparison.Ordinal)
                    || string.Equals(named.Name, "JsonValue", StringComparison.Ordinal);
            }

            /// <summary>识别键类型可用的泛型字典（IDictionary/IReadOnlyDictionary）。</summary>
            private static bool TryGetDictionaryTypes(ITypeSymbol type, out ITypeSymbol? keyType, out ITypeSymbol? valueType)
            {
                keyType = null;
                valueType = null;
                if (TryMatchGenericInterface(type, "IDictionary", 2, out ITypeSymbol[] dictionaryTypeArguments)
                    || TryMatchGenericInterface(type, "IReadOnlyDictionary", 2, out dictionaryTypeArguments))
                {
                    if (IsUsableDictionaryKeyType(dictionaryTypeArguments[0]))
                    {
                        keyType = dictionaryTypeArguments[0];
                        valueType = dictionaryTypeArguments[1];
                        return true;
                    }
                }
                return false;
            }

            private static bool IsAnyDictionary(ITypeSymbol type)
            {
                return TryMatchGenericInterface(type, "IDictionary", 2, out _)
                    || TryMatchGenericInterface(type, "IReadOnlyDictionary", 2, out _);
            }

            /// <summary>
            /// 判定类型是否为可枚举集合（字符串、数组与字典除外）；元素类型通过 <paramref name="elementType"/> 输出。
            /// </summary>
            private static bool TryGetEnumerableElementType(ITypeSymbol type, out ITypeSymbol? elementType)
            {
                elementType = null;
                if (type.SpecialType == SpecialType.System_String)
                {
                    return false;
                }
                if (type is IArrayTypeSymbol)
                {
                    return false;
                }
                if (IsAnyDictionary(type))
                {
                    return false;
                }
                if (!TryMatchGenericInterface(type, "IEnumerable", 1, out ITypeSymbol[] typeArguments))
                {
                    return false;
                }
                elementType = typeArguments[0];
                return true;
            }

            private static bool TryMatchGenericInterface(ITypeSymbol type, string interfaceName, int arity, out ITypeSymbol[] arguments)
            {
                arguments = Array.Empty<ITypeSymbol>();
                if (type is INamedTypeSymbol named && named.IsGenericType
                    && named.TypeArguments.Length == arity
                    && MatchesGenericInterface(named.OriginalDefinition, interfaceName))
                {
                    arguments = new ITypeSymbol[arity];
                    for (int i = 0; i < arity; i++)
                    {
                        arguments[i] = named.TypeArguments[i];
                    }
                    return true;
                }
                foreach (INamedTypeSymbol iface in type.AllInterfaces)
                {
                    if (iface.IsGenericType
                        && iface.TypeArguments.Length == arity
                        && MatchesGenericInterface(iface.OriginalDefinition, interfaceName))
                    {
                        arguments = new ITypeSymbol[arity];
                        for (int i = 0; i < arity; i++)
                        {
                            arguments[i] = iface.TypeArguments[i];
                        }
                        return true;
                    }
                }
                return false;
            }

            private static bool IsUsableDictionaryKeyType(ITypeSymbol keyType)
            {
                return keyType.SpecialType == SpecialType.System_String
                    || keyType.TypeKind == TypeKind.Enum
                    || (keyType.SpecialType >= SpecialType.System_Boolean && keyType.SpecialType <= SpecialType.System_Double);
            }

            /// <summary>判定类型是否实现 ICollection&lt;<paramref name="elementType"/>&gt;，决定集合能否直接填充。</summary>
            private static bool ImplementsCollectionOf(ITypeSymbol type, ITypeSymbol elementType)
            {
                foreach (INamedTypeSymbol iface in type.AllInterfaces)
                {
                    if (iface.IsGenericType && iface.TypeArguments.Length == 1
                        && MatchesGenericInterface(iface.OriginalDefinition, "ICollection")
                        && SymbolEqualityComparer.Default.Equals(iface.TypeArguments[0], elementType))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>为字典键构建对 JSON 属性名的显式转换（编译期展开）。</summary>
            private static string BuildDictionaryKeyReadExpression(ITypeSymbol keyType)
            {
                string typeDisplay = keyType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                if (keyType.SpecialType == SpecialType.System_String)
                {
                    return "pair.Key";
                }

                if (keyType.TypeKind == TypeKind.Enum)
                {
                    return "((" + typeDisplay + ")global::System.Enum.Parse(typeof(" + typeDisplay + "), pair.Key, true))";
                }

                return "((" + typeDisplay + ")global::System.Convert.ChangeType(pair.Key, typeof(" + typeDisplay + "), global::System.Globalization.CultureInfo.InvariantCulture))";
            }

            private static bool TryGetNullableUnderlying(ITypeSymbol type, out ITypeSymbol? underlying)
            {
                underlying = null;
                if (type is INamedTypeSymbol named && named.IsGenericType
                    && named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T)
                {
                    underlying = named.TypeArguments[0];
                    return true;
                }
                return false;
            }

            /// <summary>生成标量值的「写出」表达式。</summary>
            private static bool TryGetScalarWrite(ITypeSymbol type, out string? expression)
            {
                expression = null;
                // JsonValue.Create 没有 TimeSpan 重载，会落到依赖反射的泛型重载；按不变格式写成文本，与读入一致。
                if (IsSystemType(type, "System", "TimeSpan"))
                {
                    expression = JsonValueTypeName + ".Create(value.ToString(\"c\", global::System.Globalization.CultureInfo.InvariantCulture))";
                    return true;
                }

                // 其余标量统一交给 JsonValue.Create 写出。
                if (IsScalar(type))
                {
                    expression = JsonValueTypeName + ".Create(value)";
                    return true;
                }
                return false;
            }

            private static bool TryGetScalarReader(ITypeSymbol type, out string? expression)
            {
                expression = null;
                string? reader = GetScalarReaderName(type);
                if (reader is null)
                {
                    return false;
                }
                expression = CodecTypeName + "." + reader + "(node)";
                return true;
            }

            private static bool IsScalar(ITypeSymbol type)
            {
                return GetScalarReaderName(type) is not null;
            }

            private static string? GetScalarReaderName(ITypeSymbol type)
            {
                switch (type.SpecialType)
                {
                    case SpecialType.System_String:
                        return "ReadNullableString";
                    case SpecialType.System_Boolean:
                        return "ReadBoolean";
                    case SpecialType.System_Char:
                        return "ReadChar";
                    case SpecialType.System_SByte:
                        return "ReadSByte";
                    case SpecialType.System_Byte:
                        return "ReadByte";
                    case SpecialType.System_Int16:
                        return "ReadInt16";
                    case SpecialType.System_UInt16:
                        return "ReadUInt16";
                    case SpecialType.System_Int32:
                        return "ReadInt32";
                    case SpecialType.System_UInt32:
                        return "ReadUInt32";
                    case SpecialType.System_Int64:
                        return "ReadInt64";
                    case SpecialType.System_UInt64:
                        return "ReadUInt64";
                    case SpecialType.System_Single:
                        return "ReadSingle";
                    case SpecialType.System_Double:
                        return "ReadDouble";
                    case SpecialType.System_Decimal:
                        return "ReadDecimal";
                    case SpecialType.System_Object:
                        // object 不属可静态展开的标量。
                        return null;
                    default:
                        if (IsSystemType(type, "System", "Guid"))
                        {
                            return "ReadGuid";
                        }
                        if (IsSystemType(type, "System", "DateTime"))
                        {
                            return "ReadDateTime";
                        }
                        if (IsSystemType(type, "System", "TimeSpan"))
                        {
                            return "ReadTimeSpan";
                        }
                        return null;
                }
            }

            private static bool IsSystemType(ITypeSymbol type, string namespaceName, string typeName)
            {
                if (!(type is INamedTypeSymbol named) || named.IsGenericType)
                {
                    return false;
                }
                return string.Equals(named.Name, typeName, StringComparison.Ordinal)
                    && string.Equals(named.ContainingNamespace.ToDisplayString(), namespaceName, StringComparison.Ordinal);
            }

            private static bool MatchesGenericInterface(ITypeSymbol type, string interfaceName)
            {
                return string.Equals(type.ContainingNamespace.ToDisplayString(), "System.Collections.Generic", StringComparison.Ordinal)
                    && string.Equals(type.Name, interfaceName, StringComparison.Ordinal);
            }

            private static string Sanitize(ITypeSymbol type)
            {
                return Sanitize(type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat));
            }

            private static string Sanitize(string text)
            {
                StringBuilder builder = new StringBuilder(text.Length);
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (char.IsLetterOrDigit(c))
                    {
                        builder.Append(c);
                    }
                    else if (c == '_')
                    {
                        builder.Append('_');
                    }
                }

                if (builder.Length > 0 && char.IsDigit(builder[0]))
                {
                    builder.Insert(0, 'T');
                }

                return builder.Length == 0 ? "Unknown" : builder.ToString();
            }
        }
    }
}
