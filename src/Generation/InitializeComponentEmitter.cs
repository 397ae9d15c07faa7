namespace Torlerel.Xaml.Generation;

using System;
using System.Collections.Generic;
using System.Text;
using Torlerel.Xaml.Diagnostics;
using Torlerel.Xaml.TypeSystem;

/// <summary>
/// 组件生成发射器：把一棵已解析的 XAML 对象树发射为「partial 类 + <c>InitializeComponent()</c>」
/// 的 C# 源码。
/// <para>
/// XAML 的对象构造语义在此以 <b>C# 源码</b> 形式落地，由正常编译产出真实 IL，AOT 安全。
/// </para>
/// <para>
/// 发射约定：带 <c>x:Name</c> 的元素声明为宿主类的字段（<c>private &lt;类型&gt; &lt;Name&gt; = null!;</c>），
/// 并以 <c>this.&lt;Name&gt;</c> 发射构造/属性赋值/事件接线；
/// 无 x:Name 的子元素发射为局部变量并 <c>Add</c> 进父容器。属性赋值委托
/// <see cref="XamlValueConverter"/> 完成字符串→强类型表达式的转换；根元素的属性赋值作用于宿主
/// 窗体自身（<c>this</c>）。
/// </para>
/// <para>
/// 事件接线约定：非指令属性若成员查找命中为 <c>Event</c>，其值视作宿主类的处理方法名，
/// 发射 <c>控件.事件 += this.处理方法;</c>。
/// </para>
/// </summary>
public sealed class InitializeComponentEmitter
{
    private const string TypeIndent = "    ";
    private const string MemberIndent = "        ";
    private const string BodyIndent = "            ";

    /// <summary>绑定引擎的静态门面类型全名（发射的绑定语句经由它装配）。</summary>
    private const string BindingOperationsTypeName = "global::Torlerel.Core.Binding.BindingOperations";

    /// <summary>绑定声明对象的类型全名。</summary>
    private const string BindingTypeName = "global::Torlerel.Core.Binding.Binding";

    /// <summary>绑定相关类型所在的 XAML 命名空间 URI（构造枚举参数的类型解析锚点）。</summary>
    private const string BindingEngineNamespaceUri = "clr-namespace:Torlerel.Core.Binding";

    /// <summary>Binding 标记扩展的名称。</summary>
    private const string BindingExtensionName = "Binding";

    /// <summary>StaticResource 标记扩展的名称。</summary>
    private const string StaticResourceExtensionName = "StaticResource";

    /// <summary>DynamicResource 标记扩展的名称。</summary>
    private const string DynamicResourceExtensionName = "DynamicResource";

    /// <summary>资源查找类型的全名（资源引用发射的语句经由它装配）。</summary>
    private const string ResourceLookupTypeName = "global::Torlerel.Core.Resources.ResourceLookup";

    /// <summary>属性设置器的类型全名。</summary>
    private const string SetterTypeName = "Torlerel.Core.Styles.Setter";

    /// <summary>触发器的类型全名。</summary>
    private const string TriggerTypeName = "Torlerel.Core.Styles.Trigger";

    /// <summary>数据触发器的类型全名。</summary>
    private const string DataTriggerTypeName = "Torlerel.Core.Styles.DataTrigger";

    /// <summary>设置器与触发器的目标属性成员名。</summary>
    private const string SetterPropertyMemberName = "Property";

    /// <summary>数据触发器的条件路径成员名。</summary>
    private const string DataTriggerPathMemberName = "Path";

    /// <summary>类型的 XAML 类型名（<c>x:Type</c> 标记扩展与类型型属性的值）。</summary>
    private const string TypeTypeName = "System.Type";

    /// <summary>附加属性宿主的命名空间规定名（<c>IDependencyObject.SetValue</c> 的声明类型）。</summary>
    private const string DependencyObjectInterfaceName = "Torlerel.DependencyModel.IDependencyObject";

    /// <summary>附加属性赋值发射时转型所用的全局限定类型名。</summary>
    private const string DependencyObjectTypeName = "global::Torlerel.DependencyModel.IDependencyObject";

    /// <summary>依赖属性类型的 XAML 类型名（附加属性赋值须解析到此类型的成员）。</summary>
    private const string DependencyPropertyTypeName = "Torlerel.DependencyModel.DependencyProperty";

    /// <summary>依赖属性字段名惯例尾缀（<c>XXXProperty</c>）。</summary>
    private const string DependencyPropertyFieldSuffix = "Property";

    private readonly IXamlTypeSystem _typeSystem;
    private readonly IXamlTypeInfo _targetClass;
    private readonly string _filePath;
    private readonly StringBuilder _fields = new();
    private readonly StringBuilder _body = new();
    private readonly List<XamlDiagnostic> _diagnostics = new();
    private readonly List<PendingBinding> _pendingBindings = new();
    private readonly List<PendingStatement> _pendingResources = new();

    private readonly Dictionary<string, IXamlTypeInfo?> _bindingEnumTypeCache =
        new(StringComparer.Ordinal);

    private int _anonymousIndex;
    private bool _hasError;

    public InitializeComponentEmitter(
        IXamlTypeSystem typeSystem,
        IXamlTypeInfo targetClass,
        string filePath)
    {
        _typeSystem = typeSystem ?? throw new ArgumentNullException(nameof(typeSystem));
        _targetClass = targetClass ?? throw new ArgumentNullException(nameof(targetClass));
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    /// <summary>
    /// 把已解析的对象树发射为完整的 partial 类源码；发生错误级诊断时不产出源码。
    /// </summary>
    public XamlGenerationResult Emit(XamlObjectNode root)
    {
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        var rootType = _typeSystem.ResolveType(root.NamespaceUri, root.TypeName);
        if (rootType == null)
        {
            Report(XamlDiagnosticKind.TypeNotFound, root.Line, root.Column,
                root.TypeName, root.NamespaceUri);
            return BuildResult();
        }

        if (!IsAssignableToTargetClass(rootType))
        {
            Report(XamlDiagnosticKind.RootTypeMismatch, root.Line, root.Column,
                root.TypeName, _targetClass.FullName);
            return BuildResult();
        }

        _body.Append(BodyIndent).Append("// ---- 窗体自身属性 ----").AppendLine();
        EmitPropertyAssignments(root, rootType, "this");
        EmitEventSubscriptions(root, rootType, "this");
        _body.Append(BodyIndent).Append("// ---- 子控件 ----").AppendLine();
        EmitChildren(root, "this", rootType);
        EmitPendingResources();
        EmitPendingBindings();

        return BuildResult();
    }

    private XamlGenerationResult BuildResult()
    {
        if (_hasError)
        {
            return new XamlGenerationResult(null, _diagnostics);
        }

        return new XamlGenerationResult(BuildSource(), _diagnostics);
    }

    /// <summary>控件（具有 Controls 容器的元素）：声明为字段或局部变量 → 构造 → 属性/事件 → 子元素 → 加入父容器。</summary>
    private void EmitControl(XamlObjectNode node, string parentExpression, IXamlTypeInfo parentType)
    {
        var controlType = _typeSystem.ResolveType(node.NamespaceUri, node.TypeName);
        if (controlType == null)
        {
            Report(XamlDiagnosticKind.TypeNotFound, node.Line, node.Column, node.TypeName, node.NamespaceUri);
            return;
        }

        if (!HasControlsMember(parentType))
        {
            Report(XamlDiagnosticKind.ElementCannotContainChildren, node.Line, node.Column, parentType.NamespaceQualifiedName);
            return;
        }

        var (variableExpression, typedPrefix) = DeclareControl(node, controlType);

        // 注释行标注控件：有 x:Name 时用其名，否则用类型名。
        var xNameAttribute = FindDirective(node, "Name");
        var commentName = !string.IsNullOrWhiteSpace(xNameAttribute?.Value) ? xNameAttribute!.Value : node.TypeName;
        _body.Append(BodyIndent).Append("// ").Append(commentName).AppendLine();

        _body.Append(BodyIndent).Append(typedPrefix).Append(variableExpression)
            .Append(" = new ").Append(controlType.FullName).Append("();").AppendLine();

        EmitPropertyAssignments(node, controlType, variableExpression);
        EmitTextContent(node, controlType, variableExpression);
        EmitEventSubscriptions(node, controlType, variableExpression);
        EmitChildren(node, variableExpression, controlType);

        _body.Append(BodyIndent).Append(parentExpression).Append(".Controls.Add(").Append(variableExpression).Append(");")
            .AppendLine();
        _body.AppendLine();
    }

    /// <summary>
    /// 带 x:Name 的控件声明为宿主类字段，以 <c>this.名称</c> 引用；
    /// 否则生成匿名局部变量名，并返回其类型前缀用于声明。
    /// </summary>
    private (string VariableExpression, string TypedPrefix) DeclareControl(XamlObjectNode node, IXamlTypeInfo controlType)
    {
        var nameAttribute = FindDirective(node, "Name");
        if (nameAttribute != null && !string.IsNullOrWhiteSpace(nameAttribute.Value))
        {
            var fieldName = nameAttribute.Value.Trim();
            _fields.Append(MemberIndent).Append("private ").Append(controlType.FullName).Append(' ')
                .Append(fieldName).Append(" = null!;").AppendLine();
            return ("this." + fieldName, string.Empty);
        }

        return ("__xaml" + _anonymousIndex++, controlType.FullName + " ");
    }

    /// <summary>
    /// 为非指令属性赋值：附加属性（<c>Owner.Member</c>）发射为 <c>SetValue</c> 调用，
    /// 否则走普通属性赋值。
    /// </summary>
    private void EmitPropertyAssignments(XamlObjectNode node, IXamlTypeInfo nodeType, string variableExpression)
    {
        for (var i = 0; i < node.Attributes.Count; i++)
        {
            var attribute = node.Attributes[i];
            if (attribute.IsDirective)
            {
                continue;
            }

            if (TryParseAttachedPropertyName(attribute.Name, out var ownerTypeName, out var memberName))
            {
                EmitAttachedProperty(node, nodeType, variableExpression, attribute, ownerTypeName, memberName);
                continue;
            }

            // 带命名空间前缀的属性尚不支持：给出明确诊断，
            // 而非按属性名查找成员并报误导性的「成员不存在」。
            if (string.IsNullOrEmpty(attribute.NamespaceUri))
            {
                EmitSingleProperty(nodeType, variableExpression, attribute, node.DefaultNamespaceUri);
            }
            else
            {
                Report(XamlDiagnosticKind.UnsupportedNamespace, attribute.Line, attribute.Column, attribute.NamespaceUri);
            }
        }
    }

    /// <summary>
    /// 解析附加属性限定名（<c>OwnerTypeName.MemberName</c>）。
    /// </summary>
    private static bool TryParseAttachedPropertyName(
        string attributeName,
        out string ownerTypeName,
        out string memberName)
    {
        ownerTypeName = string.Empty;
        memberName = string.Empty;

        if (string.IsNullOrEmpty(attributeName))
        {
            return false;
        }

        var dot = attributeName.IndexOf('.');
        if (dot <= 0 || dot >= attributeName.Length - 1)
        {
            return false;
        }

        ownerTypeName = attributeName.Substring(0, dot);
        memberName = attributeName.Substring(dot + 1);
        return true;
    }

    /// <summary>
    /// 发射附加属性赋值，生成形如
    /// <c>((IDependencyObject)variable).SetValue(Owner.MemberProperty, value)</c> 的语句。
    /// </summary>
    private void EmitAttachedProperty(
        XamlObjectNode node,
        IXamlTypeInfo nodeType,
        string variableExpression,
        XamlAttributeNode attribute,
        string ownerTypeName,
        string memberName)
    {
        // 拥有者类型名自身可能带前缀（<c>prefix:TypeName.PropertyName</c>）；
        // 此时以前缀部分的映射为准，否则退回元素上下文的默认命名空间。
        string ownerNamespaceUri = string.IsNullOrEmpty(attribute.NamespaceUri)
            ? node.DefaultNamespaceUri ?? string.Empty
            : attribute.NamespaceUri;

        var ownerType = _typeSystem.ResolveType(ownerNamespaceUri, ownerTypeName);
        if (ownerType == null)
        {
            Report(
                XamlDiagnosticKind.TypeNotFound,
                attribute.Line,
                attribute.Column,
                ownerTypeName,
                ownerNamespaceUri);
            return;
        }

        if (!IsDependencyObjectType(nodeType))
        {
            Report(
                XamlDiagnosticKind.AttachedPropertyTargetNotSupported,
                attribute.Line,
                attribute.Column,
                nodeType.NamespaceQualifiedName,
                attribute.Name);
            return;
        }

        var fieldName = memberName + DependencyPropertyFieldSuffix;
        var fieldMember = _typeSystem.FindStaticMember(ownerType, fieldName);
        if (fieldMember == null ||
            fieldMember.Kind != XamlMemberKind.Field ||
            fieldMember.MemberType == null ||
            !string.Equals(
                fieldMember.MemberType.NamespaceQualifiedName,
                DependencyPropertyTypeName,
                StringComparison.Ordinal))
        {
            Report(
                XamlDiagnosticKind.MemberNotFound,
                attribute.Line,
                attribute.Column,
                ownerType.NamespaceQualifiedName,
                fieldName);
            return;
        }

        // 属性值类型取自拥有者的静态 GetXXX 获取器的返回类型。
        if (!TryResolveAttachedPropertyValueType(ownerType, memberName, out var valueType))
        {
            Report(
                XamlDiagnosticKind.MemberNotFound,
                attribute.Line,
                attribute.Column,
                ownerType.NamespaceQualifiedName,
                memberName);
            return;
        }

        // 将特性值按属性类型转换为字面量
        if (!XamlValueConverter.TryConvert(valueType, attribute.Value, out var valueExpression))
        {
            ReportAtValue(
                XamlDiagnosticKind.ValueConvertFailed,
                attribute,
                attribute.Value,
                valueType.NamespaceQualifiedName,
                attribute.Name);
            return;
        }

        // SetValue 声明在接口 <c>IDependencyObject</c> 上，须先转型为该接口再调用。
        _body.Append(BodyIndent)
            .Append('(')
            .Append('(').Append(DependencyObjectTypeName).Append(')')
            .Append(variableExpression)
            .Append(").SetValue(")
            .Append(ownerType.FullName).Append('.').Append(fieldName)
            .Append(", ")
            .Append(valueExpression)
            .Append(");")
            .AppendLine();
    }

    /// <summary>判定类型是否实现 <c>IDependencyObject</c>（沿基类链检查接口集合）。</summary>
    private static bool IsDependencyObjectType(IXamlTypeInfo type)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            var interfaces = current.Interfaces;
            for (var i = 0; i < interfaces.Count; i++)
            {
                if (string.Equals(
                    interfaces[i].NamespaceQualifiedName,
                    DependencyObjectInterfaceName,
                    StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 解析附加属性的值类型：查找拥有者的静态 <c>GetXXX</c> 方法，取其返回值类型。
    ///
    /// <para>
    /// 无匹配的静态获取器 → <c>false</c>。
    /// </para>
    /// </summary>
    private bool TryResolveAttachedPropertyValueType(
        IXamlTypeInfo ownerType,
        string memberName,
        out IXamlTypeInfo valueType)
    {
        valueType = null!;

        var getter = _typeSystem.FindStaticMember(ownerType, "Get" + memberName);

        if (getter == null ||
            getter.Kind != XamlMemberKind.Method ||
            getter.MemberType == null)
        {
            return false;
        }

        valueType = getter.MemberType;
        return true;
    }

    /// <summary>属性赋值：对非指令属性做成员查找、值转换与赋值发射（以 <c>=</c> 赋于属性）。</summary>
    private void EmitSingleProperty(
        IXamlTypeInfo nodeType,
        string variableExpression,
        XamlAttributeNode attribute,
        string defaultNamespaceUri)
    {
        var property = _typeSystem.FindMember(nodeType, attribute.Name, false);
        if (property == null)
        {
            Report(XamlDiagnosticKind.MemberNotFound, attribute.Line, attribute.Column,
                nodeType.NamespaceQualifiedName, attribute.Name);
            return;
        }

        // 事件由 EmitEventSubscriptions 接线。
        if (property.Kind == XamlMemberKind.Event)
        {
            return;
        }

        if (!property.IsWritable || property.MemberType == null)
        {
            Report(XamlDiagnosticKind.MemberNotWritable, attribute.Line, attribute.Column,
                nodeType.NamespaceQualifiedName, attribute.Name);
            return;
        }

        string valueExpression;
        if (attribute.IsMarkupExtension)
        {
            // 标记扩展值（Binding / 资源引用，及 xaml-language 预置的 {Null} / {Type} / {Static}）。
            var markupExtension = attribute.MarkupExtension!;
            if (IsBindingExtension(markupExtension))
            {
                EmitBinding(attribute, property, variableExpression, markupExtension);
                return;
            }

            if (IsResourceExtension(markupExtension, StaticResourceExtensionName))
            {
                EmitResourceReference(attribute, property, variableExpression, markupExtension, isDynamic: false);
                return;
            }

            if (IsResourceExtension(markupExtension, DynamicResourceExtensionName))
            {
                EmitResourceReference(attribute, property, variableExpression, markupExtension, isDynamic: true);
                return;
            }

            if (!TryResolveMarkupExtension(attribute, out valueExpression))
            {
                return;
            }
        }
        else if (IsTypeMember(property))
        {
            // 类型型属性的字面量值为类型名，发射 typeof(...)，而非强制要求 x:Type 扩展写法。
            if (!TryResolveTypeValueExpression(attribute, defaultNamespaceUri, out valueExpression))
            {
                return;
            }
        }
        else if (!XamlValueConverter.TryConvert(property.MemberType, attribute.Value, out valueExpression))
        {
            ReportAtValue(XamlDiagnosticKind.ValueConvertFailed, attribute, attribute.Value,
                property.MemberType.NamespaceQualifiedName, attribute.Name);
            return;
        }

        _body.Append(BodyIndent).Append(variableExpression).Append('.').Append(attribute.Name)
            .Append(" = ").Append(valueExpression).Append(';').AppendLine();
    }

    /// <summary>成员类型是否为 <c>System.Type</c>。</summary>
    private static bool IsTypeMember(IXamlMemberInfo member)
    {
        return member.MemberType != null &&
               string.Equals(member.MemberType.NamespaceQualifiedName, TypeTypeName, StringComparison.Ordinal);
    }

    /// <summary>
    /// 类型名字面量（<c>TargetType="Button"</c>）发射：<c>命名空间.类型名</c> 按 clr-namespace 映射解析，
    /// 无点号的短名按 XAML 默认命名空间解析，发射 <c>typeof(全名)</c>。
    /// </summary>
    private bool TryResolveTypeValueExpression(XamlAttributeNode attribute, string defaultNamespaceUri, out string expression)
    {
        expression = null!;
        var value = (attribute.Value ?? string.Empty).Trim();
        IXamlTypeInfo? resolved = null;
        var dot = value.LastIndexOf('.');
        if (dot > 0 && dot < value.Length - 1)
        {
            var @namespace = value.Substring(0, dot);
            var typeName = value.Substring(dot + 1);
            resolved = _typeSystem.ResolveType(XamlNamespaces.ClrNamespacePrefix + @namespace, typeName);
        }
        else if (value.Length > 0 && !string.IsNullOrEmpty(defaultNamespaceUri))
        {
            resolved = _typeSystem.ResolveType(defaultNamespaceUri, value);
        }

        if (resolved == null)
        {
            ReportAtValue(XamlDiagnosticKind.TypeValueUnresolved, attribute, attribute.Name, value);
            return false;
        }

        expression = "typeof(" + resolved.FullName + ")";
        return true;
    }

    /// <summary>判定类型是否为设置器（按命名空间规定名，避免强类型依赖）。</summary>
    private static bool IsSetterType(IXamlTypeInfo type)
    {
        return string.Equals(type.NamespaceQualifiedName, SetterTypeName, StringComparison.Ordinal);
    }

    /// <summary>判定类型是否为触发器（按命名空间规定名，避免强类型依赖）。</summary>
    private static bool IsTriggerType(IXamlTypeInfo type)
    {
        return string.Equals(type.NamespaceQualifiedName, TriggerTypeName, StringComparison.Ordinal);
    }

    /// <summary>判定类型是否为数据触发器（按命名空间规定名，避免强类型依赖）。</summary>
    private static bool IsDataTriggerType(IXamlTypeInfo type)
    {
        return string.Equals(type.NamespaceQualifiedName, DataTriggerTypeName, StringComparison.Ordinal);
    }

    /// <summary>元素是否带有可赋值（非指令）的属性。</summary>
    private static bool HasAssignableAttributes(XamlObjectNode node)
    {
        for (var i = 0; i < node.Attributes.Count; i++)
        {
            if (!node.Attributes[i].IsDirective)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>是否为 {Binding ...}（无前缀简称）。</summary>
    private static bool IsBindingExtension(XamlMarkupExtension markupExtension)
    {
        return markupExtension.Prefix.Length == 0 &&
               string.Equals(markupExtension.Name, BindingExtensionName, StringComparison.Ordinal);
    }

    /// <summary>是否为 {StaticResource KEY} / {DynamicResource KEY}（无前缀简称）。</summary>
    private static bool IsResourceExtension(XamlMarkupExtension markupExtension, string extensionName)
    {
        return markupExtension.Prefix.Length == 0 &&
               string.Equals(markupExtension.Name, extensionName, StringComparison.Ordinal);
    }

    /// <summary>发射 {StaticResource KEY} / {DynamicResource KEY}（经资源查找类型装配）。</summary>
    private void EmitResourceReference(
        XamlAttributeNode attribute,
        IXamlMemberInfo member,
        string variableExpression,
        XamlMarkupExtension markupExtension,
        bool isDynamic)
    {
        // 资源值经 <c>ResourceLookup.Apply*</c> 装配至控件依赖属性：目标成员无依赖属性
        // 身份时报错。
        if (member.DependencyPropertyFieldName == null)
        {
            Report(XamlDiagnosticKind.ResourceTargetNotBindable, attribute.Line, attribute.Column,
                markupExtension.RawText, attribute.Name);
            return;
        }

        var keyArgument = markupExtension.PositionalArgument;
        if (string.IsNullOrWhiteSpace(keyArgument))
        {
            ReportAtValue(XamlDiagnosticKind.MarkupExtensionArgumentInvalid, attribute,
                markupExtension.RawText, "<资源键>", "缺少资源键参数");
            return;
        }

        if (markupExtension.NamedArguments.Count > 0)
        {
            ReportAtValue(XamlDiagnosticKind.MarkupExtensionArgumentInvalid, attribute,
                markupExtension.RawText, markupExtension.NamedArguments[0].Name,
                "资源引用不支持命名参数");
            return;
        }

        var method = isDynamic ? "ApplyDynamic" : "ApplyStatic";
        var statement = ResourceLookupTypeName + "." + method + "(" +
            variableExpression + ", " +
            member.DependencyPropertyFieldName + ", " +
            XamlValueConverter.ToStringLiteral(keyArgument.Trim()) + ");";

        // 资源查找链在控件挂载后才就绪：与绑定一样延迟到构造之后发射。
        var comment = variableExpression + "." + attribute.Name + " ← " + markupExtension.RawText;
        _pendingResources.Add(new PendingStatement(comment, statement));
    }

    /// <summary>发射 {Binding ...}（经绑定引擎把声明装配到依赖属性）。</summary>
    private void EmitBinding(
        XamlAttributeNode attribute,
        IXamlMemberInfo member,
        string variableExpression,
        XamlMarkupExtension markupExtension)
    {
        // 目标成员无依赖属性身份时装配位置无法确定，报错而非静默丢弃。
        if (member.DependencyPropertyFieldName == null)
        {
            Report(XamlDiagnosticKind.BindingTargetNotBindable, attribute.Line, attribute.Column,
                attribute.Name, markupExtension.RawText);
            return;
        }

        if (!TryBuildBindingExpression(markupExtension, attribute, out var bindingExpression))
        {
            return;
        }

        var comment = variableExpression + "." + attribute.Name + " ← " + markupExtension.RawText;
        var statement = BuildBindingStatement(
            variableExpression,
            member.DependencyPropertyFieldName,
            bindingExpression);
        _pendingBindings.Add(new PendingBinding(comment, statement));
    }

    /// <summary>
    /// 由绑定标记扩展实参构建 <c>Binding</c> 对象的构造表达式。
    /// 枚举值经绑定引擎的类型解析得出，<c>FallbackValue</c> / <c>TargetNullValue</c> 为字符串字面量。
    /// </summary>
    private bool TryBuildBindingExpression(
        XamlMarkupExtension markupExtension,
        XamlAttributeNode attribute,
        out string expression)
    {
        expression = null!;

        // 位置实参或 Path 命名实参为路径。
        var path = markupExtension.FindArgument(DataTriggerPathMemberName) ?? markupExtension.PositionalArgument;
        var initializers = new StringBuilder();
        for (var i = 0; i < markupExtension.NamedArguments.Count; i++)
        {
            var argument = markupExtension.NamedArguments[i];
            switch (argument.Name)
            {
                case DataTriggerPathMemberName:
                    break;
                case "Mode":
                    if (!TryResolveBindingEnum("BindingMode", argument, markupExtension, attribute, out var bindingModeExpression))
                    {
                        return false;
                    }

                    AppendBindingInitializer(initializers, "Mode", bindingModeExpression);
                    break;
                case "UpdateSourceTrigger":
                    if (!TryResolveBindingEnum("UpdateSourceTrigger", argument, markupExtension, attribute, out var triggerExpression))
                    {
                        return false;
                    }

                    AppendBindingInitializer(initializers, "UpdateSourceTrigger", triggerExpression);
                    break;
                case "FallbackValue":
                    AppendBindingInitializer(initializers, "FallbackValue", XamlValueConverter.ToStringLiteral(argument.Value));
                    break;
                case "TargetNullValue":
                    AppendBindingInitializer(initializers, "TargetNullValue", XamlValueConverter.ToStringLiteral(argument.Value));
                    break;
                // Converter / ConverterParameter 依赖资源系统，尚不支持；
                // 未识别的参数名不静默吞掉，报错（含拼写错误的参数名）。
                case "Converter":
                case "ConverterParameter":
                    ReportAtValue(XamlDiagnosticKind.BindingArgumentInvalid, attribute, markupExtension.RawText, argument.Name,
                        "转换器依赖资源系统，本批尚不支持");
                    return false;
                default:
                    ReportAtValue(XamlDiagnosticKind.BindingArgumentInvalid, attribute, markupExtension.RawText, argument.Name,
                        "未识别的绑定参数名");
                    return false;
            }
        }

        var constructor = path != null ? "new " + BindingTypeName + "(" + XamlValueConverter.ToStringLiteral(path) + ")"
            : "new " + BindingTypeName + "()";

        expression = initializers.Length == 0
            ? constructor
            : constructor + "\n{\n" + initializers + "}";
        return true;
    }

    private static void AppendBindingInitializer(StringBuilder initializers, string propertyName, string expression)
    {
        initializers.Append(TypeIndent).Append(propertyName).Append(" = ").Append(expression).Append(',').Append('\n');
    }

    /// <summary>把绑定参数的枚举取值（按绑定引擎的枚举类型）解析为成员引用表达式。</summary>
    private bool TryResolveBindingEnum(
        string enumTypeName,
        XamlMarkupArgument argument,
        XamlMarkupExtension markupExtension,
        XamlAttributeNode attribute,
        out string expression)
    {
        expression = null!;
        var enumType = ResolveBindingEnumType(enumTypeName);
        if (enumType == null)
        {
            ReportAtValue(XamlDiagnosticKind.BindingArgumentInvalid, attribute, markupExtension.RawText, argument.Name,
                "绑定引擎的枚举类型 " + enumTypeName + " 不可用");
            return false;
        }

        var value = argument.Value.Trim();
        if (!enumType.HasEnumMember(value))
        {
            ReportAtValue(XamlDiagnosticKind.BindingArgumentInvalid, attribute, markupExtension.RawText, argument.Name,
                "无法识别的枚举成员「" + value + "」");
            return false;
        }

        expression = enumType.FullName + "." + value;
        return true;
    }

    private IXamlTypeInfo? ResolveBindingEnumType(string enumTypeName)
    {
        if (_bindingEnumTypeCache.TryGetValue(enumTypeName, out var cached))
        {
            return cached;
        }

        // 绑定引擎的枚举类型与绑定类型同处于绑定引擎所在的命名空间。
        var resolved = _typeSystem.ResolveType(BindingEngineNamespaceUri, enumTypeName);
        _bindingEnumTypeCache[enumTypeName] = resolved;
        return resolved;
    }

    /// <summary>发射单个绑定语句（<c>BindingOperations.SetBinding(target, property, new Binding(...))</c>）。</summary>
    private static string BuildBindingStatement(
        string targetExpression,
        string dependencyPropertyReference,
        string bindingExpression)
    {
        var indentedExpression = bindingExpression.Replace("\n", "\n" + TypeIndent);

        var builder = new StringBuilder();
        builder.Append(BindingOperationsTypeName).Append(".SetBinding(").Append('\n');
        builder.Append(TypeIndent).Append(targetExpression).Append(',').Append('\n');
        builder.Append(TypeIndent).Append(dependencyPropertyReference).Append(',').Append('\n');
        builder.Append(TypeIndent).Append(indentedExpression).Append(");");
        return builder.ToString();
    }

    /// <summary>绑定须在控件挂载之后才能建立，故全部绑定语句统一发射在构造与接线之后。</summary>
    private void EmitPendingBindings()
    {
        if (_pendingBindings.Count == 0)
        {
            return;
        }

        _body.Append(BodyIndent).Append("// ---- 数据绑定（需等控件挂载到窗口后才能建立，故统一在此发射）----")
            .AppendLine();
        for (var i = 0; i < _pendingBindings.Count; i++)
        {
            var binding = _pendingBindings[i];
            _body.Append(BodyIndent).Append("// ").Append(binding.Comment).AppendLine();
            _body.Append(BodyIndent).Append(binding.Statement.Replace("\n", "\n" + BodyIndent)).AppendLine();
        }
    }

    /// <summary>资源引用同绑定一样须在控件挂载后发射：资源查找链在控件未入窗体前不存在。</summary>
    private void EmitPendingResources()
    {
        if (_pendingResources.Count == 0)
        {
            return;
        }

        _body.Append(BodyIndent).Append("// ---- 资源引用（查找链依赖控件已挂载，故统一在此发射）----")
            .AppendLine();
        for (var i = 0; i < _pendingResources.Count; i++)
        {
            var resource = _pendingResources[i];
            _body.Append(BodyIndent).Append("// ").Append(resource.Comment).AppendLine();
            _body.Append(BodyIndent).Append(resource.Statement.Replace("\n", "\n" + BodyIndent)).AppendLine();
        }
    }

    /// <summary>
    /// 尝试解析属性值位置的标记扩展，产出对应的代码表达式。
    /// 限于 xaml-language 扩展 <c>{Null}</c> / <c>{Type ...}</c> / <c>{Static ...}</c>；
    /// 其余扩展报错而非静默发射错误值。
    /// </summary>
    private bool TryResolveMarkupExtension(XamlAttributeNode attribute, out string expression)
    {
        expression = null!;
        var markupExtension = attribute.MarkupExtension!;

        // 按 xaml-language 规定名识别，与用户映射中的前缀无关。
        if (!markupExtension.IsXamlLanguage)
        {
            ReportAtValue(XamlDiagnosticKind.MarkupExtensionNotSupported, attribute, markupExtension.RawText);
            return false;
        }

        switch (markupExtension.Name)
        {
            case "Null":
                expression = "null";
                return true;
            case "Type":
                return TryResolveTypeExtension(markupExtension, attribute, out expression);
            case "Static":
                return TryResolveStaticExtension(markupExtension, attribute, out expression);
            default:
                ReportAtValue(XamlDiagnosticKind.MarkupExtensionNotSupported, attribute, markupExtension.RawText);
                return false;
        }
    }

    /// <summary>{Type TypeName} 发射为 <c>typeof(全名)</c>。</summary>
    private bool TryResolveTypeExtension(XamlMarkupExtension markupExtension, XamlAttributeNode attribute, out string expression)
    {
        expression = null!;
        if (string.IsNullOrWhiteSpace(markupExtension.PositionalArgument))
        {
            ReportAtValue(XamlDiagnosticKind.MarkupExtensionArgumentInvalid, attribute,
                markupExtension.RawText, "<类型引用>", "缺少类型引用参数");
            return false;
        }

        var resolved = ResolveTypeReference(markupExtension, markupExtension.PositionalArgument);
        if (resolved == null)
        {
            ReportAtValue(
                XamlDiagnosticKind.MarkupExtensionArgumentInvalid,
                attribute,
                markupExtension.RawText,
                markupExtension.PositionalArgument,
                "无法解析类型引用");
            return false;
        }

        expression = "typeof(" + resolved.FullName + ")";
        return true;
    }

    /// <summary>{Static 限定名} 发射为 <c>全名.成员</c>（枚举常量或静态属性/字段）。</summary>
    private bool TryResolveStaticExtension(XamlMarkupExtension markupExtension, XamlAttributeNode attribute, out string expression)
    {
        expression = null!;
        var memberReference = markupExtension.PositionalArgument;
        if (string.IsNullOrWhiteSpace(memberReference))
        {
            ReportAtValue(
                XamlDiagnosticKind.MarkupExtensionArgumentInvalid,
                attribute,
                markupExtension.RawText,
                "<类型名.成员名>",
                "缺少静态成员引用参数");
            return false;
        }

        var dot = memberReference.LastIndexOf('.');
        if (dot <= 0 || dot == memberReference.Length - 1)
        {
            ReportAtValue(
                XamlDiagnosticKind.MarkupExtensionArgumentInvalid,
                attribute,
                markupExtension.RawText,
                memberReference,
                "静态成员引用应写成「前缀:类型名.成员名」");
            return false;
        }

        var typeReference = memberReference.Substring(0, dot);
        var memberName = memberReference.Substring(dot + 1);
        var ownerType = ResolveTypeReference(markupExtension, typeReference);
        if (ownerType == null)
        {
            ReportAtValue(
                XamlDiagnosticKind.MarkupExtensionArgumentInvalid,
                attribute,
                markupExtension.RawText,
                typeReference,
                "无法解析类型引用");
            return false;
        }

        if (_typeSystem.FindStaticMember(ownerType, memberName) == null)
        {
            Report(
                XamlDiagnosticKind.MemberNotFound,
                attribute.Line,
                attribute.Column,
                ownerType.NamespaceQualifiedName,
                memberName);
            return false;
        }

        expression = ownerType.FullName + "." + memberName;
        return true;
    }

    /// <summary>
    /// 解析标记扩展中出现的类型引用：<c>前缀:类型名</c>（按标记上下文的前缀映射）或无前缀（默认命名空间）。
    /// </summary>
    private IXamlTypeInfo? ResolveTypeReference(XamlMarkupExtension markupExtension, string typeReference)
    {
        var prefix = string.Empty;
        var typeName = typeReference;
        var colon = typeReference.IndexOf(':');
        if (colon >= 0)
        {
            prefix = typeReference.Substring(0, colon);
            typeName = typeReference.Substring(colon + 1);
        }

        if (!markupExtension.PrefixMap.TryGetValue(prefix, out var namespaceUri))
        {
            return null;
        }

        return _typeSystem.ResolveType(namespaceUri, typeName);
    }

    /// <summary>元素内容文本发射为 <c>Text</c> 属性赋值。</summary>
    private void EmitTextContent(XamlObjectNode node, IXamlTypeInfo nodeType, string variableExpression)
    {
        StringBuilder? builder = null;
        for (var i = 0; i < node.Children.Count; i++)
        {
            if (node.Children[i] is XamlTextNode textNode)
            {
                builder ??= new StringBuilder();
                builder.Append(textNode.Text);
            }
        }

        if (builder == null || builder.Length == 0)
        {
            return;
        }

        // 属性语法中的 Text 赋值优先于内容文本。
        if (node.FindAttribute("Text") != null)
        {
            return;
        }

        var textMember = _typeSystem.FindMember(nodeType, "Text", false);
        if (textMember == null || !textMember.IsWritable)
        {
            return;
        }

        _body.Append(BodyIndent).Append(variableExpression).Append(".Text = ")
            .Append(XamlValueConverter.ToStringLiteral(builder.ToString())).Append(';').AppendLine();
    }

    /// <summary>事件接线：属性值为宿主类的处理方法名，发射 <c>控件.事件 += this.处理方法;</c>。</summary>
    private void EmitEventSubscriptions(XamlObjectNode node, IXamlTypeInfo nodeType, string variableExpression)
    {
        for (var i = 0; i < node.Attributes.Count; i++)
        {
            var attribute = node.Attributes[i];
            if (attribute.IsDirective)
            {
                continue;
            }

            // 带命名空间的属性不作为事件。
            if (!string.IsNullOrEmpty(attribute.NamespaceUri))
            {
                continue;
            }

            var member = _typeSystem.FindMember(nodeType, attribute.Name, false);
            if (member == null || member.Kind != XamlMemberKind.Event)
            {
                continue;
            }

            var handlerName = attribute.Value.Trim();
            if (!HasEventHandler(handlerName))
            {
                ReportAtValue(XamlDiagnosticKind.EventHandlerNotFound, attribute,
                    _targetClass.NamespaceQualifiedName, handlerName, attribute.Name);
                continue;
            }

            _body.Append(BodyIndent).Append(variableExpression).Append('.').Append(attribute.Name)
                .Append(" += this.").Append(handlerName).Append(';').AppendLine();
        }
    }

    /// <summary>遍历子对象节点：属性元素装配到容器属性，其余元素构造为控件。</summary>
    private void EmitChildren(XamlObjectNode node, string containerExpression, IXamlTypeInfo containerType)
    {
        for (var i = 0; i < node.ObjectChildren.Count; i++)
        {
            var child = node.ObjectChildren[i];
            if (IsPropertyElement(child, out var ownerTypeName, out var memberName))
            {
                EmitPropertyElement(child, containerExpression, containerType, ownerTypeName, memberName);
                continue;
            }

            EmitControl(child, containerExpression, containerType);
        }
    }

    /// <summary>
    /// 判定元素是否为属性元素（<c>Owner.Property</c> 形式）：类型名中含有「.」且前后均非空。
    /// </summary>
    private static bool IsPropertyElement(XamlObjectNode node, out string ownerTypeName, out string memberName)
    {
        ownerTypeName = string.Empty;
        memberName = string.Empty;
        var dot = node.TypeName.IndexOf('.');
        if (dot <= 0 || dot == node.TypeName.Length - 1)
        {
            return false;
        }

        ownerTypeName = node.TypeName.Substring(0, dot);
        memberName = node.TypeName.Substring(dot + 1);
        return true;
    }

    /// <summary>
    /// 属性元素：把子元素装配到容器的某个属性。
    /// 成员为集合时逐项追加；否则单项子元素作为属性值。
    /// </summary>
    private void EmitPropertyElement(
        XamlObjectNode node,
        string containerExpression,
        IXamlTypeInfo containerType,
        string ownerTypeName,
        string memberName)
    {
        var declaredOwner = _typeSystem.ResolveType(node.NamespaceUri, ownerTypeName);
        if (declaredOwner == null || !IsSelfOrBaseOf(containerType, declaredOwner))
        {
            Report(XamlDiagnosticKind.PropertyElementOwnerMismatch, node.Line, node.Column,
                node.TypeName, ownerTypeName, containerType.NamespaceQualifiedName);
            return;
        }

        var member = _typeSystem.FindMember(containerType, memberName, false);
        if (member == null)
        {
            Report(XamlDiagnosticKind.PropertyElementMemberNotFound, node.Line, node.Column,
                node.TypeName, memberName, containerType.NamespaceQualifiedName);
            return;
        }

        var targetExpression = containerExpression + "." + memberName;

        // 带元素类型的集合成员：子元素逐项 Add。
        var elementType = member.MemberType?.CollectionElementType;
        if (elementType != null)
        {
            EmitListEntries(node, targetExpression, elementType);
            return;
        }

        // 通用字典/集合类型：子元素按 x:Key 以索引器赋值发射。
        if (IsCollectionType(member.MemberType))
        {
            EmitCollectionEntries(node, targetExpression, member.MemberType!);
            return;
        }

        if (!member.IsWritable)
        {
            Report(XamlDiagnosticKind.PropertyElementNotFillable, node.Line, node.Column, node.TypeName, memberName);
            return;
        }

        EmitObjectPropertyValue(node, targetExpression, member);
    }

    /// <summary>
    /// 判断类型是否为通用字典/集合类型（有公开索引器，或实现 <c>IDictionary</c>/<c>IList</c>
    /// 及其泛型版本）。
    /// </summary>
    private static bool IsCollectionType(IXamlTypeInfo? type)
    {
        if (type == null)
        {
            return false;
        }

        if (type.HasPublicIndexer)
        {
            return true;
        }

        var interfaces = type.Interfaces;
        for (var i = 0; i < interfaces.Count; i++)
        {
            var interfaceName = interfaces[i].NamespaceQualifiedName;
            if (interfaceName == "System.Collections.IDictionary" ||
                interfaceName == "System.Collections.IList" ||
                interfaceName.StartsWith("System.Collections.Generic.IDictionary", StringComparison.Ordinal) ||
                interfaceName.StartsWith("System.Collections.Generic.IList", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 发射通用字典/集合类型成员的子元素：按 <c>x:Key</c> 以索引器赋值（<c>target[Key] = value;</c>），
    /// 缺少 <c>x:Key</c> 时报错。子元素类型本身即该集合类型时，展开其子元素装配到同一目标。
    /// </summary>
    private void EmitCollectionEntries(XamlObjectNode node, string targetExpression, IXamlTypeInfo collectionType)
    {
        for (var i = 0; i < node.ObjectChildren.Count; i++)
        {
            var child = node.ObjectChildren[i];
            if (IsPropertyElement(child, out _, out var nestedMemberName))
            {
                // 集合属性元素内不支持再嵌套属性元素。
                Report(XamlDiagnosticKind.PropertyElementNotFillable, child.Line, child.Column,
                    child.TypeName, nestedMemberName);
                continue;
            }

            var childType = _typeSystem.ResolveType(child.NamespaceUri, child.TypeName);
            if (childType == null)
            {
                Report(XamlDiagnosticKind.TypeNotFound, child.Line, child.Column, child.TypeName, child.NamespaceUri);
                continue;
            }

            // 子元素自身即该集合类型时，把其子元素装配到同一目标。
            if (IsSelfOrBaseOf(childType, collectionType))
            {
                EmitCollectionEntries(child, targetExpression, collectionType);
                continue;
            }

            // <c>x:Key</c> 为存入字典时的键。
            var keyAttribute = FindDirective(child, "Key");
            if (keyAttribute == null || string.IsNullOrWhiteSpace(keyAttribute.Value))
            {
                Report(XamlDiagnosticKind.ResourceEntryKeyMissing, child.Line, child.Column, child.TypeName);
                continue;
            }

            var entryExpression = EmitElementInstance(child, childType);
            if (entryExpression == null)
            {
                continue;
            }

            _body.Append(BodyIndent).Append(targetExpression).Append('[')
                .Append(XamlValueConverter.ToStringLiteral(keyAttribute.Value.Trim()))
                .Append("] = ").Append(entryExpression).Append(';').AppendLine();
        }
    }

    /// <summary>
    /// 发射集合属性的子元素，按顺序 Add 至目标集合；子元素类型须与元素类型兼容。
    /// </summary>
    private void EmitListEntries(XamlObjectNode node, string targetExpression, IXamlTypeInfo elementType)
    {
        for (var i = 0; i < node.ObjectChildren.Count; i++)
        {
            var child = node.ObjectChildren[i];
            if (IsPropertyElement(child, out _, out var nestedMemberName))
            {
                // 集合属性元素内不支持再嵌套属性元素。
                Report(XamlDiagnosticKind.PropertyElementNotFillable, child.Line, child.Column,
                    child.TypeName, nestedMemberName);
                continue;
            }

            var childType = _typeSystem.ResolveType(child.NamespaceUri, child.TypeName);
            if (childType == null)
            {
                Report(XamlDiagnosticKind.TypeNotFound, child.Line, child.Column, child.TypeName, child.NamespaceUri);
                continue;
            }

            if (!IsSelfOrBaseOf(childType, elementType))
            {
                Report(XamlDiagnosticKind.CollectionElementTypeMismatch, child.Line, child.Column,
                    childType.NamespaceQualifiedName, elementType.NamespaceQualifiedName, node.TypeName);
                continue;
            }

            // 设置器与触发器须有 Property，数据触发器须有 Path；
            // 缺少时报错而非静默跳过。
            if (IsSetterType(childType) && child.FindAttribute(SetterPropertyMemberName) == null)
            {
                Report(XamlDiagnosticKind.SetterPropertyMissing, child.Line, child.Column, child.TypeName);
                continue;
            }

            if (IsTriggerType(childType) && child.FindAttribute(SetterPropertyMemberName) == null)
            {
                Report(XamlDiagnosticKind.TriggerPropertyMissing, child.Line, child.Column, child.TypeName);
                continue;
            }

            if (IsDataTriggerType(childType) && child.FindAttribute(DataTriggerPathMemberName) == null)
            {
                Report(XamlDiagnosticKind.DataTriggerPathMissing, child.Line, child.Column, child.TypeName);
                continue;
            }

            var entryExpression = EmitElementInstance(child, childType);
            if (entryExpression == null)
            {
                continue;
            }

            _body.Append(BodyIndent).Append(targetExpression).Append(".Add(")
                .Append(entryExpression).Append(");").AppendLine();
        }
    }

    /// <summary>
    /// 把属性元素中的一个子元素转为表达式。
    /// 基元类型子元素直接发射为字面量；
    /// 无属性、无子元素的类型用构造；否则先构造并装配属性与子树，再发射为变量名。
    /// </summary>
    private string? EmitElementInstance(XamlObjectNode node, IXamlTypeInfo type)
    {
        if (type.PrimitiveKind != XamlPrimitiveKind.None)
        {
            if (!TryBuildElementValueExpression(node, type, out var literal))
            {
                return null;
            }

            return literal;
        }

        if (!HasAssignableAttributes(node) && node.ObjectChildren.Count == 0)
        {
            return "new " + type.FullName + "()";
        }

        var variableName = "__xaml" + _anonymousIndex++;
        _body.Append(BodyIndent).Append(type.FullName).Append(' ').Append(variableName)
            .Append(" = new ").Append(type.FullName).Append("();").AppendLine();
        EmitPropertyAssignments(node, type, variableName);
        EmitChildren(node, variableName, type);
        return variableName;
    }

    /// <summary>
    /// 属性元素到非集合属性的单项赋值：有内容文本时按成员类型转换为值表达式；
    /// 否则取首个对象子元素，其类型须能赋给成员类型。
    /// </summary>
    private void EmitObjectPropertyValue(XamlObjectNode node, string targetExpression, IXamlMemberInfo member)
    {
        if (member.MemberType == null)
        {
            Report(XamlDiagnosticKind.PropertyElementNotFillable, node.Line, node.Column, node.TypeName, member.Name);
            return;
        }

        var text = CollectText(node);
        if (text.Length > 0)
        {
            if (!XamlValueConverter.TryConvert(member.MemberType, text, out var literal))
            {
                ReportAtNodeText(XamlDiagnosticKind.ValueConvertFailed, node, text.Length, text,
                    member.MemberType.NamespaceQualifiedName, member.Name);
                return;
            }

            _body.Append(BodyIndent).Append(targetExpression).Append(" = ").Append(literal).Append(';').AppendLine();
            return;
        }

        var single = GetSingleObjectChild(node);
        if (single == null)
        {
            Report(XamlDiagnosticKind.PropertyElementNotFillable, node.Line, node.Column, node.TypeName, member.Name);
            return;
        }

        var childType = _typeSystem.ResolveType(single.NamespaceUri, single.TypeName);
        if (childType == null)
        {
            Report(XamlDiagnosticKind.TypeNotFound, single.Line, single.Column, single.TypeName, single.NamespaceUri);
            return;
        }

        if (!IsSelfOrBaseOf(childType, member.MemberType))
        {
            Report(XamlDiagnosticKind.PropertyElementNotFillable, single.Line, single.Column,
                single.TypeName, member.Name);
            return;
        }

        var valueExpression = EmitElementInstance(single, childType);
        if (valueExpression == null)
        {
            return;
        }

        _body.Append(BodyIndent).Append(targetExpression).Append(" = ").Append(valueExpression).Append(';')
            .AppendLine();
    }

    /// <summary>基元类型子元素 → 字面量表达式（仅由 <see cref="EmitElementInstance"/> 对基元类型调用）。</summary>
    private bool TryBuildElementValueExpression(XamlObjectNode node, IXamlTypeInfo type, out string expression)
    {
        var text = CollectText(node);
        if (!XamlValueConverter.TryConvert(type, text, out expression))
        {
            ReportAtNodeText(XamlDiagnosticKind.ValueConvertFailed, node, text.Length, text,
                type.NamespaceQualifiedName, node.TypeName);
            return false;
        }

        return true;
    }

    /// <summary>元素内容文本节点的串连。</summary>
    private static string CollectText(XamlObjectNode node)
    {
        StringBuilder? builder = null;
        for (var i = 0; i < node.Children.Count; i++)
        {
            if (node.Children[i] is XamlTextNode textNode)
            {
                builder ??= new StringBuilder();
                builder.Append(textNode.Text);
            }
        }

        return builder?.ToString() ?? string.Empty;
    }

    /// <summary>属性元素的首个对象子元素；无则为 <c>null</c>。</summary>
    private static XamlObjectNode? GetSingleObjectChild(XamlObjectNode node)
    {
        if (node.ObjectChildren.Count == 0)
        {
            return null;
        }

        return node.ObjectChildren[0];
    }

    private static bool IsSelfOrBaseOf(IXamlTypeInfo type, IXamlTypeInfo candidate)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            if (string.Equals(current.FullName, candidate.FullName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>宿主类是否具有指定名称的处理方法。</summary>
    private bool HasEventHandler(string handlerName)
    {
        if (string.IsNullOrEmpty(handlerName))
        {
            return false;
        }

        var member = _typeSystem.FindMember(_targetClass, handlerName, true);
        return member != null && member.Kind == XamlMemberKind.Method;
    }

    private bool HasControlsMember(IXamlTypeInfo type)
    {
        return _typeSystem.FindMember(type, "Controls", false) != null;
    }

    /// <summary>根元素类型须为宿主窗体类型自身或其基类。</summary>
    private bool IsAssignableToTargetClass(IXamlTypeInfo rootType)
    {
        for (var current = _targetClass; current != null; current = current.BaseType)
        {
            if (string.Equals(current.FullName, rootType.FullName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static XamlAttributeNode? FindDirective(XamlObjectNode node, string directiveName)
    {
        for (var i = 0; i < node.Attributes.Count; i++)
        {
            var attribute = node.Attributes[i];
            if (attribute.IsDirective && attribute.Name == directiveName)
            {
                return attribute;
            }
        }

        return null;
    }

    /// <summary>装配完整的生成源码文件。</summary>
    private string BuildSource()
    {
        var builder = new StringBuilder();
        builder.AppendLine("// <auto-generated />");
        builder.AppendLine("// 本文件由 Torlerel XAML 源生成器根据 .mxaml 自动生成，请勿手工修改。");
        builder.AppendLine("#nullable enable");
        builder.AppendLine();

        var namespaceName = _targetClass.NamespaceName;
        var hasNamespace = !string.IsNullOrEmpty(namespaceName);
        if (hasNamespace)
        {
            builder.Append("namespace ").Append(namespaceName).AppendLine();
            builder.AppendLine("{");
        }

        builder.Append(TypeIndent).Append("partial class ").Append(_targetClass.Name).AppendLine();
        builder.Append(TypeIndent).AppendLine("{");

        if (_fields.Length > 0)
        {
            builder.Append(MemberIndent).AppendLine("// ---- XAML 中 x:Name 声明的控件字段 ----");
            builder.Append(_fields);
            builder.AppendLine();
        }

        builder.Append(MemberIndent).AppendLine("/// <summary>由 XAML 源生成器生成的组件初始化方法。</summary>");
        builder.Append(MemberIndent).AppendLine("private void InitializeComponent()");
        builder.Append(MemberIndent).AppendLine("{");
        builder.Append(_body);
        builder.Append(MemberIndent).AppendLine("}");
        builder.AppendLine();

        // 供热重载用：清空现有内容后重跑 InitializeComponent。
        builder.Append(MemberIndent).AppendLine("/// <summary>");
        builder.Append(MemberIndent).AppendLine("/// 重建 XAML 内容：清空现有子控件后重新执行 InitializeComponent。");
        builder.Append(MemberIndent).AppendLine("/// 供热重载调用，可重复执行（幂等）。");
        builder.Append(MemberIndent).AppendLine("/// </summary>");
        builder.Append(MemberIndent).AppendLine("internal void RebuildXamlContentCore()");
        builder.Append(MemberIndent).AppendLine("{");
        builder.Append(MemberIndent).AppendLine("    this.SuspendLayout();");
        builder.Append(MemberIndent).AppendLine("    try");
        builder.Append(MemberIndent).AppendLine("    {");
        builder.Append(MemberIndent).AppendLine("        this.Controls.Clear();");
        builder.Append(MemberIndent).AppendLine("        InitializeComponent();");
        builder.Append(MemberIndent).AppendLine("    }");
        builder.Append(MemberIndent).AppendLine("    finally");
        builder.Append(MemberIndent).AppendLine("    {");
        builder.Append(MemberIndent).AppendLine("        this.ResumeLayout(true);");
        builder.Append(MemberIndent).AppendLine("    }");
        builder.Append(MemberIndent).AppendLine("}");

        builder.Append(TypeIndent).AppendLine("}");
        if (hasNamespace)
        {
            builder.AppendLine("}");
        }

        return builder.ToString();
    }

    private void Report(XamlDiagnosticKind kind, int line, int column, params object?[] messageArgs)
    {
        if (XamlDiagnosticCatalog.Get(kind).IsError)
        {
            _hasError = true;
        }

        _diagnostics.Add(new XamlDiagnostic(kind, new XamlSourceLocation(_filePath, line, column, 0), messageArgs));
    }

    /// <summary>诊断定位到属性值字符串内容。</summary>
    private void ReportAtValue(XamlDiagnosticKind kind, XamlAttributeNode attribute, params object?[] messageArgs)
    {
        if (XamlDiagnosticCatalog.Get(kind).IsError)
        {
            _hasError = true;
        }

        var location = attribute.ValueLine > 0
            ? new XamlSourceLocation(_filePath, attribute.ValueLine, attribute.ValueColumn, attribute.ValueLength)
            : new XamlSourceLocation(_filePath, attribute.Line, attribute.Column, 0);
        _diagnostics.Add(new XamlDiagnostic(kind, location, messageArgs));
    }

    /// <summary>诊断定位到元素内容文本（属性元素单值转换失败等）。</summary>
    private void ReportAtNodeText(XamlDiagnosticKind kind, XamlObjectNode node, int textLength, params object?[] messageArgs)
    {
        if (XamlDiagnosticCatalog.Get(kind).IsError)
        {
            _hasError = true;
        }

        var textNode = FindFirstTextNode(node);
        var location = textNode != null
            ? new XamlSourceLocation(_filePath, textNode.Line, textNode.Column, textLength)
            : new XamlSourceLocation(_filePath, node.Line, node.Column, 0);
        _diagnostics.Add(new XamlDiagnostic(kind, location, messageArgs));
    }

    private static XamlTextNode? FindFirstTextNode(XamlObjectNode node)
    {
        for (var i = 0; i < node.Children.Count; i++)
        {
            if (node.Children[i] is XamlTextNode textNode)
            {
                return textNode;
            }
        }

        return null;
    }

    private sealed class PendingBinding
    {
        public PendingBinding(string comment, string statement)
        {
            Comment = comment;
            Statement = statement;
        }

        public string Comment { get; }
        public string Statement { get; }
    }

    private sealed class PendingStatement
    {
        public PendingStatement(string comment, string statement)
        {
            Comment = comment;
            Statement = statement;
        }

        public string Comment { get; }
        public string Statement { get; }
    }
}
