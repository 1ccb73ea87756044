using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// An advance invoice asks for the advance's gross value and VAT rate and makes its one line: the
// net price is worked back from the gross, and an advance over what is left to settle is refused.
public sealed class InvoiceAdvanceTests
{
    private static InvoiceAdvanceDraft? Ask(decimal available, params string[] answers)
    {
        var queue = new Queue<string>(answers);
        return InvoiceAdvanceDraft.AskAmounts(1000m, available, "PLN", null, _ => queue.Dequeue());
    }

    [Fact]
    public void TheAdvanceLineCarriesTheGrossAndTheNetWorkedBackFromIt()
    {
        var line = Ask(1000m, "123,00", "23")!.Position(-5);

        Assert.Equal(("-5", "123.00", "100.000000", "23", "0.23"), (line["id_dokumentu"], line["s_cena_brutto"],
            line["s_cena_netto"], line["stawka_vat"], line["s_stawka_vat_dec"]));
        Assert.Equal("46.296296", Ask(1000m, "50", " 8 ")!.Position(-5)["s_cena_netto"]);
        Assert.Equal("1000.00", Ask(1000m, "50", "8")!.Position(-5, order: true)["s_cena_brutto"]);
    }

    [Fact]
    public void AmountsAndRatesOutsideTheRulesAreRefusedAndCancelEndsTheFlow()
    {
        Assert.Equal("invoice_advance_amount", Assert.Throws<ApiException>(() => Ask(100m, "100.01", "23")).Code);
        Assert.Equal("invoice_advance_vat", Assert.Throws<ApiException>(() => Ask(100m, "100", "8.5")).Code);
        Assert.Throws<ApiException>(() => Ask(100m, "12.345", "23"));
        Assert.Null(Ask(100m, "#2"));
    }
}
