/*
 * Runs each source generator through TestCompilation over the stub sources plus a small C#
 * program. It then checks the generator's diagnostics, that the updated compilation has no errors,
 * and, where there is one, the string returned by the compiled Probe.Run. Each probe joins every
 * observed value into one '|'-separated string, so a single equality assertion covers the whole
 * chain from input, through generated code, to runtime behaviour. Tests share nothing except the
 * stub sources that TestCompilation reads once.
 */
using Torlerel.Xaml.SourceGenerator;
using Xunit;

namespace Torlerel.Xaml.Tests;

/// <summary>Each generator run as the compiler runs it, over the runtime stand-in, and the generated code executed.</summary>
public class GeneratorTests
{
    [Fact]
    public void XamlGenerator_BuildsControlsFromMarkup()
    {
        // MainWindow only calls InitializeComponent and reads okButton, so both must come from the
        // generated partial class. RaiseClick calls the one-argument OnClick overload, while the
        // markup wires the two-argument OnClick as the Click handler.
        const string source = @"
using System;
using Torlerel.Controls;
using Torlerel.Core.Binding;
using Torlerel.Core.Resources;
using Torlerel.Core.Styles;
namespace App
{
    public partial class MainWindow : Window
    {
        public MainWindow() { InitializeComponent(); }
        public int Clicks;
        public Button Ok => okButton;
        public void RaiseClick() { OnClick(EventArgs.Empty); }
        private void OnClick(object? sender, EventArgs e) { Clicks++; }
    }
}
public static class Probe
{
    public static string Run()
    {
        var window = new App.MainWindow();
        window.Ok.PerformClick();
        window.RaiseClick();
        var panel = window.Controls[0];
        var style = panel.Style!;
        var trigger = (Trigger)style.Triggers[0];
        var dataTrigger = (DataTrigger)style.Triggers[1];
        return string.Join(""|"", window.Text, window.Resources[""Gap""]!.GetType().Name,
            style.TargetType!.Name + "":"" + style.Setters[0].Property + ""="" + style.Setters[0].Value,
            trigger.Property + ""="" + trigger.Value + "":"" + trigger.Setters[0].Value, dataTrigger.Path + ""="" + dataTrigger.Value,
            GridPanel.GetRow(window.Ok), window.Ok.BackColor.Name, BindingOperations.GetBindings(window.Ok)[Control.TextProperty].Path,
            ResourceLookup.GetReferences(window.Ok)[Control.TagProperty], panel.Controls[1].Text, window.Clicks);
    }
}";
        // In one tree the markup covers a root event handler, a typed x:Double resource, a Style
        // with a setter, a property trigger and a data trigger, an attached GridPanel.Row, a named
        // color, a Binding with a Mode, a DynamicResource reference and element text content.
        const string markup = @"<Window xmlns=""clr-namespace:Torlerel.Controls"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
        xmlns:s=""clr-namespace:Torlerel.Core.Styles"" x:Class=""App.MainWindow"" Text=""Main"" Click=""OnClick"">
  <Window.Resources><x:Double x:Key=""Gap"">8</x:Double></Window.Resources>
  <GridPanel>
    <GridPanel.Style><s:Style TargetType=""Button""><s:Style.Setters><s:Setter Property=""Text"" Value=""Styled"" /></s:Style.Setters>
      <s:Style.Triggers>
        <s:Trigger Property=""Enabled"" Value=""False""><s:Trigger.Setters><s:Setter Property=""Text"" Value=""off"" /></s:Trigger.Setters></s:Trigger>
        <s:DataTrigger Path=""Counter"" Value=""3"" />
      </s:Style.Triggers>
    </s:Style></GridPanel.Style>
    <Button x:Name=""okButton"" Click=""OnClick"" GridPanel.Row=""2"" BackColor=""Red"" Text=""{Binding Title, Mode=OneWay}"" Tag=""{DynamicResource Gap}"" />
    <Label>Ok</Label>
  </GridPanel>
</Window>";

        var run = TestCompilation.Run(new XamlGenerator(), source, ("MainWindow.mxaml", markup));

        Assert.Empty(run.Diagnostics);
        Assert.Empty(run.CompileErrors);
        // x:Name becomes a private field of the element's fully qualified type, initialised with
        // null! so that the nullable-enabled compilation stays quiet until construction assigns
        // it.
        Assert.Contains("private global::Torlerel.Controls.Button okButton = null!;", run.Source);
        // Traced: Main is the root Text, Double is the runtime type of the Gap resource, and the
        // style and trigger parts read back as written. 2 is the row, Red is the color name, Title
        // is the binding path, and the Tag reference prints as DynamicResource Gap. Ok is the
        // Label's content. Clicks is 2: one from okButton.PerformClick and one from RaiseClick
        // reaching the root's Click handler.
        Assert.Equal("Main|Double|Button:Text=Styled|Enabled=False:off|Counter=3|2|Red|Title|DynamicResource Gap|Ok|2", run.RunProbe());
    }

    [Fact]
    public void XamlGenerator_GeneratesEachClassWhoseNameDiffersOnlyInPunctuation()
    {
        // App.My_View and App.My.View differ only by '_' against '.', so output naming that
        // flattens punctuation would make the two generated files collide.
        const string source = "namespace App { public partial class My_View : Torlerel.Controls.Window { } }\n" +
            "namespace App.My { public partial class View : Torlerel.Controls.Window { } }";
        const string root = "<Window xmlns=\"clr-namespace:Torlerel.Controls\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" x:Class=\"App.";

        var run = TestCompilation.Run(new XamlGenerator(), source, ("A.mxaml", root + "My_View\" />"), ("B.mxaml", root + "My.View\" />"));

        Assert.Empty(run.Diagnostics);
        Assert.Contains("partial class My_View", run.Source);
        Assert.Contains("partial class View", run.Source);
    }

    [Fact]
    public void BindingAccessorGenerator_RegistersAccessorsAtModuleLoad()
    {
        // Person mixes a settable property, a property-level TypeConverter and a getter-only
        // property, and Code puts a TypeConverter on a struct. The private nested Model and Note's
        // required member are not probed, but whatever the generator emits for them must still
        // compile.
        const string source = @"
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Torlerel.Core.Binding;
namespace App
{
    public class Person
    {
        public string Name { get; set; } = """";
        [TypeConverter(typeof(UpperConverter))] public string Nick { get; set; } = """";
        public string Id => ""p1"";
    }
    [TypeConverter(typeof(UpperConverter))] public struct Code { public int Value { get; set; } }
    public class Outer { private class Hidden { public class Model { public int Value { get; set; } } } }
    public class Note { public required string Text { get; set; } }
    public class UpperConverter : TypeConverter
    {
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => ((string)value).ToUpperInvariant();
    }
}
public static class Probe
{
    public static string Run()
    {
        var person = PropertyAccessorRegistry.CreateInstance(typeof(App.Person));
        PropertyAccessorRegistry.SetValue(person, ""Name"", ""Ada"");
        return string.Join(""|"", PropertyAccessorRegistry.GetValue(person, ""Name""), PropertyAccessorRegistry.GetValue(person, ""Id""),
            string.Join("","", PropertyAccessorRegistry.GetPropertyMetadata(typeof(App.Person)).Select(entry => entry.Name + (entry.IsWritable ? ""+"" : ""-""))),
            string.Join("","", PropertyAccessorRegistry.GetPropertyMetadata(typeof(App.Code)).Select(entry => entry.Name + (entry.IsWritable ? ""+"" : ""-""))),
            PropertyAccessorRegistry.GetConverter(typeof(string), ""Nick"")!.ConvertFrom(""ada""),
            PropertyAccessorRegistry.GetConverter(typeof(App.Code), null)!.ConvertFrom(""x""),
            PropertyAccessorRegistry.GetDependencyProperty(typeof(Torlerel.Controls.Control), ""TextProperty"")!.Name);
    }
}";

        var run = TestCompilation.Run(new BindingAccessorGenerator(), source);

        Assert.Empty(run.CompileErrors);
        // Traced: Ada is read back after SetValue, and Id yields p1 although it has no setter. The
        // metadata follows declaration order and marks writable members with +, so Id shows '-',
        // and Code's Value is also reported as not writable despite its setter. ADA and X come
        // from the property-level and type-level converters, and Text is the Name of Control's
        // TextProperty.
        Assert.Equal("Ada|p1|Name+,Nick+,Id-|Value-|ADA|X|Text", run.RunProbe());
    }

    [Fact]
    public void ScriptableGenerator_InvokesMethodsWithJson()
    {
        // Calculator gets Add only by inheritance from Arithmetic. Echo has no [Scriptable]
        // attribute but is passed to RegisterScriptableObject in Pages.Open, while the generic
        // Open<T> passes an object typed only by a type parameter.
        const string source = @"
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using Torlerel.Controls;
using Torlerel.Core.Scripting;
namespace App
{
    public enum Shade { Light, Dark }
    public class Arithmetic { public int Add(int a, int b) => a + b; }
    [Scriptable] public class Calculator : Arithmetic
    {
        public Shade Flip(bool invert, double scale, Shade shade) => invert && scale > 0 ? (Shade)(1 - (int)shade) : shade;
        public int[] Doubled(List<int> values) => values.Select(value => value * 2).ToArray();
        public int[][] Rows(int[][] rows) => rows;
        public int Distinct(ISet<int> values) => values.Count;
        public ReadOnlyDictionary<string, int> Counts() => new ReadOnlyDictionary<string, int>(new Dictionary<string, int> { [""a""] = 1 });
    }
    public class Echo { public Item Mirror(Item item) => item; }
    public class Named { public string? Name { get; set; } }
    public class Item : Named { public required int Count { get; set; } }
    public static class Pages
    {
        public static void Open(WebView view) => view.RegisterScriptableObject(new Echo());
        public static void Open<T>(WebView view, T target) => view.RegisterScriptableObject(target);
    }
}
public static class Probe
{
    public static string Run()
    {
        var sum = ScriptableTypeRegistry.InvokeAsync(new App.Calculator(), ""Add"", JsonNode.Parse(""[2,3]"")!.AsArray()).Result;
        var echo = ScriptableTypeRegistry.InvokeAsync(new App.Echo(), ""Mirror"", JsonNode.Parse(""[{\""Name\"":\""a\"",\""Count\"":2}]"")!.AsArray()).Result;
        var flip = ScriptableTypeRegistry.InvokeAsync(new App.Calculator(), ""Flip"", JsonNode.Parse(""[true,0.5,1]"")!.AsArray()).Result;
        var doubled = ScriptableTypeRegistry.InvokeAsync(new App.Calculator(), ""Doubled"", JsonNode.Parse(""[[1,2,3]]"")!.AsArray()).Result;
        var rows = ScriptableTypeRegistry.InvokeAsync(new App.Calculator(), ""Rows"", JsonNode.Parse(""[[[1],[2,3]]]"")!.AsArray()).Result;
        var distinct = ScriptableTypeRegistry.InvokeAsync(new App.Calculator(), ""Distinct"", JsonNode.Parse(""[[1,2,2]]"")!.AsArray()).Result;
        return sum!.ToJsonString() + ""|"" + echo!.ToJsonString() + ""|"" + flip!.ToJsonString() + ""|"" + doubled!.ToJsonString() + ""|"" + rows!.ToJsonString() + ""|"" + distinct!.ToJsonString();
    }
}";

        var run = TestCompilation.Run(new ScriptableGenerator(), source);

        var warning = Assert.Single(run.Diagnostics);
        Assert.Equal("TORLEREL0002", warning.Id);
        Assert.Equal(26, warning.Location.GetLineSpan().StartLinePosition.Line + 1);
        Assert.Empty(run.CompileErrors);
        // Traced: Add(2,3) gives 5, and Mirror echoes the item with the derived Count before the
        // inherited Name. Flip(true, 0.5, Dark) computes 1-1 and returns Light, serialised as 0.
        // Doubled receives the JSON array as a List, and Rows keeps the jagged shape. Distinct
        // receives [1,2,2] as an ISet, so the duplicate collapses to a count of 2.
        Assert.Equal("5|{\"Count\":2,\"Name\":\"a\"}|0|[2,4,6]|[[1],[2,3]]|2", run.RunProbe());
    }

    [Fact]
    public void ThemeJsonRegistrationGenerator_WarnsOnlyForTokenClassesNotCarried()
    {
        // Carried, Listed (as a List element type) and Nullable (as a nullable property) are all
        // reached from TorlerelThemeTokens. LooseTokenOverrides is declared but used by none of
        // its properties.
        const string source = @"
using System.Collections.Generic;
namespace App
{
    public class CarriedTokenOverrides { }
    public class ListedTokenOverrides { }
    public class LooseTokenOverrides { }
    public class NullableTokenOverrides { }
}
namespace Torlerel
{
    public partial class TorlerelThemeTokens
    {
        public App.CarriedTokenOverrides Carried { get; set; } = new App.CarriedTokenOverrides();
        public List<App.ListedTokenOverrides> Listed { get; set; } = new List<App.ListedTokenOverrides>();
        public App.NullableTokenOverrides? Nullable { get; set; }
    }
}";

        var run = TestCompilation.Run(new ThemeJsonRegistrationGenerator(), source);

        // Exactly one warning is allowed, so neither the list element type nor the nullable
        // property may raise it; only the unreferenced Loose class does.
        var warning = Assert.Single(run.Diagnostics);
        Assert.Equal("TORLEREL0001", warning.Id);
        Assert.Contains("'LooseTokenOverrides'", warning.GetMessage());
    }

    [Fact]
    public void ThemeLayoutMappingGenerator_RegistersGettersAndSetters()
    {
        // Two CardStyle classes share a simple name in different namespaces, and InnerStyle sits
        // inside a private class, so the generated registrations must compile for all three. Fixed
        // has only a getter.
        const string source = @"
using Torlerel;
namespace App
{
    public class CardStyle : TorlerelThemeStyle { public int Width { get; set; } public int Fixed => 1; }
    public class Holder { private class Hidden { public class InnerStyle : TorlerelThemeStyle { public int Width { get; set; } } } }
}
namespace Other
{
    public class CardStyle : TorlerelThemeStyle { public int Width { get; set; } }
}
public static class Probe
{
    public static string Run()
    {
        var card = new App.CardStyle();
        var width = ThemeLayoutPropertyRegistry.FindProperty(typeof(App.CardStyle), ""Width"")!;
        width.SetValue(card, 40);
        return card.Width + ""|"" + width.GetValue(card) + ""|"" + (ThemeLayoutPropertyRegistry.FindProperty(typeof(App.CardStyle), ""Fixed"") == null);
    }
}";

        var run = TestCompilation.Run(new ThemeLayoutMappingGenerator(), source);

        Assert.Empty(run.CompileErrors);
        // Traced: SetValue(card, 40) writes Width, which reads back as 40 both directly and
        // through GetValue. FindProperty returns null for the getter-only Fixed, giving True.
        Assert.Equal("40|40|True", run.RunProbe());
    }
}
