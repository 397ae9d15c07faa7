/*
 * Tests the editor services against one fixed markup document and a type system compiled from stub
 * sources plus a MainWindow code-behind. At turns a needle and an offset into the 1-based line and
 * column an editor sends. Analyze, Complete and Hover call the services at that position. Each
 * test therefore names a place by the text around it, not by coordinates.
 */
using Torlerel.Xaml.Completion;
using Torlerel.Xaml.Hover;
using Torlerel.Xaml.Navigation;
using Torlerel.Xaml.SourceGenerator;
using Torlerel.Xaml.TypeSystem;
using Xunit;

namespace Torlerel.Xaml.Tests;

/// <summary>Completion, hover and go-to-definition as an editor calls them, over RoslynXamlTypeSystem.</summary>
public class EditorServicesTests
{
    /// <summary>
    /// The document gives each context a place to land. It declares the default prefix and c for
    /// the same CLR namespace and one key, Accent, and it references a key, Missing, that is never
    /// declared. It also has a Click handler, a Binding with arguments, a comment holding an
    /// apostrophe, and element text. It is seven lines long.
    /// </summary>
    private const string Markup =
        "<Window xmlns=\"clr-namespace:Torlerel.Controls\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n" +
        "    xmlns:c=\"clr-namespace:Torlerel.Controls\" x:Class=\"App.MainWindow\">\n" +
        "  <Window.Resources><x:String x:Key=\"Accent\">a</x:String></Window.Resources>\n" +
        "  <Button Click=\"OnSave\" Anchor=\"Top\" Text=\"{StaticResource Accent}\" Tag=\"{Binding Name}\" />\n" +
        "  <c:Slider Value=\"1\" Tag=\"{DynamicResource Missing}\" Text=\"{Binding Name, Converter={StaticResource Accent}, Mode=OneWay}\" />\n" +
        "  <!-- it's a label --><Label>hello</Label>\n" +
        "</Window>";

    /// <summary>
    /// OnSave fits the (object, EventArgs) signature of Click, while OnOther takes an int, so only
    /// OnSave should be offered as a handler.
    /// </summary>
    private static readonly IXamlTypeSystem TypeSystem = new RoslynXamlTypeSystem(TestCompilation.Create(TestCompilation.StubSources.Append(@"
namespace App
{
    public partial class MainWindow : Torlerel.Controls.Window
    {
        private void OnSave(object? sender, System.EventArgs e) { }
        private void OnOther(int value) { }
    }
}").ToArray()));

    /// <summary>The 1-based position of the character <paramref name="offset"/> past the first <paramref name="needle"/>.</summary>
    private static (int Line, int Column) At(string needle, int offset)
    {
        var index = Markup.IndexOf(needle, StringComparison.Ordinal) + offset;
        var lineStart = Markup.LastIndexOf('\n', index - 1) + 1;
        return (Markup.Take(index).Count(c => c == '\n') + 1, index - lineStart + 1);
    }

    private static XamlCompletionContext Analyze(string needle, int offset)
    {
        var (line, column) = At(needle, offset);
        return XamlCompletionAnalyzer.Analyze(Markup, line, column);
    }

    private static IEnumerable<string> Complete(string needle, int offset)
    {
        // Each item becomes "Kind Name", with its parameter types in parentheses when it has any,
        // so whole lists compare with Assert.Equal.
        return XamlCompletionService.GetCompletions(Analyze(needle, offset), TypeSystem)
            .Select(item => item.Kind + " " + item.Name + (item.ParameterTypes.Count > 0 ? "(" + string.Join(", ", item.ParameterTypes) + ")" : string.Empty));
    }

    private static XamlHoverInfo? Hover(string needle, int offset)
    {
        var (line, column) = At(needle, offset);
        return XamlHoverService.GetHover(Markup, line, column, TypeSystem);
    }

    [Fact]
    public void Completion_OffersTheOwnersMembers()
    {
        // The prefix "An" matches only Anchor. At the start of Click the prefix is empty, so Click
        // is offered among the other members.
        Assert.Equal(new[] { "Property Anchor" }, Complete("Anchor", 2));
        Assert.Contains("Event Click", Complete("Click", 0));
    }

    [Fact]
    public void Hover_DescribesAMemberWithItsDependencyProperty()
    {
        // Offset 1 puts the caret inside the attribute name. The hover must give the property's
        // type and the static field that backs it.
        var hover = Hover("Anchor", 1)!;
        Assert.Equal("Anchor", hover.Title);
        Assert.Contains(hover.Lines, line => line.Label == "类型" && line.Value == "属性 Torlerel.Controls.AnchorStyles");
        Assert.Contains(hover.Lines, line => line.Label == "依赖属性" && line.Value == "global::Torlerel.Controls.Control.AnchorProperty");
    }

    [Fact]
    public void Navigation_FindsTheKeyDeclarationOfAResourceReference()
    {
        var (line, column) = At("Accent}", 2);
        var target = XamlNavigationService.FindDefinitionInDocument(Markup, line, column)!;
        Assert.Equal(At("Accent\"", 0), (target.Line, target.Column));
    }

    /// <summary>
    /// Each row gives a caret and the context expected there: the kind, the typed prefix, the owner
    /// type where one applies, and where the replaced text starts. For example, "Window.Resources"
    /// at offset 9 puts the caret after "Window.Re", giving PropertyElement, prefix "Re" and owner
    /// Window. "Label&gt;\n" is used so that the replace position matches the closing tag and not
    /// the opening one.
    /// </summary>
    [Theory]
    [InlineData("c:Slider", 3, XamlCompletionKind.ElementName, "c:S", null, "c:Slider")]
    [InlineData("/Label>", 2, XamlCompletionKind.EndElementName, "L", null, "Label>\n")]
    [InlineData("Window.Resources", 9, XamlCompletionKind.PropertyElement, "Re", "Window", "Resources")]
    [InlineData("Anchor", 2, XamlCompletionKind.AttributeName, "An", "Button", "Anchor")]
    [InlineData("Top", 1, XamlCompletionKind.AttributeValue, "T", "Button", "Top")]
    [InlineData("StaticResource", 6, XamlCompletionKind.MarkupExtension, "Static", null, "StaticResource")]
    [InlineData("Accent}", 2, XamlCompletionKind.ResourceKey, "Ac", null, "Accent}")]
    public void Analyze_YieldsEachContextKind(string needle, int offset, XamlCompletionKind kind, string prefix, string? owner, string replaceAt)
    {
        var context = Analyze(needle, offset);
        Assert.Equal(kind, context.Kind);
        Assert.Equal(prefix, context.Prefix);
        // An empty or null OwnerTypeName counts as no owner, so rows without an owner expect null.
        Assert.Equal(owner, string.IsNullOrEmpty(context.OwnerTypeName) ? null : context.OwnerTypeName);
        Assert.Equal(At(replaceAt, 0), (context.ReplaceLine, context.ReplaceColumn));
        if (owner != null)
        {
            // Every owner in these rows uses the default prefix, which maps to this CLR namespace.
            Assert.Equal("clr-namespace:Torlerel.Controls", context.OwnerNamespaceUri);
        }
    }

    [Fact]
    public void Analyze_CarriesTheAttributeClassKeysAndExpectedClosingTag()
    {
        // Inside Top, the context also carries the attribute being edited, the x:Class value and
        // every declared x:Key. Only Accent is there, because Missing is referenced but never
        // declared.
        var value = Analyze("Top", 1);
        Assert.Equal("Anchor", value.AttributeName);
        Assert.Equal("App.MainWindow", value.ClassName);
        Assert.Equal(new[] { "Accent" }, value.ResourceKeys);
        // Inside a closing tag, the expected name is taken from the element still open, Label.
        Assert.Equal("Label", Analyze("/Label>", 2).ExpectedElementName);
    }

    [Fact]
    public void Analyze_IsNoneInTextInAFinishedAttributeAndOutOfRange()
    {
        Assert.Equal(XamlCompletionKind.None, Analyze("hello", 2).Kind);
        Assert.Equal(XamlCompletionKind.None, Analyze("it's", 2).Kind);
        Assert.Equal(XamlCompletionKind.None, Analyze("\" Anchor", 1).Kind);
        Assert.Equal(XamlCompletionKind.None, XamlCompletionAnalyzer.Analyze(Markup, 99, 1).Kind);
        Assert.Equal(XamlCompletionKind.None, XamlCompletionAnalyzer.Analyze(Markup, 0, 1).Kind);
    }

    [Fact]
    public void Completion_OffersEnumValuesHandlersAndPrefixedElements()
    {
        // At the start of Top the prefix is empty, so every AnchorStyles member is offered, in
        // declaration order.
        Assert.Equal(new[] { "EnumMember None", "EnumMember Top", "EnumMember Bottom", "EnumMember Left", "EnumMember Right" }, Complete("Top", 0));
        // With the prefix "On", the existing OnSave is offered, and a new method named after the
        // prefix is proposed with the event's parameter types. OnOther is left out because its int
        // parameter does not fit.
        Assert.Equal(new[] { "EventHandler OnSave", "EventHandlerDeclaration On(System.Object, System.EventArgs)" }, Complete("OnSave", 2));
        // With an empty prefix, the proposed declaration is named On plus the event name, Click.
        Assert.Equal(new[] { "EventHandlerDeclaration OnClick(System.Object, System.EventArgs)" }, Complete("OnSave", 0).Skip(1));
        // The c: prefix stays in the offered element name.
        Assert.Equal(new[] { "Element c:Slider" }, Complete("c:Slider", 3));
    }

    [Fact]
    public void Completion_OffersExtensionsKeysAndTheClosingTag()
    {
        // Each context here has one answer: the extension matching "Static", the declared key
        // matching "Ac", and the element that is still open for the closing tag.
        Assert.Equal(new[] { "MarkupExtension StaticResource" }, Complete("StaticResource", 6));
        Assert.Equal(new[] { "ResourceKey Accent" }, Complete("Accent}", 2));
        Assert.Equal(new[] { "Element Label" }, Complete("/Label>", 2));
    }

    /// <summary>
    /// Each row names a caret, the title expected there, and one label and value pair the hover
    /// must contain. A caret on the handler name is titled with the event, Click. The Accent and
    /// Missing rows show the key's declaration being found and not found.
    /// </summary>
    [Theory]
    [InlineData("Button", 0, "Button", "基类型", "Torlerel.Controls.Control")]
    [InlineData("Window.Resources", 9, "Resources", "类型", "属性 Torlerel.Core.Resources.ResourceDictionary")]
    [InlineData("OnSave", 2, "Click", "处理器签名", "void (System.Object, System.EventArgs)")]
    [InlineData("Top", 1, "Anchor", "可选值", "None | Top | Bottom | Left | Right")]
    [InlineData("1\" Tag", 0, "Value", "依赖属性", "global::Torlerel.Controls.Slider.ValueProperty")]
    [InlineData("Binding", 2, "Binding", "", "数据绑定：把该属性绑定到数据源（Path / Mode / FallbackValue 等）")]
    [InlineData("Accent}", 2, "Accent", "声明位置", "第 3 行 第 38 列")]
    [InlineData("Missing", 2, "Missing", "声明位置", "本文档内未找到同名 x:Key")]
    public void Hover_DescribesEachKindOfPosition(string needle, int offset, string title, string label, string value)
    {
        var hover = Hover(needle, offset)!;
        Assert.Equal(title, hover.Title);
        Assert.Contains(hover.Lines, line => line.Label == label && line.Value == value);
    }

    [Fact]
    public void Hover_IsNullInsideAnOpenMarkupExtensionAndInText()
    {
        // A caret inside a Binding's arguments, at Name or at Mode, or in element text gives no
        // hover at all.
        Assert.Null(Hover("Name}", 1));
        Assert.Null(Hover("Mode=", 1));
        Assert.Null(Hover("hello", 2));
    }

    [Fact]
    public void Navigation_RefusesUnknownKeysAndOtherPositions()
    {
        // Missing has no x:Key to go to, and a handler name is not a resource reference, so both
        // give null.
        var (line, column) = At("Missing", 2);
        Assert.Null(XamlNavigationService.FindDefinitionInDocument(Markup, line, column));
        (line, column) = At("OnSave", 2);
        Assert.Null(XamlNavigationService.FindDefinitionInDocument(Markup, line, column));
    }

    [Fact]
    public void EventHandlerReference_NamesTheClassAndMethodOnlyOnAnEventValue()
    {
        var (line, column) = At("OnSave", 2);
        // The handler name resolves to the x:Class and the method named in the Click value.
        Assert.True(XamlNavigationService.TryGetEventHandlerReference(Markup, line, column, TypeSystem, out var className, out var methodName));
        Assert.Equal(("App.MainWindow", "OnSave"), (className, methodName));

        // The lookup answers false without a type system, once x:Class is removed, on a non-event
        // value such as Top, and inside a Binding.
        Assert.False(XamlNavigationService.TryGetEventHandlerReference(Markup, line, column, null!, out _, out _));
        Assert.False(XamlNavigationService.TryGetEventHandlerReference(Markup.Replace(" x:Class=\"App.MainWindow\"", string.Empty), line, column, TypeSystem, out _, out _));
        (line, column) = At("Top", 1);
        Assert.False(XamlNavigationService.TryGetEventHandlerReference(Markup, line, column, TypeSystem, out _, out _));
        (line, column) = At("Name}", 1);
        Assert.False(XamlNavigationService.TryGetEventHandlerReference(Markup, line, column, TypeSystem, out _, out _));
    }
}
