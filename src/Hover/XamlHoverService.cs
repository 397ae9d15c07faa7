/*
 * Builds the hover tooltip for a cursor position in XAML text. GetHover classifies the position
 * with XamlCompletionAnalyzer and takes the identifier under the cursor. It then dispatches on the
 * context kind to one describer each for elements, members, attribute values, markup extensions
 * and resource keys; every describer returns null when it has nothing to show. Describers collect
 * XamlHoverLine rows and wrap them in a XamlHoverInfo. InsertSummary always puts a summary first,
 * whenever it is called. Types and members are looked up through IXamlTypeSystem and
 * XamlContextResolver, markup extension text comes from a fixed table, and resource keys are
 * searched only within the same document text.
 */
using System.Collections.Generic;
using Torlerel.Xaml.Completion;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.Hover
{
    /// <summary>
    /// 悬浮提示的内容。title 是悬浮框第一行；lines 是正文行，每行由"标签 + 值"组成，编辑器按行渲染。
    /// </summary>
    public sealed class XamlHoverInfo
    {
        /// <summary>
        /// A zero-length array has no element to change, so one shared instance serves every info
        /// built without lines.
        /// </summary>
        private static readonly IReadOnlyList<XamlHoverLine> EmptyLines = new XamlHoverLine[0];

        public XamlHoverInfo(string title, IReadOnlyList<XamlHoverLine> lines = null)
        {
            // Null is stored as an empty string, so renderers never need a null check on Title or
            // Lines.
            Title = title ?? string.Empty;
            Lines = lines ?? EmptyLines;
        }

        public string Title { get; }

        public IReadOnlyList<XamlHoverLine> Lines { get; }
    }

    /// <summary>
    /// 悬浮框的一行。Label 为空时表示这是一段直接展示的文本（如 summary、MarkupExtension 说明）。
    /// </summary>
    public sealed class XamlHoverLine
    {
        public XamlHoverLine(string label, string value)
        {
            // Both parts are normalized to empty strings; an empty Label is the signal for a plain
            // description row.
            Label = label ?? string.Empty;
            Value = value ?? string.Empty;
        }

        /// <summary>行标签（"属性"、"类型"、"可写"等）；为空时整行作为说明文本展示。</summary>
        public string Label { get; }

        /// <summary>行内容。</summary>
        public string Value { get; }
    }

    /// <summary>
    /// 悬浮说明服务。按光标位置识别元素 / 属性 / 属性值 / MarkupExtension / 资源键，
    /// 输出类型全名、成员种类与类型、依赖属性字段名、枚举可选值等。
    /// </summary>
    public static class XamlHoverService
    {
        /// <summary>
        /// 固定的 MarkupExtension 说明。
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> MarkupExtensionDescriptions =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "Binding", "数据绑定：把该属性绑定到数据源（Path / Mode / FallbackValue 等）" },
                { "StaticResource", "静态资源引用：按 x:Key 查找资源，编译期解析一次" },
                { "DynamicResource", "动态资源引用：按 x:Key 查找资源，运行期随主题变化刷新" },
                { "x:Type", "类型引用：以 System.Type 对象作为属性值" },
                { "x:Static", "静态成员引用：取目标的静态字段 / 属性值" }
            };

        /// <summary>
        /// 获取指定位置的悬浮说明；该位置没有可说明的内容时返回 null。
        /// </summary>
        public static XamlHoverInfo GetHover(string text, int line, int column, IXamlTypeSystem typeSystem)
        {
            // Empty or null text returns before any analysis is attempted.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // A context of kind None means the cursor is not on anything this service can
            // describe.
            XamlCompletionContext context = XamlCompletionAnalyzer.Analyze(text, line, column);
            if (context.Kind == XamlCompletionKind.None)
            {
                return null;
            }

            // The token can carry a prefix, such as "local:App"; the element and member describers
            // split it themselves.
            string token = XamlCompletionAnalyzer.GetIdentifierAt(text, line, column);
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            // Start and end tags are described alike, and attribute names and property elements
            // share the member path; kinds without a case get no hover.
            switch (context.Kind)
            {
                case XamlCompletionKind.ElementName:
                case XamlCompletionKind.EndElementName:
                    return DescribeElement(context, token, typeSystem);
                case XamlCompletionKind.AttributeName:
                case XamlCompletionKind.PropertyElement:
                    return DescribeMember(context, token, typeSystem);
                case XamlCompletionKind.AttributeValue:
                    return DescribeAttributeValue(context, token, typeSystem);
                case XamlCompletionKind.MarkupExtension:
                    return DescribeMarkupExtension(token);
                case XamlCompletionKind.ResourceKey:
                    return DescribeResourceKey(text, token);
                default:
                    return null;
            }
        }

        /// <summary>
        /// 描述光标所在的元素类型：摘要、基类型、命名空间与种类。
        /// </summary>
        private static XamlHoverInfo DescribeElement(XamlCompletionContext context, string token, IXamlTypeSystem typeSystem)
        {
            // Only the element, member and value paths need the type system; markup extensions and
            // resource keys are described without it.
            if (typeSystem == null)
            {
                return null;
            }

            string prefix;
            string localName;
            // "local:App" splits into "local" and "App", while "Button" gives an empty prefix, so
            // an unprefixed name resolves only if the context maps the empty prefix.
            XamlContextResolver.SplitQualified(token, out prefix, out localName);

            string namespaceUri;
            // An unknown prefix, or one mapped to an empty URI, yields no hover instead of a
            // guessed type.
            if (!context.Namespaces.TryGetValue(prefix, out namespaceUri) || string.IsNullOrEmpty(namespaceUri))
            {
                return null;
            }

            IXamlTypeInfo type = typeSystem.ResolveType(namespaceUri, localName);
            if (type == null)
            {
                return null;
            }

            List<XamlHoverLine> lines = new List<XamlHoverLine>();
            // The list is still empty here, but InsertSummary inserts at index 0 anyway, so the
            // summary leads the rows that follow.
            InsertSummary(lines, type.Summary);
            if (type.BaseType != null)
            {
                // Types with no base type simply get no base-type row.
                lines.Add(new XamlHoverLine("基类型", type.BaseType.NamespaceQualifiedName));
            }

            lines.Add(new XamlHoverLine("命名空间", type.NamespaceName));
            lines.Add(new XamlHoverLine("种类", DescribeTypeKind(type.Kind)));

            // The title is the token as written, prefix included.
            return new XamlHoverInfo(token, lines);
        }

        /// <summary>
        /// 描述光标所在的属性名或属性元素名：属性种类与类型、依赖属性字段名。
        /// </summary>
        private static XamlHoverInfo DescribeMember(XamlCompletionContext context, string token, IXamlTypeSystem typeSystem)
        {
            string memberName;
            string prefix;
            // The prefix is discarded; the member is looked up on the owner type by local name
            // only, and a property element's owner qualifier ("Window.Resources") is dropped too.
            XamlContextResolver.SplitQualified(token, out prefix, out memberName);
            // For "Resources" taken from "Window.Resources", LastIndexOf returns 6 and the name
            // becomes "Resources"; with no dot it returns -1, so the substring starts at 0 and
            // keeps the whole name.
            memberName = memberName.Substring(memberName.LastIndexOf('.') + 1);

            // The owner comes from the context rather than from the token, and a null type system
            // already makes ResolveOwner return null before FindMember is reached.
            IXamlTypeInfo owner = XamlContextResolver.ResolveOwner(context, typeSystem);
            if (owner == null)
            {
                return null;
            }

            IXamlMemberInfo member = typeSystem.FindMember(owner, memberName, false);
            if (member != null)
            {
                // The title is the bare member name, with no prefix or owner qualifier.
                return new XamlHoverInfo(memberName, BuildMemberLines(member));
            }

            return null;
        }

        /// <summary>
        /// 描述光标所在的属性值：事件处理器、枚举值或带类型的普通值。
        /// </summary>
        private static XamlHoverInfo DescribeAttributeValue(XamlCompletionContext context, string token, IXamlTypeSystem typeSystem)
        {
            // Without an attribute name, there is no member whose value could be described.
            string attributeName = context.AttributeName;
            if (string.IsNullOrEmpty(attributeName))
            {
                return null;
            }

            // {Binding ...} 之类 MarkupExtension 内部的光标不是宿主属性值。
            if (XamlContextResolver.IsInsideOpenMarkupExtension(context.Prefix))
            {
                return null;
            }

            // The member is found by the attribute name, not by the token under the cursor; the
            // token is the value itself.
            IXamlMemberInfo member = XamlContextResolver.FindOwnerMember(context, typeSystem);
            if (member == null)
            {
                return null;
            }

            // For an event, the value under the cursor is taken to be the handler method's name.
            if (member.Kind == XamlMemberKind.Event)
            {
                List<XamlHoverLine> lines = new List<XamlHoverLine>();
                InsertSummary(lines, member.Summary);
                lines.Add(new XamlHoverLine("事件", attributeName));
                lines.Add(new XamlHoverLine("处理方法", token));

                // A signature row is added only when the event's type is a delegate with
                // parameters.
                AppendDelegateSignature(lines, member.MemberType);

                return new XamlHoverInfo(attributeName, lines);
            }

            // For enums, the row shows the token as written and does not check it against the
            // allowed names.
            IXamlTypeInfo memberType = member.MemberType;
            if (memberType != null && memberType.Kind == XamlTypeKind.Enum)
            {
                // With names {"Left", "Right"}, the allowed-values row reads "Left | Right".
                IReadOnlyList<string> enumNames = memberType.GetEnumMemberNames();
                List<XamlHoverLine> lines = new List<XamlHoverLine>();
                InsertSummary(lines, member.Summary);
                lines.Add(new XamlHoverLine("枚举", memberType.NamespaceQualifiedName));
                lines.Add(new XamlHoverLine("当前值", token));
                // An enum that reports no names gets no allowed-values row rather than an empty
                // one.
                if (enumNames.Count > 0)
                {
                    lines.Add(new XamlHoverLine("可选值", string.Join(" | ", enumNames)));
                }

                return new XamlHoverInfo(attributeName, lines);
            }

            // Any other member gets the same rows as hovering over its name, titled with the
            // attribute name.
            return new XamlHoverInfo(attributeName, BuildMemberLines(member));
        }

        /// <summary>
        /// 描述光标所在的 MarkupExtension 名。
        /// </summary>
        private static XamlHoverInfo DescribeMarkupExtension(string token)
        {
            // The lookup is ordinal and case-sensitive and covers only the five table entries, so
            // "binding" or an unlisted extension returns null, and "x:Type" matches only if the
            // token keeps its prefix.
            string description;
            if (!MarkupExtensionDescriptions.TryGetValue(token, out description))
            {
                return null;
            }

            // An empty label makes the renderer show the whole row as description text.
            return new XamlHoverInfo(token, new[] { new XamlHoverLine(string.Empty, description) });
        }

        /// <summary>
        /// 描述 {StaticResource xxx} / {DynamicResource xxx} 中被引用的资源键及其声明位置。
        /// </summary>
        private static XamlHoverInfo DescribeResourceKey(string text, string token)
        {
            // This path always produces a hover, even when the key is never declared.
            List<XamlHoverLine> lines = new List<XamlHoverLine> { new XamlHoverLine("资源键", token) };

            int declLine;
            int declColumn;
            // Only the same document text is searched, so keys from other resource files count as
            // not found.
            bool declared = XamlCompletionAnalyzer.TryFindResourceKey(text, token, out declLine, out declColumn);
            // The declaration row is always present; when nothing is found, its value says so
            // instead of giving a line and column.
            lines.Add(declared
                ? new XamlHoverLine("声明位置", "第 " + declLine + " 行 第 " + declColumn + " 列")
                : new XamlHoverLine("声明位置", "本文档内未找到同名 x:Key"));

            return new XamlHoverInfo(token, lines);
        }

        /// <summary>
        /// 把 summary 作为第一行正文插入。
        /// </summary>
        private static void InsertSummary(List<XamlHoverLine> lines, string summary)
        {
            // An empty or null summary adds no row; otherwise inserting at 0 keeps it first, even
            // after rows were already added.
            if (!string.IsNullOrEmpty(summary))
            {
                lines.Insert(0, new XamlHoverLine(string.Empty, summary));
            }
        }

        /// <summary>
        /// 为成员构造悬浮行。
        /// </summary>
        private static List<XamlHoverLine> BuildMemberLines(IXamlMemberInfo member)
        {
            List<XamlHoverLine> lines = new List<XamlHoverLine>();
            // A member with no known type still gets a type row, with a placeholder in place of
            // the name.
            string memberTypeName = member.MemberType != null ? member.MemberType.NamespaceQualifiedName : "（类型未知）";

            InsertSummary(lines, member.Summary);

            // Events show the delegate type and signature and skip the writable and
            // dependency-property rows.
            if (member.Kind == XamlMemberKind.Event)
            {
                lines.Add(new XamlHoverLine("事件", memberTypeName));
                AppendDelegateSignature(lines, member.MemberType);
                return lines;
            }

            // The kind text has a trailing space, so a Property of type System.String reads "属性
            // System.String"; other kinds get no prefix, only the type name.
            lines.Add(new XamlHoverLine("类型", DescribeMemberKind(member.Kind) + memberTypeName));
            lines.Add(new XamlHoverLine("可写", member.IsWritable ? "是" : "否"));
            // The dependency-property row appears only when the type system reports a field name.
            if (!string.IsNullOrEmpty(member.DependencyPropertyFieldName))
            {
                lines.Add(new XamlHoverLine("依赖属性", member.DependencyPropertyFieldName));
            }
            return lines;
        }

        /// <summary>
        /// 把事件依附的委托的 Invoke 签名（参数类型列表）作为一行追加。
        /// </summary>
        private static void AppendDelegateSignature(List<XamlHoverLine> lines, IXamlTypeInfo delegateType)
        {
            // A null type or a non-delegate type adds nothing.
            if (delegateType == null || delegateType.Kind != XamlTypeKind.Delegate)
            {
                return;
            }

            IReadOnlyList<string> parameters = delegateType.GetDelegateInvokeParameterTypes();
            // A delegate with no parameters gets no signature row.
            if (parameters.Count == 0)
            {
                return;
            }

            // The return type is written as void in every case; only the parameter list comes from
            // the type system, so parameters "A" and "B" give "void (A, B)".
            lines.Add(new XamlHoverLine("处理器签名", "void (" + string.Join(", ", parameters) + ")"));
        }

        /// <summary>
        /// The trailing space lets the result be put straight before a type name; any kind other
        /// than Property or Field maps to an empty string.
        /// </summary>
        private static string DescribeMemberKind(XamlMemberKind kind)
        {
            switch (kind)
            {
                case XamlMemberKind.Property: return "属性 ";
                case XamlMemberKind.Field: return "字段 ";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Kinds without a case map to "未知" rather than throwing.
        /// </summary>
        private static string DescribeTypeKind(XamlTypeKind kind)
        {
            switch (kind)
            {
                case XamlTypeKind.Class: return "类";
                case XamlTypeKind.Struct: return "结构体";
                case XamlTypeKind.Interface: return "接口";
                case XamlTypeKind.Enum: return "枚举";
                case XamlTypeKind.Delegate: return "委托";
                default: return "未知";
            }
        }
    }
}
