using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Tests.Navigation;

// The press data import (production list of 09_produkcja_realizacja) checks each MDB table before
// it is written: every required column present, in any letter case, and a unique positive integer
// key in every row.
public sealed class PressImportSourceTests
{
    private static readonly string[] StateColumns = ["ID_STANU", "nazwa stanu", "opis", "komu przypisywane"];

    [Fact]
    public void AcceptsATableWithItsColumnsAndUniqueKeys() =>
        NavigationPressImport.ValidateSourceRows("OEE_stan_prasy", StateColumns,
            [["1", "Praca", "", "operator"], ["2", "Awaria", "", "serwis"]]);

    [Theory]
    [InlineData("oee_stan_prasy", "opis", "1", "2", "press_import_columns")]
    [InlineData("oee_stan_prasy", null, "1", "1", "press_import_id")]
    [InlineData("dk_users", null, "1", "2", "press_import_table")]
    public void RefusesAMissingColumnABadKeyOrAnotherTable(string table, string? dropped, string first, string second, string code)
    {
        var columns = StateColumns.Where(c => c != dropped).ToArray();
        var error = Assert.Throws<ApiException>(() => NavigationPressImport.ValidateSourceRows(table, columns,
            [[first, "a", "", ""], [second, "b", "", ""]]));
        Assert.Equal((422, code), (error.StatusCode, error.Code));
    }
}
