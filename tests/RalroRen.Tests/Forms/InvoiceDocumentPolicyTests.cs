using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// Before a sales invoice is numbered and saved, its header is checked by the rules of its kind:
// a domestic or foreign-currency sale, an advance (kind 6) or a final invoice (koncowa).
public sealed class InvoiceDocumentPolicyTests
{
    private static Dictionary<string, string> Sale(params (string Key, string Value)[] changes)
    {
        var values = new Dictionary<string, string>
            { ["id_dt"] = "0", ["id_dl"] = "0", ["waluta_kod"] = "PLN", ["proforma"] = "0", ["zaliczka"] = "0,00" };
        foreach (var (key, value) in changes)
            values[key] = value;
        return values;
    }

    [Fact]
    public void ASaleIsCheckedByTheRulesOfItsKind()
    {
        InvoiceDocumentPolicy.RequireSalesWorkflow(Sale());
        InvoiceDocumentPolicy.RequireSalesWorkflow(Sale(("waluta_kod", "EUR"), ("waluta_kurs", "4,30"), ("waluta_kod_wyd", "EUR")));
        InvoiceDocumentPolicy.RequireSalesWorkflow(Sale(("koncowa", "1")));

        var noRate = Assert.Throws<ApiException>(() =>
            InvoiceDocumentPolicy.RequireSalesWorkflow(Sale(("waluta_kod", "EUR"), ("waluta_kod_wyd", "EUR"), ("zaliczka", "10"))));
        // Every breach is listed at once.
        Assert.Equal("invoice_numbering_unsupported", noRate.Code);
        Assert.Contains("(waluta_kurs)", noRate.Message);
        Assert.Contains("(zaliczka)", noRate.Message);
        // A plain sale may not be a final invoice.
        Assert.Contains("(koncowa)", Assert.Throws<ApiException>(() => InvoiceDocumentPolicy.RequireStandardSale(Sale(("koncowa", "1")))).Message);
        Assert.Equal("invoice_advance_reference", Assert.Throws<ApiException>(() =>
            InvoiceDocumentPolicy.RequireSalesWorkflow(Sale(("id_dl", "6"), ("id_oferty", "5")))).Code);
    }
}
