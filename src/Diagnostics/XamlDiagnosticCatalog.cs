/*
 * Builds a fixed table of diagnostic definitions keyed by XamlDiagnosticKind, once, in a static
 * constructor. Each entry gets a title, a message template, a description, a severity and a
 * sequential ID, and XamlDiagnosticDefinition is an immutable record of those fields. The catalog
 * fills a dictionary for lookup by kind and a list that keeps registration order for All. Get
 * resolves a kind through the dictionary and falls back to the first registered entry, so an
 * unregistered kind still yields a usable definition. IDs come from registration position, so the
 * order of the Add calls is the numbering.
 */
using System;
using System.Collections.Generic;

namespace Torlerel.Xaml.Diagnostics
{
    /// <summary>
    /// 单条诊断语义定义（MFX 产品诊断目录条目）。
    /// 无 Roslyn 依赖，可直接被 netstandard2.0 源生成器引用。
    /// </summary>
    public sealed class XamlDiagnosticDefinition
    {
        public XamlDiagnosticDefinition(
            XamlDiagnosticKind kind,
            string id,
            string title,
            string messageFormat,
            string description,
            bool isError)
        {
            Kind = kind;
            Id = id;
            Title = title;
            MessageFormat = messageFormat;
            Description = description;
            IsError = isError;
        }

        /// <summary>诊断类别。</summary>
        public XamlDiagnosticKind Kind { get; }

        /// <summary>编号，规则 ID（如 MFX001）。</summary>
        public string Id { get; }

        /// <summary>显示标题。</summary>
        public string Title { get; }

        /// <summary>消息模板（支持 {0} 占位符）。</summary>
        public string MessageFormat { get; }

        /// <summary>详细说明。</summary>
        public string Description { get; }

        /// <summary>是否阻断生成（错误级别）。</summary>
        public bool IsError { get; }
    }

    /// <summary>
    /// XAML 前端 MFX 诊断语义目录。
    /// 与 <see cref="XamlDiagnosticKind"/> 一一对应，为源生成器/IDE 提供一致的标题、消息、说明与级别。
    /// </summary>
    public static class XamlDiagnosticCatalog
    {
        /// <summary>诊断类别名称。</summary>
        public const string Category = "Torlerel.Xaml";

        /// <summary>诊断编号前缀（如 MFX001）。</summary>
        public const string IdPrefix = "MFX";

        /// <summary>
        /// Lookup by kind for Get. Add fills this together with the ordered list, and neither
        /// changes after the static constructor ends.
        /// </summary>
        private static readonly Dictionary<XamlDiagnosticKind, XamlDiagnosticDefinition> Definitions;
        /// <summary>
        /// Keeps definitions in Add order: index 0 is the fallback Get uses, and each entry's
        /// position plus one is its numeric ID.
        /// </summary>
        private static readonly List<XamlDiagnosticDefinition> OrderedDefinitions;

        /// <summary>
        /// Registration order fixes every ID, so inserting, removing or moving an Add call
        /// renumbers all the entries after it. A second Add with a kind already present makes
        /// Dictionary.Add throw; that fails the type initializer, and every later use of the
        /// catalog then throws TypeInitializationException.
        /// </summary>
        static XamlDiagnosticCatalog()
        {
            Definitions = new Dictionary<XamlDiagnosticKind, XamlDiagnosticDefinition>();
            OrderedDefinitions = new List<XamlDiagnosticDefinition>();

            // Registered first, so it becomes MFX001 and is the entry Get falls back to. Its
            // template is just "{0}", so the whole message comes from the first argument.
            Add(XamlDiagnosticKind.ParseError,
                "XAML 解析失败", "{0}",
                "XAML 文本存在语法错误，或不是合法的 XML 文档。");

            Add(XamlDiagnosticKind.MissingClassDirective,
                "缺少 x:Class 指令", "XAML 根元素缺少 x:Class 指令，无法确定生成目标类；请添加 x:Class=\"命名空间.类名\"",
                "源生成器依据 x:Class 定位 partial 类，缺失时无法生成 InitializeComponent。");

            Add(XamlDiagnosticKind.TargetClassNotFound,
                "未找到目标类", "未找到 x:Class 指定的类型「{0}」，或该类型未声明为 partial",
                "目标类必须存在且使用 partial 修饰，源生成器才能补充 InitializeComponent 实现。");

            Add(XamlDiagnosticKind.UnsupportedNamespace,
                "不支持的命名空间映射", "命名空间「{0}」不是受支持的映射；请使用 clr-namespace:命名空间[;assembly=程序集名] 形式",
                "XAML 前端只支持 clr-namespace 形式的 CLR 命名空间映射。");

            Add(XamlDiagnosticKind.TypeNotFound,
                "未找到 XAML 元素类型", "无法解析元素类型「{0}」（命名空间：{1}）",
                "元素类型必须在可引用的程序集中存在，且名称与命名空间映射拼写一致。");

            Add(XamlDiagnosticKind.MemberNotFound,
                "未找到目标成员", "类型「{0}」上不存在可赋值的成员「{1}」",
                "属性名必须与目标类型上的公开属性、字段或事件名称完全一致。");

            Add(XamlDiagnosticKind.MemberNotWritable,
                "成员不可写", "类型「{0}」的成员「{1}」是只读的，无法在 XAML 中赋值",
                "XAML 属性赋值要求目标成员具有可写 setter 或不是 readonly 字段。");

            // Eighth entry, hence MFX008, the ID a value-conversion failure is reported under. Its
            // template takes the value, the target type name and the property as arguments 0 to 2.
            Add(XamlDiagnosticKind.ValueConvertFailed,
                "属性值转换失败", "无法把值「{0}」转换为类型「{1}」（属性：{2}）",
                "当前支持的类型：string / bool / 数值 / 枚举 / Color / Point / Size / Rectangle。");

            Add(XamlDiagnosticKind.EventHandlerNotFound,
                "未找到事件处理方法", "类型「{0}」上不存在事件处理方法「{1}」（事件：{2}）",
                "XAML 中引用的事件处理方法必须存在于 x:Class 指定的类（或其基类）上。");

            Add(XamlDiagnosticKind.RootTypeMismatch,
                "根元素类型与目标类不匹配", "根元素类型「{0}」不是目标类「{1}」本身或其基类型",
                "根元素应写成目标类自身，或写成目标类的某个基类型。");

            Add(XamlDiagnosticKind.ElementCannotContainChildren,
                "元素不能包含子元素", "类型「{0}」不是容器（缺少 Controls 成员），无法承载子元素",
                "只有容器类型（具备 Controls 集合）才能通过子元素挂载方式添加子控件。");

            Add(XamlDiagnosticKind.CannotAddChild,
                "无法添加子元素", "类型「{0}」的 Controls 集合不接受子元素类型「{1}」",
                "子控件类型必须可赋值给父容器 Controls 集合的元素类型。");

            Add(XamlDiagnosticKind.MarkupExtensionNotSupported,
                "标记扩展不受支持", "标记扩展「{0}」不受支持；受支持的有 x:Null / x:Type / x:Static / StaticResource / DynamicResource / Binding",
                "x: 语言命名空间下支持 x:Null、x:Type、x:Static；资源引用使用 StaticResource / DynamicResource，数据绑定使用 Binding。" +
                "其它标记扩展（如 WPF 专有的 RelativeSource、ElementName）不在支持范围内。");

            Add(XamlDiagnosticKind.MarkupExtensionArgumentInvalid,
                "标记扩展参数无效", "标记扩展「{0}」的参数「{1}」无效：{2}",
                "请检查标记扩展的参数个数、写法与类型引用的命名空间前缀是否正确。");

            Add(XamlDiagnosticKind.MultiplePositionalArguments,
                "标记扩展存在多个位置参数", "标记扩展「{0}」出现多个位置参数，当前仅支持一个",
                "位置参数只有一个；其余参数请写成「参数名=值」形式。");

            Add(XamlDiagnosticKind.BindingTargetNotBindable,
                "绑定目标不可绑定", "成员「{0}」没有对应的依赖属性，不能在 XAML 中建立绑定（绑定：{1}）",
                "BindingOperations.SetBinding 只能作用于依赖属性；请为需要绑定的成员改用依赖属性（如 Text）。");

            Add(XamlDiagnosticKind.BindingArgumentInvalid,
                "绑定参数无效", "绑定「{0}」的参数「{1}」无效：{2}",
                "本批支持 Path / Mode / UpdateSourceTrigger / FallbackValue / TargetNullValue；Converter 与 ConverterParameter 依赖资源系统，将在资源阶段提供。");

            Add(XamlDiagnosticKind.PropertyElementMemberNotFound,
                "属性元素成员不存在", "属性元素「{0}」引用的成员「{1}」在类型「{2}」上不存在",
                "属性元素写法为 <类型名.属性名>，属性名必须与目标类型（含基类链）上的公开成员完全一致。");

            Add(XamlDiagnosticKind.PropertyElementOwnerMismatch,
                "属性元素类型限定不匹配", "属性元素「{0}」的类型限定「{1}」不是当前元素类型「{2}」自身或其基类型",
                "属性元素的类型限定必须是当前元素类型或其某个基类型，否则无法确定属性归属。");

            Add(XamlDiagnosticKind.PropertyElementNotFillable,
                "属性元素成员不可填充", "属性元素「{0}」对应的成员「{1}」既不可写，也不是可填充的集合",
                "属性元素要求目标成员可写（对象属性）或为可填充集合（字典/列表）。");

            Add(XamlDiagnosticKind.ResourceEntryKeyMissing,
                "资源项缺少 x:Key", "资源项「{0}」缺少 x:Key 指令，无法确定资源键",
                "资源字典中的每一项都必须显式声明 x:Key（键通常为字符串）。");

            Add(XamlDiagnosticKind.ResourceTargetNotBindable,
                "资源引用目标不可写入", "资源引用「{0}」的目标成员「{1}」没有对应的依赖属性，无法写入资源值",
                "{StaticResource} / {DynamicResource} 依赖属性系统写入与刷新，目标成员必须是依赖属性。");

            Add(XamlDiagnosticKind.TypeValueUnresolved, "类型名属性值无法解析",
                "属性「{0}」的类型名值「{1}」无法解析为已知类型",
                "类型名属性值（如 Style.TargetType）写法为「类型简单名」或「命名空间.类型名」；简单名在默认 xmlns 对应命名空间中查找，命名空间限定名按其命名空间查找。请检查类型名拼写与命名空间是否正确。");

            Add(XamlDiagnosticKind.SetterPropertyMissing, "Setter 缺少 Property 声明",
                "Setter「{0}」缺少 Property 声明，无法确定要设置的目标属性",
                "每条 Setter 必须显式声明 Property=\"属性名\"，否则样式应用时无从解析目标依赖属性。");

            Add(XamlDiagnosticKind.CollectionElementTypeMismatch, "集合元素类型不匹配",
                "元素「{0}」不能添加到元素类型为「{1}」的集合（属性元素：{2}）",
                "集合属性元素（如 Style.Setters）中的子元素必须可赋值给集合声明的元素类型。");

            Add(XamlDiagnosticKind.TriggerPropertyMissing, "Trigger 缺少 Property 声明",
                "Trigger「{0}」缺少 Property 声明，无法确定条件所比较的目标属性",
                "属性触发器必须显式声明 Property=\"属性名\"（如 Property=\"Checked\"），否则运行期无从解析条件属性，该触发器不会生效。");

            Add(XamlDiagnosticKind.DataTriggerPathMissing, "DataTrigger 缺少 Path 声明",
                "DataTrigger「{0}」缺少 Path 声明，无法确定条件的数据来源",
                "数据触发器必须显式声明 Path=\"数据路径\"（如 Path=\"Counter\"），否则运行期无从解析数据源，该触发器不会生效。");

            // Passes isError: false, so IsError is false for this kind. Only this entry and the
            // ones for attached-property targets, disabled hot reload and an unbuilt host project
            // override the default of true.
            Add(XamlDiagnosticKind.RuntimeFeatureNotSupported, "运行时构建器暂不支持该写法",
                "运行时构建器当前阶段尚不支持「{0}」，该项已被跳过",
                "运行时对象构建器按批次实现：普通属性赋值、元素文本与子元素挂载已支持；事件订阅、附加属性、标记扩展（资源/绑定）与属性元素将在后续批次补齐。",
                isError: false);

            // Keeps the default isError of true although it sits among the runtime entries, so a
            // failed instantiation counts as an error.
            Add(XamlDiagnosticKind.RuntimeInstantiationFailed, "运行时实例化失败",
                "无法实例化类型「{0}」：{1}",
                "运行时对象构建器通过公共无参构造函数创建元素实例；缺少无参构造、类型为抽象类或构造函数抛出异常都会导致该元素（及其子树）被跳过。");

            Add(XamlDiagnosticKind.AttachedPropertyTargetNotSupported, "附加属性目标不支持写入",
                "类型「{0}」未实现依赖对象接口，无法写入附加属性「{1}」",
                "附加属性（如 GridPanel.Row、DockPanel.Dock）的值存放在依赖属性系统中，目标对象必须实现 IDependencyObject（Torlerel 控件均满足）；非依赖对象无法承载附加属性值，该项会被跳过。",
                isError: false);

            Add(XamlDiagnosticKind.RuntimeHotReloadDisabled, "运行期 XAML 热重载已禁用",
                "运行期 XAML 热重载在当前构建中已被禁用（特性开关 Torlerel.Xaml.HotReload = false），运行期文件模式不可用：{0}",
                "Torlerel 以特性开关控制运行期 XAML 能力：发布构建（Release / 裁剪 / AOT / 移动端）会显式注入 Torlerel.Xaml.HotReload = false，使运行期加载器与反射类型系统被裁剪器整链移除，以满足 AOT 与包体积要求（风险清单 R-07）。该场景请改用编译期 .mxaml；确需运行时加载时可在发布配置中撤销该注入（不注入即默认开启），但会重新引入反射依赖，移动端不保证可用。",
                isError: false);

            // Last entry, MFX032. Its template has no placeholder, so string.Format ignores any
            // message arguments passed with this kind.
            Add(XamlDiagnosticKind.HostProjectNotBuilt, "宿主项目尚未生成",
                "项目尚未生成，暂时无法解析项目内的类型与事件处理方法；请先生成项目（Ctrl+Shift+B）",
                "XAML 中引用的项目内类型与事件处理方法取自宿主项目的输出程序集，而该程序集只有生成之后才存在。此提示会在生成完成后自动消失；在此之前预览与诊断只覆盖框架类型。注意判定依据是输出文件是否存在，因此「从未生成过」与「输出被清理掉」都会触发本提示。",
                isError: false);
        }

        /// <summary>
        /// 按类别取得诊断定义；未登记时回退到 ParseError 条目（防御性编程，不抛异常）。
        /// </summary>
        public static XamlDiagnosticDefinition Get(XamlDiagnosticKind kind)
        {
            // TryGetValue avoids a KeyNotFoundException for a kind with no entry, such as an enum
            // value cast from an unused integer. In that case OrderedDefinitions[0], the
            // ParseError entry, is returned.
            return Definitions.TryGetValue(kind, out var definition) ? definition : OrderedDefinitions[0];
        }

        /// <summary>全部诊断定义（按登记顺序）。</summary>
        public static IReadOnlyList<XamlDiagnosticDefinition> All => OrderedDefinitions;

        /// <summary>
        /// isError defaults to true, so only entries that pass false are non-blocking.
        /// </summary>
        private static void Add(XamlDiagnosticKind kind, string title, string messageFormat, string description, bool isError = true)
        {
            // The ID is the new entry's one-based position, padded to three digits. With 7 entries
            // already present, Count + 1 is 8 and ToString("D3") gives "008", so the ID is
            // "MFX008"; from the thousandth entry on, the number grows to four digits.
            var id = IdPrefix + (OrderedDefinitions.Count + 1).ToString("D3");
            var definition = new XamlDiagnosticDefinition(kind, id, title, messageFormat, description, isError);
            // The dictionary is written before the list, so a duplicate kind throws before the
            // list grows, and the two collections stay the same length.
            Definitions.Add(kind, definition);
            OrderedDefinitions.Add(definition);
        }
    }
}
