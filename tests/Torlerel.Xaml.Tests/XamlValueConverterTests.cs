/*
 * Checks that XamlValueConverter turns attribute strings into C# source expressions for each
 * property type of a compiled class, and refuses strings that don't fit. A Roslyn-backed type
 * system is built once from inline source. Each case resolves a Target property's type through it
 * and then calls the converter.
 */
using Torlerel.Xaml.Generation;
using Torlerel.Xaml.SourceGenerator;
using Torlerel.Xaml.TypeSystem;
using Xunit;

namespace Torlerel.Xaml.Tests;

public class XamlValueConverterTests
{
    /// <summary>
    /// Padding is an empty struct, yet the tests expect constructor calls for it. Edges carries the
    /// Flags attribute, so comma lists combine its members.
    /// </summary>
    private const string Source = @"
namespace Torlerel { public struct Padding { } }
namespace App
{
    [System.Flags] public enum Edges { Left = 1, Top = 2 }
    public class Target
    {
        public string Text { get; set; } = """";
        public bool Flag { get; set; }
        public int Count { get; set; }
        public long Big { get; set; }
        public float Ratio { get; set; }
        public double Scale { get; set; }
        public decimal Price { get; set; }
        public Edges Edge { get; set; }
        public int? Maybe { get; set; }
        public object? Tag { get; set; }
        public System.Drawing.Color Color { get; set; }
        public System.Drawing.Point Location { get; set; }
        public System.Drawing.Size Size { get; set; }
        public System.Drawing.Rectangle Bounds { get; set; }
        public Torlerel.Padding Padding { get; set; }
        public System.Uri? Link { get; set; }
    }
}";

    /// <summary>
    /// Static, so every test case shares one compilation.
    /// </summary>
    private static readonly IXamlTypeSystem TypeSystem = new RoslynXamlTypeSystem(TestCompilation.Create(Source));

    private static IXamlTypeInfo TypeOf(string member)
    {
        // The null-forgiving lookups mean a misspelled member name fails with a
        // NullReferenceException, not an assertion.
        var owner = TypeSystem.ResolveType("clr-namespace:App", "Target")!;
        return TypeSystem.FindMember(owner, member, false)!.MemberType!;
    }

    /// <summary>
    /// Expected strings are exact C# source. For example, Price "1,234.5" loses its group separator
    /// and gains the m suffix, and Flag " True " is trimmed and lowercased.
    /// </summary>
    [Theory]
    [InlineData("Text", "say \"hi\"\n\u00e9", "\"say \\\"hi\\\"\\n\\u00E9\"")]
    [InlineData("Flag", " True ", "true")]
    [InlineData("Count", "-42", "-42")]
    [InlineData("Big", "5", "5L")]
    [InlineData("Ratio", "1.5", "1.5f")]
    [InlineData("Scale", "3", "3d")]
    [InlineData("Price", "1,234.5", "1234.5m")]
    [InlineData("Edge", "Left, Top", "global::App.Edges.Left | global::App.Edges.Top")]
    [InlineData("Maybe", "7", "7")]
    [InlineData("Tag", "any", "\"any\"")]
    [InlineData("Color", "#80FF0000", "global::System.Drawing.Color.FromArgb(128, 255, 0, 0)")]
    [InlineData("Color", "#00FF00", "global::System.Drawing.Color.FromArgb(255, 0, 255, 0)")]
    [InlineData("Color", " Red ", "global::System.Drawing.Color.FromName(\"Red\")")]
    [InlineData("Location", "1, 2", "new global::System.Drawing.Point(1, 2)")]
    [InlineData("Size", "3,4", "new global::System.Drawing.Size(3, 4)")]
    [InlineData("Bounds", "1,2,3,4", "new global::System.Drawing.Rectangle(1, 2, 3, 4)")]
    [InlineData("Padding", "5", "new global::Torlerel.Padding(5)")]
    [InlineData("Padding", "1,2,3,4", "new global::Torlerel.Padding(1, 2, 3, 4)")]
    public void TryConvert_EmitsLiteralForEachTargetKind(string member, string value, string expected)
    {
        Assert.True(XamlValueConverter.TryConvert(TypeOf(member), value, out var expression));
        Assert.Equal(expected, expression);
    }

    /// <summary>
    /// Count rejects "1,000" although Price accepts group separators. Link fails even for a
    /// well-formed address.
    /// </summary>
    [Theory]
    [InlineData("Flag", "yes")]
    [InlineData("Count", "1,000")]
    [InlineData("Ratio", "1,5")]
    [InlineData("Edge", "Left, Bottom")]
    [InlineData("Edge", " , ")]
    [InlineData("Maybe", "x")]
    [InlineData("Color", "#FFF")]
    [InlineData("Color", "#GG0000")]
    [InlineData("Location", "1,2,3")]
    [InlineData("Size", "1,")]
    [InlineData("Padding", "1,2")]
    [InlineData("Link", "http://localhost/")]
    public void TryConvert_RejectsValuesThatDoNotFit(string member, string value)
    {
        Assert.False(XamlValueConverter.TryConvert(TypeOf(member), value, out _));
    }

    [Fact]
    public void LiteralParser_ReadsHexColorsAndSplitsEnumSegments()
    {
        // A six-digit hex color is reported as unnamed and gets full alpha, so #0A0B0C yields
        // A=255, R=10, G=11, B=12.
        Assert.True(XamlLiteralParser.TryParseColor("#0A0B0C", out var color, out var named));
        Assert.False(named);
        Assert.Equal((255, 10, 11, 12), ((int)color.A, (int)color.R, (int)color.G, (int)color.B));

        // The empty segment between the commas and the trailing space are dropped rather than
        // failing the split.
        Assert.True(XamlLiteralParser.TrySplitEnumSegments("Left,,Top ", out var segments));
        Assert.Equal(new[] { "Left", "Top" }, segments);
        Assert.False(XamlLiteralParser.TryParseIntegerList("1,2", 0, out _));
    }
}
