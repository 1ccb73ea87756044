using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using FormRules = RalroRen.Web.Forms.FormService;

namespace RalroRen.Tests.FormService;

// Rules the record jobs of FormService rest on without a database: the stored version of a row
// that a save compares against, the time stamps a save writes, the check of posted values before
// a save, the currency conversion of a correction's catalogue prices, the owner id of a list
// record dialog, and the folders a list's directory import turns into records.
public sealed class FormServiceRulesTests
{
    /// <summary>
    /// A field of the given column type with every other setting fixed, so only the type decides
    /// how its posted value is checked.
    /// </summary>
    private static FormField Field(string name, string type) =>
        new(name, name, type, "edit", false, true, false, true, "", null, []);

    /// <summary>
    /// A form over the given fields. The checks below read only its fields.
    /// </summary>
    private static XmlForm Form(params FormField[] fields) =>
        new("dk_test:default", "01_przyklad", "dk_test", "default", "Test", fields, [], [], []);

    [Fact]
    public void StoredVersionIgnoresColumnOrderButTellsNullFromEmptyText()
    {
        // The three rows hold the same values. The second differs only in insertion order, and the
        // third only in an empty text where the first has null.
        var first = new Dictionary<string, string?> { ["nazwa"] = "A", ["opis"] = null };
        var reordered = new Dictionary<string, string?> { ["opis"] = null, ["nazwa"] = "A" };
        var emptied = new Dictionary<string, string?> { ["nazwa"] = "A", ["opis"] = "" };

        Assert.Equal(FormRules.StoredVersion(first), FormRules.StoredVersion(reordered));
        Assert.NotEqual(FormRules.StoredVersion(first), FormRules.StoredVersion(emptied));
    }

    [Fact]
    public void SaveStampsIntegerColumnsWithWallClockSecondsAndOthersWithText()
    {
        // The expected seconds are the local wall-clock time counted as if it were UTC. 2026-01-01
        // is 1767225600, and one day plus 3:04:05 adds 97445, giving 1767323045 in any time zone.
        var now = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local);

        Assert.Equal(1767323045L, FormRules.RecordTimestamp("int(11)", now));
        // A non-integer column gets the same moment as "yyyy-MM-dd HH:mm:ss" text.
        Assert.Equal("2026-01-02 03:04:05", FormRules.RecordTimestamp("datetime", now));
    }

    [Fact]
    public void PostedValuesAreRejectedWhereTheirColumnsCannotHoldThem()
    {
        var form = Form(Field("ilosc", "int"), Field("godzina", "time"), Field("data", "datetime"), Field("plik", "blob"));

        // A trailing letter makes the whole value fail. A signed integer like "-12" passes.
        var number = Assert.Throws<ApiException>(() => FormRules.ValidateNativeInput(form, new Dictionary<string, string> { ["ilosc"] = "12a" }));
        Assert.Equal((422, "number_format"), (number.StatusCode, number.Code));
        // A time out of range fails with the same code as a bad date.
        var time = Assert.Throws<ApiException>(() => FormRules.ValidateNativeInput(form, new Dictionary<string, string> { ["godzina"] = "25:99" }));
        Assert.Equal((422, "date_format"), (time.StatusCode, time.Code));
        // The legacy empty date, an empty time and any binary text pass unchanged.
        FormRules.ValidateNativeInput(form, new Dictionary<string, string>
        {
            ["ilosc"] = "-12", ["godzina"] = "", ["data"] = "1900-12-30 00:00", ["plik"] = "not a date"
        });
    }

    [Fact]
    public void CorrectionPricesAreDividedByTheRateAndBadPricesRejected()
    {
        // A comma and a point both read as the decimal mark. 425,00 / 4.25 = 100 and 8.5 / 4.25 =
        // 2, written without trailing zeros. An empty price is left empty.
        var prices = new Dictionary<string, string?> { ["k_cena_netto"] = "425,00", ["s_cena_brutto"] = "", ["kwota"] = "8.5" };
        // Convert reads and writes the row through the two delegates, so the same rule works on
        // any row store.
        InvoiceCorrectionCatalogPrices.Convert(prices.GetValueOrDefault, (field, value) => prices[field] = value, 4.25m);

        Assert.Equal("100", prices["k_cena_netto"]);
        Assert.Equal("2", prices["kwota"]);
        Assert.Equal("", prices["s_cena_brutto"]);

        // A rate of one leaves even an unreadable price alone; any other rate rejects it.
        var bad = new Dictionary<string, string?> { ["kwota"] = "abc" };
        InvoiceCorrectionCatalogPrices.Convert(bad.GetValueOrDefault, (field, value) => bad[field] = value, 1m);
        var error = Assert.Throws<ApiException>(() => InvoiceCorrectionCatalogPrices.Convert(bad.GetValueOrDefault, (field, value) => bad[field] = value, 2m));
        Assert.Equal((422, "invoice_correction_selection_currency"), (error.StatusCode, error.Code));
    }

    [Fact]
    public void DialogOwnerIdIsEmptyForNoneAndRejectsPaddedNumbers()
    {
        // An empty id means no owner and gives 0. A number with a leading zero or a sign fails, so
        // each owner has exactly one accepted spelling.
        Assert.Equal(0, FormRules.ParseOwnerId(""));
        Assert.Equal(7, FormRules.ParseOwnerId("7"));
        Assert.Equal("list_dialog_owner_invalid", Assert.Throws<ApiException>(() => FormRules.ParseOwnerId("007")).Code);
        Assert.Equal("list_dialog_owner_invalid", Assert.Throws<ApiException>(() => FormRules.ParseOwnerId("+7")).Code);
    }

    [Fact]
    public void DirectoryImportSkipsHiddenFoldersAndTitlesEachFolderOnce()
    {
        // Each run gets its own temporary folder, and the finally block removes it even when an
        // assertion fails.
        var root = Directory.CreateTempSubdirectory("fs-import-").FullName;
        try
        {
            // The ".git" folder starts with a dot and is skipped. "A %path%" checks that the
            // template is expanded once, so a placeholder inside a folder name stays literal.
            foreach (var name in new[] { "b", "A %path%", ".git" }) Directory.CreateDirectory(Path.Combine(root, name));
            // In the third argument %name% becomes the folder name and %path% its full path.
            var import = new SourceDirectoryImport("sciezka", "tytul", "%name%: %path%");

            var rows = import.ReadChildren(root, CancellationToken.None);

            Assert.Equal(
            [
                (Path.Combine(root, "A %path%"), "A %path%: " + Path.Combine(root, "A %path%")),
                (Path.Combine(root, "b"), "b: " + Path.Combine(root, "b"))
            ], rows);
            // A folder that cannot be read is refused with 422, not passed on as an I/O error.
            var missing = Assert.Throws<ApiException>(() => import.ReadChildren(Path.Combine(root, "none"), CancellationToken.None));
            Assert.Equal((422, "directory_import_read"), (missing.StatusCode, missing.Code));
        }
        finally { Directory.Delete(root, true); }
    }
}
