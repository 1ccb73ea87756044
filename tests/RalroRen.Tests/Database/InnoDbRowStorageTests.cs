using RalroRen.Web.Schema;

namespace RalroRen.Tests.Database;

// Creating a module table: a row too wide for an InnoDB page moves the widest plain VARCHAR
// columns to TEXT, keeping their length as a CHECK limit, or refuses the CREATE.
public sealed class InnoDbRowStorageTests
{
    // An INT key and 40 VARCHAR(60) columns: 9818 bytes inline against 7936 on a 16 KiB page.
    private static SchemaTableDefinition WideTable() => new("dk_wide", "Wide", "id",
        [new("id", "INT", null!, true, false, true, "int"),
         .. Enumerable.Range(0, 40).Select(i => new SchemaColumnDefinition($"c{i:00}", "VARCHAR(60)", null!, false, false, false, "string"))]);

    [Fact]
    public void MovesTheFewestVarcharColumnsToTextWithTheirLimit()
    {
        var issues = new List<SchemaIssue>();
        var columns = InnoDbRowStorage.ForCreate(WideTable(), new SchemaSnapshot([], MySqlOverflowStorage: true), issues);

        Assert.NotNull(columns);
        var moved = columns.Where(column => column.SqlType == "TEXT").ToArray();
        // Ten conversions save 2000 bytes, the first that fit; equal savings go by name.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => $"c{i:00}"), moved.Select(column => column.Name));
        Assert.All(moved, column => Assert.Equal(60, column.StorageCharacterLimit));
        Assert.Equal("INT", columns[0].SqlType);
        Assert.Equal(10, issues.Count(issue => issue.Code == "varchar_overflow_storage"));
    }

    [Theory]
    [InlineData(16384, false, "innodb_check_required")]
    [InlineData(12000, true, "innodb_page_size")]
    public void RefusesTheCreateWhenTheLimitsCannotBeKept(int pageSize, bool checks, string code)
    {
        var issues = new List<SchemaIssue>();
        var snapshot = new SchemaSnapshot([], pageSize, MySqlOverflowStorage: true, EnforcesCheckConstraints: checks);

        Assert.Null(InnoDbRowStorage.ForCreate(WideTable(), snapshot, issues));
        Assert.Equal(code, Assert.Single(issues).Code);
    }

    [Fact]
    public void LeavesTheColumnsAloneWithoutOverflowStorage()
    {
        var table = WideTable();
        Assert.Same(table.Columns, InnoDbRowStorage.ForCreate(table, new SchemaSnapshot([]), []));
    }
}
