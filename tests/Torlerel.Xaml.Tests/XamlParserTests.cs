/*
 * Exercises XamlParser.Parse directly. It covers the element tree with parent links and positions,
 * prefix resolution with inheritance and overriding, markup extension parsing, and errors with
 * their line and column.
 */
using Xunit;

namespace Torlerel.Xaml.Tests;

public class XamlParserTests
{
    private const string XamlUri = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void Parse_BuildsNestedTreeWithPositions()
    {
        var root = XamlParser.Parse(
            "<Window xmlns=\"clr-namespace:App\">\n" +
            "  <Panel Width=\"10\">\n" +
            "    <Label>\n" +
            "      Hello  </Label>\n" +
            "  </Panel>\n" +
            "</Window>");

        Assert.Equal("Window", root.TypeName);
        Assert.Equal("clr-namespace:App", root.NamespaceUri);
        Assert.Null(root.Parent);
        var panel = Assert.Single(root.ObjectChildren);
        Assert.Same(root, panel.Parent);
        // Positions are 1-based and point at the element name, not at '<'. In '  <Panel' the name
        // starts at column 4.
        Assert.Equal((2, 4), (panel.Line, panel.Column));

        var width = Assert.Single(panel.Attributes);
        Assert.Equal("Width", width.Name);
        Assert.Equal("10", width.Value);
        Assert.False(width.IsMarkupExtension);
        // Value positions point inside the quotes. The opening quote after Width= is column 16, so
        // the value 10 starts at column 17 with length 2.
        Assert.Equal((2, 17, 2), (width.ValueLine, width.ValueColumn, width.ValueLength));
        Assert.Same(width, panel.FindAttribute("Width"));
        Assert.Null(panel.FindAttribute("Height"));

        var text = Assert.IsType<XamlTextNode>(Assert.Single(panel.ObjectChildren[0].Children));
        Assert.Equal("Hello", text.Text);
        Assert.Equal((4, 7), (text.Line, text.Column));
    }

    [Fact]
    public void Parse_InheritsAndOverridesPrefixMaps()
    {
        var root = XamlParser.Parse(
            "<Window xmlns=\"clr-namespace:App\" xmlns:q=\"" + XamlUri + "\" xmlns:c=\"clr-namespace:One\" q:Class=\"App.Main\">" +
            "<c:Item Value=\"{c:Thing}\" />" +
            "<Group xmlns:c=\"clr-namespace:Two\" xmlns=\"clr-namespace:Inner\"><c:Item q:Name=\"inner\" /></Group>" +
            "</Window>");

        var outerItem = root.ObjectChildren[0];
        Assert.Equal("clr-namespace:One", outerItem.NamespaceUri);
        Assert.Equal("c", outerItem.Prefix);
        Assert.Equal("clr-namespace:App", outerItem.DefaultNamespaceUri);
        // A markup extension's prefix resolves through its element's prefix map, so c maps to One
        // here.
        Assert.Equal("clr-namespace:One", outerItem.Attributes[0].MarkupExtension.NamespaceUri);

        var group = root.ObjectChildren[1];
        Assert.Equal("clr-namespace:Inner", group.NamespaceUri);
        var innerItem = group.ObjectChildren[0];
        Assert.Equal("clr-namespace:Two", innerItem.NamespaceUri);
        // Group redeclares c and the default namespace. Its children see the new values, while
        // siblings outside Group keep the outer ones.
        Assert.Equal("clr-namespace:Inner", innerItem.DefaultNamespaceUri);

        // x: directives are recognised by URI under any prefix; xmlns declarations are not attributes.
        Assert.True(root.FindAttribute("Class").IsDirective);
        Assert.Single(root.Attributes);
        Assert.True(innerItem.FindAttribute("Name").IsDirective);
        Assert.False(outerItem.FindAttribute("Value").IsDirective);

        Assert.Null(XamlParser.Parse("<Window />").DefaultNamespaceUri);
    }

    [Fact]
    public void Parse_ReadsMarkupExtensions()
    {
        var root = XamlParser.Parse(
            "<Window xmlns:x=\"" + XamlUri + "\" A=\"{Binding Name, Mode=TwoWay, Path=A=B}\" B=\"{x:Type Button}\" " +
            "C=\"{}{literal}\" D=\"{y:Missing}\" E=\"{Null}\" />");

        var binding = root.FindAttribute("A").MarkupExtension;
        Assert.Equal("Binding", binding.Name);
        Assert.Equal(string.Empty, binding.Prefix);
        Assert.Equal("Name", binding.PositionalArgument);
        Assert.Equal("TwoWay", binding.FindArgument("Mode"));
        // Named arguments split at the first '=', so Path=A=B gives the value A=B.
        Assert.Equal("A=B", binding.FindArgument("Path"));
        Assert.Null(binding.FindArgument("Source"));
        Assert.Equal("{Binding Name, Mode=TwoWay, Path=A=B}", binding.RawText);

        var type = root.FindAttribute("B").MarkupExtension;
        Assert.Equal(("Type", "x", "Button"), (type.Name, type.Prefix, type.PositionalArgument));
        Assert.True(type.IsXamlLanguage);
        Assert.Equal(XamlUri, type.PrefixMap["x"]);

        var escaped = root.FindAttribute("C");
        Assert.False(escaped.IsMarkupExtension);
        // A leading {} escapes the braces: the rest is a literal value, not an extension.
        Assert.Equal("{literal}", escaped.Value);

        // An undeclared prefix such as y yields an empty namespace URI rather than an error.
        Assert.Equal(string.Empty, root.FindAttribute("D").MarkupExtension.NamespaceUri);
        Assert.False(root.FindAttribute("D").MarkupExtension.IsXamlLanguage);
        Assert.Null(root.FindAttribute("E").MarkupExtension.PositionalArgument);
    }

    [Fact]
    public void Parse_RejectsEmptyText()
    {
        Assert.Throws<XamlParseException>(() => XamlParser.Parse("   "));
        Assert.Throws<ArgumentNullException>(() => XamlParser.Parse(null!));
    }

    /// <summary>
    /// Error columns follow the same name-based rule. The second root B is at column 2, and the
    /// unclosed Binding is reported at the attribute name Text, column 6. The mismatched close is
    /// reported at the A of &lt;/A&gt;, also column 6.
    /// </summary>
    [Theory]
    [InlineData("<A />\n<B />", 2, 2)]
    [InlineData("<A>\n  <B Text=\"{Binding Name\" />\n</A>", 2, 6)]
    [InlineData("<A>\n<B></A>", 2, 6)]
    public void Parse_ReportsErrorsWithPosition(string text, int line, int column)
    {
        var exception = Assert.Throws<XamlParseException>(() => XamlParser.Parse(text));
        Assert.Equal((line, column), (exception.Line, exception.Column));
    }
}
