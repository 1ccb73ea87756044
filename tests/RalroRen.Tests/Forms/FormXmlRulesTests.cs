using System.Xml.Linq;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// Rules read from a form module's XML definition: which record actions a form or table offers,
// and the window size a form opens with.
public sealed class FormXmlRulesTests
{
    private static readonly string[] Defaults = ["add", "edit", "del", "print"];

    [Fact]
    public void TableWithoutButtonsOffersEveryRecordAction()
    {
        var table = XElement.Parse("<table name=\"dk_firmy\"/>");

        // Without any declaration all four actions come back in this order, with the name
        // "delete".
        Assert.Equal(["add", "edit", "delete", "print"], SourceButtonPolicy.QueryActions(table));
    }

    [Fact]
    public void ButtonsAttributeWinsOverButtonElementsAndReadsLegacyRightNames()
    {
        // ";", "," and spaces all separate entries, and case is ignored. The repeated aright gives
        // one "add". The attribute replaces the button elements, so their "edit" is dropped.
        var table = XElement.Parse("<table buttons=\"ARight; dright,aright\"><buttons><button name=\"edit\"/></buttons></table>");

        Assert.Equal(["add", "delete"], SourceButtonPolicy.QueryActions(table));
    }

    [Fact]
    public void ButtonElementsApplyWhenThereIsNoAttribute()
    {
        var table = XElement.Parse("<table><buttons><button name=\"Print\"/></buttons></table>");

        // Button names are matched ignoring case and reported in lower case.
        Assert.Equal(["print"], SourceButtonPolicy.QueryActions(table));
    }

    [Theory]
    [InlineData("none,add")]
    [InlineData("")]
    [InlineData("  ")]
    public void NoneOrAnEmptyDeclarationAllowsNothing(string declaration)
    {
        // "none" cancels the other entries. An empty or blank attribute allows nothing, unlike a
        // missing attribute, which allows everything.
        var table = new XElement("table", new XAttribute("buttons", declaration));

        Assert.Empty(SourceButtonPolicy.QueryActions(table));
    }

    [Fact]
    public void WindowSizeTakesEachMissingOrInvalidDimensionFromTheParentForm()
    {
        var parent = XElement.Parse("<form width=\"800\" height=\"600\"/>");

        // Each dimension falls back on its own: width comes from the form and height from the
        // parent.
        Assert.Equal(new SourceWindowSize(1024, 600), SourceWindowSize.Read(XElement.Parse("<form width=\"1024\"/>"), parent));
        // Signs, spaces and values outside 1..10000 count as missing, not clamped.
        Assert.Equal(new SourceWindowSize(800, 600), SourceWindowSize.Read(XElement.Parse("<form width=\"-5\" height=\"10001\"/>"), parent));
        // With no parent a rejected dimension stays null. A leading space already makes the value
        // invalid.
        Assert.Equal(new SourceWindowSize(null, 300), SourceWindowSize.Read(XElement.Parse("<form width=\" 640\" height=\"300\"/>")));
    }
}
