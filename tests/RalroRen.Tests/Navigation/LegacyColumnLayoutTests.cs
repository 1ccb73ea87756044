using RalroRen.Web.Columns;

namespace RalroRen.Tests.Navigation;

// Column settings take a list's layout saved by the older program (visible columns, widths and
// positions as "name=value;" text under any of its column aliases, the sort as a default position)
// over the XML columns, within the width limits of each column.
public sealed class LegacyColumnLayoutTests
{
    private static readonly ColumnValue[] Defaults =
    [
        new("nazwa", "Nazwa", 150, 1, true),
        new("kod", "Kod", 80, 2, true),
        new("data", "Data", 100, 3, false, MaxWidth: 300),
    ];

    [Fact]
    public void AppliesTheSavedVisibilityWidthsOrderAndSort()
    {
        var columns = LegacyColumnCodec.Apply("dk_towary", Defaults,
            new("dk_towary.data=0;nazwa=0;", "nazwa=5000;@kod=60;data=x;", ":data=1;nazwa=2;kod=3;", 2, true), out var sort);
        Assert.Equal([("data", true, 100, 1), ("nazwa", true, 2000, 2), ("kod", false, 60, 3)],
            columns.Select(c => (c.Name, c.Visible, c.Width, c.Position)));
        Assert.Equal("kod", sort);
        // What is saved back for the older program reads the same again.
        var again = LegacyColumnCodec.Apply("dk_towary", Defaults, new(LegacyColumnCodec.EncodeVisibility(columns),
            LegacyColumnCodec.EncodeWidths(columns), LegacyColumnCodec.EncodePositions(columns), 0, false), out _);
        Assert.Equal(columns.Select(c => (c.Name, c.Visible, c.Width, c.Position)), again.Select(c => (c.Name, c.Visible, c.Width, c.Position)));
    }

    [Fact]
    public void KeepsTheXmlVisibilityWhenTheSavedListNamesOneColumn()
    {
        var columns = LegacyColumnCodec.Apply("dk_towary", Defaults, new("kod=0;", "", "", 0, false), out var sort);
        Assert.Equal([true, true, false], columns.Select(c => c.Visible));
        Assert.Null(sort);
    }
}
