/*
 * Checks how XamlDiagnosticCatalog numbers its entries and falls back for kinds it lacks, and how
 * XamlDiagnostic formats messages and reports severity and location.
 */
using Torlerel.Xaml.Diagnostics;
using Xunit;

namespace Torlerel.Xaml.Tests;

public class XamlDiagnosticCatalogTests
{
    [Fact]
    public void Catalog_NumbersEntriesInRegistrationOrder()
    {
        var all = XamlDiagnosticCatalog.All;
        Assert.Equal(Enum.GetValues<XamlDiagnosticKind>().Length, all.Count);
        for (var index = 0; index < all.Count; index++)
        {
            // Ids follow list position: index 0 is MFX001 and index 7 is MFX008, so inserting a
            // kind in the middle renumbers every later id.
            Assert.Equal("MFX" + (index + 1).ToString("D3"), all[index].Id);
            Assert.Same(all[index], XamlDiagnosticCatalog.Get(all[index].Kind));
        }

        Assert.Equal("MFX001", XamlDiagnosticCatalog.Get(XamlDiagnosticKind.ParseError).Id);
        Assert.Equal("MFX008", XamlDiagnosticCatalog.Get(XamlDiagnosticKind.ValueConvertFailed).Id);
    }

    [Fact]
    public void Get_FallsBackToParseErrorForUnregisteredKind()
    {
        var definition = XamlDiagnosticCatalog.Get((XamlDiagnosticKind)999);
        Assert.Equal(XamlDiagnosticKind.ParseError, definition.Kind);
        // An unregistered kind uses the ParseError entry, whose message comes out as exactly its
        // single argument.
        Assert.Equal("boom", new XamlDiagnostic((XamlDiagnosticKind)999, default, "boom").GetMessage());
    }

    [Fact]
    public void Diagnostic_FormatsMessageAndTellsErrorsFromWarnings()
    {
        var error = new XamlDiagnostic(XamlDiagnosticKind.MemberNotFound, new XamlSourceLocation("a.mxaml", 3, 5), "App.Button", "Widht");
        Assert.True(error.IsError);
        Assert.Equal("类型「App.Button」上不存在可赋值的成员「Widht」", error.GetMessage());
        // A location with a path counts as valid; the default location does not.
        Assert.True(error.Location.IsValid);

        var warning = new XamlDiagnostic(XamlDiagnosticKind.AttachedPropertyTargetNotSupported, default, "App.Plain", "GridPanel.Row");
        Assert.False(warning.IsError);
        Assert.Contains("GridPanel.Row", warning.GetMessage());
        Assert.False(warning.Location.IsValid);
        // A message that takes two arguments throws FormatException when formatted with none.
        Assert.Throws<FormatException>(() => new XamlDiagnostic(XamlDiagnosticKind.MemberNotFound, default).GetMessage());
    }
}
