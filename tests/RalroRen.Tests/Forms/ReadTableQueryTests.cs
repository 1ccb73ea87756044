/*
 * Builds child-table read queries from a dictionary of XML attributes, then checks the SQL text
 * and bound parameters they yield, along with the child search and in-memory summary helpers.
 * Column makes a text column with "col/" before its name and the name repeated in the next two
 * places. Create gives every test the same table, where, join and order attributes, so only the
 * column list changes between cases.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Forms;

// A child table of a form reads its rows with the query its XML attributes declare: the listed
// columns under their own names, a dynamic join only when a column uses it, and the parent's
// id and field values bound.
public sealed class ReadTableQueryTests
{
    private static LegacyFormShowTableColumn Column(string name, int order) =>
        new("col/" + name, name, name, order, "text", "text", new Dictionary<string, string>());

    /// <summary>
    /// The where clause has two placeholders: :id: for the parent record and :magazyn: for a field
    /// of the parent form. Bind has to fill both.
    /// </summary>
    private static SourceReadTableQuery Create(params LegacyFormShowTableColumn[] columns) => SourceReadTableQuery.Create(
        new Dictionary<string, string>
        {
            ["table"] = "dk_pozycje",
            ["where"] = "dk_pozycje.id_dokumentu=:id: AND dk_pozycje.magazyn=:magazyn:",
            ["dynamicleftjoin1"] = "dk_towary t#t.id=dk_pozycje.id_towaru",
            ["orderby"] = "dk_pozycje.id"
        }, columns);

    [Fact]
    public void TheQueryProjectsItsColumnsJoinsOnDemandAndBindsTheParent()
    {
        var plain = Create(Column("nazwa", 0));
        Assert.DoesNotContain("LEFT JOIN", plain.Sql);

        // The column "t.kod" uses the join alias t. So the dynamicleftjoin1 entry is added: the
        // table and alias come before '#', and the ON condition comes after it.
        var joined = Create(Column("nazwa", 0), Column("t.kod", 1));
        Assert.Contains("LEFT JOIN dk_towary t ON (t.id=dk_pozycje.id_towaru)", joined.Sql);

        // The record id is "7" and the context gives magazyn "3". Only "3" ends up among the
        // parameters.
        var bound = joined.Bind("7", new PascalExecutionContext(new Dictionary<string, string> { ["magazyn"] = "3" }, "7", "dk_faktury", "read"));
        // The record id is written as the number it is; field values are parameters.
        Assert.Contains("id_dokumentu=7", bound.Sql);
        Assert.Equal(["3"], bound.Parameters.Select(parameter => parameter.Value));
        Assert.Contains("`nazwa`", bound.Sql);
        Assert.DoesNotContain(":magazyn:", bound.Sql);
    }

    [Fact]
    public void ASearchOverAQueryThatLeavesOutAColumnSearchesTheProjectedOnes()
    {
        // The query projects only nazwa, although the table declares both nazwa and kod. The
        // search wraps the query as g5_child_search and refers only to columns it returns.
        var source = new LegacyFormShowTable("s", "p", "P", 0, "", "", "", "", "", false, new Dictionary<string, string>(), [],
            new Dictionary<string, string>(), new("dk_x", "id", "dk_pozycje", "", ":read:"), "source-read", [Column("nazwa", 0), Column("kod", 1)]);
        var read = SourceChildSearch.ApplyRead("SELECT dk_pozycje.nazwa FROM dk_pozycje", source, "abc", "dk_pozycje");
        Assert.Contains("`g5_child_search`.`nazwa`", read.Sql);
        Assert.DoesNotContain("`kod`", read.Sql);
    }

    [Fact]
    public void AnAdvancedRuleValueIsTrimmedAndABlankOneIsSkipped()
    {
        var source = new LegacyFormShowTable("s", "p", "P", 0, "", "", "", "", "", false, new Dictionary<string, string>(), [],
            new Dictionary<string, string>(), new("dk_x", "id", "dk_pozycje", "", ":read:"), "source-read", [Column("nazwa", 0)]);
        var row = new Dictionary<string, string> { ["nazwa"] = "abc" };
        // The value " abc " compared with eq matches the row's "abc" once trimmed. A contains rule
        // whose value is only spaces is skipped, so the row passes that rule too.
        Assert.True(SourceChildSearch.Memory(source, "", new(Advanced: [new("nazwa", "eq", " abc ")]))(row));
        Assert.True(SourceChildSearch.Memory(source, "", new(Advanced: [new("nazwa", "contains", "   ")]))(row));
    }

    [Fact]
    public void AnInMemorySummaryKeepsChildRowsALeftJoinDoesNotMatch()
    {
        var rows = new[] { new Dictionary<string, string> { ["x"] = "1", ["k"] = "1" }, new Dictionary<string, string> { ["x"] = "2", ["k"] = "0" } };

        // Row two has k = 0, so the join condition fails for it, yet it is still counted: SUM(x)
        // is 1 + 2 = 3 and COUNT(*) is 2.
        var result = SourceSummaryMemory.Evaluate("SELECT SUM(x) AS s, COUNT(*) AS n FROM dk_pozycje LEFT JOIN dk_faktury ON k = 1", "dk_pozycje", "dk_faktury", 7, new Dictionary<string, string>(), rows);

        Assert.Equal(("3", "2"), (result["s"], result["n"]));
    }
}
