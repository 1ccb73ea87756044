using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Forms;

// What a form script may run through the database host: one SELECT, or one INSERT/UPDATE/DELETE
// whose write tables are found and checked, in the connected database only, never an external or
// administrative operation.
public sealed class ScriptSqlScopeTests
{
    private const string Database = "firma";

    private static (IReadOnlyList<string> Targets, List<string> Checked) Validate(string sql, bool write)
    {
        var checkedTables = new List<string>();
        return (PascalDatabaseHost.ValidateStatement(sql, Database, write, checkedTables.Add), checkedTables);
    }

    [Fact]
    public void WritesNameTheirTargetTablesAndEveryTableTheyReadIsChecked()
    {
        var update = Validate("UPDATE firma.dk_faktury f SET f.suma = 1 WHERE f.id = 2", true);
        Assert.Equal(["dk_faktury"], update.Targets);

        var insert = Validate("INSERT INTO dk_pozycje (nazwa) SELECT t.nazwa FROM dk_towary t WHERE t.id = 'x;y'", true);
        Assert.Equal(["dk_pozycje"], insert.Targets);
        Assert.Equal(["dk_pozycje", "dk_towary"], insert.Checked);

        // A read checks its FROM tables; tables it joins are checked elsewhere.
        var read = Validate("SELECT f.id FROM dk_faktury f JOIN dk_firmy k ON k.id = f.id_firmy", false);
        Assert.Empty(read.Targets);
        Assert.Equal(["dk_faktury"], read.Checked);
    }

    [Theory]
    [InlineData("SELECT id FROM dk_faktury", true)]
    [InlineData("DROP TABLE dk_faktury", true)]
    [InlineData("UPDATE dk_faktury SET a = 1", false)]
    [InlineData("SELECT id FROM inna.dk_faktury", false)]
    [InlineData("SELECT LOAD_FILE('/etc/passwd') FROM dk_faktury", false)]
    [InlineData("SELECT id FROM dk_faktury; DELETE FROM dk_faktury", false)]
    [InlineData("DELETE FROM dk_faktury JOIN dk_firmy", true)]
    [InlineData("SELECT x.id FROM dk_faktury f", false)]
    public void AnythingElseIsRefused(string sql, bool write)
    {
        Assert.ThrowsAny<PascalRuntimeException>(() => Validate(sql, write));
    }
}
