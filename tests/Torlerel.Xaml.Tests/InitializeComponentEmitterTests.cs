/*
 * Feeds broken markup through the XAML generator against one fixed C# source. Each case expects
 * exactly one MFX diagnostic, located in the markup file at the expected line. Any error must also
 * suppress all generated output, while the single warning case still generates code that compiles.
 */
using Torlerel.Xaml.SourceGenerator;
using Xunit;

namespace Torlerel.Xaml.Tests;

/// <summary>Markup mistakes reported by the XAML generator as MFX diagnostics at their .mxaml line.</summary>
public class InitializeComponentEmitterTests
{
    /// <summary>
    /// Each type serves particular cases. MainWindow is partial and has the OnClick handler, Sealed
    /// is not partial, and Plain is not a control and has a getter-only Name. Host has a settable
    /// Label, a Secret with a private setter and a getter-only Items list.
    /// </summary>
    private const string Source = @"
using System.Collections.Generic;
namespace App
{
    public partial class MainWindow : Torlerel.Controls.Window
    {
        private void OnClick(object? sender, System.EventArgs e) { }
    }
    public class Sealed : Torlerel.Controls.Window { }
    public class Plain { public string Name { get; } = """"; }
    public class Host : Torlerel.Controls.Control
    {
        public string Label { get; set; } = """";
        public string Secret { get; private set; } = """";
        public List<object> Items { get; } = new List<object>();
    }
}";

    private const string Namespaces =
        "xmlns=\"clr-namespace:Torlerel.Controls\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n" +
        "    xmlns:local=\"clr-namespace:App\" xmlns:s=\"clr-namespace:Torlerel.Core.Styles\"";

    private static GeneratorRun Generate(string markup)
    {
        return TestCompilation.Run(new XamlGenerator(), Source, ("Views/MainWindow.mxaml", markup));
    }

    private static void AssertSingleError(GeneratorRun run, string id, int line)
    {
        var diagnostic = Assert.Single(run.Diagnostics);
        Assert.Equal(id, diagnostic.Id);
        var span = diagnostic.Location.GetLineSpan();
        Assert.Equal("Views/MainWindow.mxaml", span.Path);
        Assert.Equal(line, span.StartLinePosition.Line + 1);
        // Once an error is reported, no file may be generated at all.
        Assert.Empty(run.Source);
    }

    [Theory]
    [InlineData("<Window " + Namespaces + " x:Class=\"App.MainWindow\">\n\n  <Button>\n</Window>", "MFX001", 5)]
    [InlineData("<Window " + Namespaces + " />", "MFX002", 1)]
    [InlineData("<Window " + Namespaces + " x:Class=\"App.Missing\" />", "MFX003", 1)]
    [InlineData("<Window " + Namespaces + " x:Class=\"App.Sealed\" />", "MFX003", 1)]
    [InlineData("<Button " + Namespaces + " x:Class=\"App.MainWindow\" />", "MFX010", 1)]
    public void Document_ErrorsStopGeneration(string markup, string id, int line)
    {
        AssertSingleError(Generate(markup), id, line);
    }

    [Theory]
    [InlineData("<Nope />", "MFX005")]
    [InlineData("<Button s:Text=\"a\" />", "MFX004")]
    [InlineData("<Button Widht=\"1\" />", "MFX006")]
    [InlineData("<Button Controls=\"x\" />", "MFX007")]
    [InlineData("<local:Host Secret=\"x\" />", "MFX007")]
    [InlineData("<Button Enabled=\"maybe\" />", "MFX008")]
    [InlineData("<Button Click=\"Missing\" />", "MFX009")]
    [InlineData("<local:Plain><Button /></local:Plain>", "MFX011")]
    [InlineData("<Button Text=\"{Foo}\" />", "MFX013")]
    [InlineData("<Button Tag=\"{x:Type}\" />", "MFX014")]
    [InlineData("<Button Tag=\"{x:Type local:Nope}\" />", "MFX014")]
    [InlineData("<Button Tag=\"{x:Static Caption}\" />", "MFX014")]
    [InlineData("<Button Tag=\"{x:Static local:MainWindow.Nope}\" />", "MFX006")]
    [InlineData("<Button Text=\"{StaticResource}\" />", "MFX014")]
    [InlineData("<Button Text=\"{DynamicResource A, B=C}\" />", "MFX014")]
    [InlineData("<local:Host Label=\"{StaticResource A}\" />", "MFX022")]
    [InlineData("<local:Host Label=\"{Binding A}\" />", "MFX016")]
    [InlineData("<Button Text=\"{Binding A, Mode=Sideways}\" />", "MFX017")]
    [InlineData("<Button Text=\"{Binding A, Converter=X}\" />", "MFX017")]
    [InlineData("<s:Style TargetType=\"Nope\" />", "MFX023")]
    [InlineData("<Button><Slider.Value>1</Slider.Value></Button>", "MFX019")]
    [InlineData("<Button><Button.Nope>1</Button.Nope></Button>", "MFX018")]
    [InlineData("<local:Plain><local:Plain.Name>x</local:Plain.Name></local:Plain>", "MFX020")]
    [InlineData("<Button><Button.Style><Button /></Button.Style></Button>", "MFX020")]
    [InlineData("<Button><Button.Padding>1,2</Button.Padding></Button>", "MFX008")]
    [InlineData("<s:Style><s:Style.Setters><Button /></s:Style.Setters></s:Style>", "MFX025")]
    [InlineData("<Window.Resources><x:String>a</x:String></Window.Resources>", "MFX021")]
    [InlineData("<s:Style><s:Style.Setters><s:Setter Value=\"x\" /></s:Style.Setters></s:Style>", "MFX024")]
    [InlineData("<s:Style><s:Style.Triggers><s:Trigger /></s:Style.Triggers></s:Style>", "MFX026")]
    [InlineData("<s:Style><s:Style.Triggers><s:DataTrigger /></s:Style.Triggers></s:Style>", "MFX027")]
    public void Element_MistakesAreReportedAtTheirLine(string fragment, string id)
    {
        AssertSingleError(Generate("<Window " + Namespaces + " x:Class=\"App.MainWindow\">\n  " + fragment + "\n</Window>"), id, 3);
    }

    [Fact]
    public void AttachedPropertyOnPlainObject_WarnsAndStillGenerates()
    {
        var run = Generate("<Window " + Namespaces + " x:Class=\"App.MainWindow\">\n  <local:Host>\n    <local:Host.Items><local:Plain GridPanel.Row=\"1\" /></local:Host.Items>\n  </local:Host>\n</Window>");

        var warning = Assert.Single(run.Diagnostics);
        Assert.Equal("MFX030", warning.Id);
        Assert.Equal(4, warning.Location.GetLineSpan().StartLinePosition.Line + 1);
        Assert.Contains(".Items.Add(__xaml", run.Source);
        Assert.Empty(run.CompileErrors);
    }
}
