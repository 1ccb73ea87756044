using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Printing;

namespace RalroRen.Tests.Runtime;

// An invoice template repeats its lines, formats amounts, spells the total in words and picks
// text by conditions on the document's values.
public sealed class LegacyInvoiceTemplateTests
{
    /// <summary>
    /// The amounts use a point and no grouping. The template's modifiers supply the grouping and
    /// the fixed decimals.
    /// </summary>
    private static readonly XElement Invoice = XElement.Parse("""
        <faktura><nrdok>FV 1/2026</nrdok><status>nowa</status>
        <pozycje><pozycja><nazwa>Mleko</nazwa><wartosc>1234.5</wartosc></pozycja><pozycja><nazwa>Chleb</nazwa><wartosc>9</wartosc></pozycja></pozycje>
        <brutto>1243.50</brutto></faktura>
        """);

    private static string Render(string template) =>
        new LegacyTemplateRenderer().Render(new LegacyTemplateSource("tpl/faktura.tpl", template), new LegacyTemplateContext
        {
            Data = Invoice,
            Formatting = new LegacyTemplateFormatAdapter(new LegacyTemplateFormatSettings { ThousandsSeparator = " ", CurrencyDecimals = 2 }),
        }).Html;

    [Fact]
    public void RepeatsTheLinesAndSpellsTheTotal()
    {
        var html = Render("{nrdok}|{@repeat pozycje.pozycja}{nazwa}={wartosc|value};{@/repeat}|{brutto|words}");

        var parts = html.Split('|');
        // With a space as separator and 2 decimals, 1234.5 renders as "1 234.50" and 9 renders as
        // "9.00".
        Assert.Equal(("FV 1/2026", "Mleko=1 234.50;Chleb=9.00;"), (parts[0], parts[1]));
        // Spacing in the spelled-out total may vary, so runs of whitespace are collapsed before
        // comparing.
        Assert.Equal("tysiąc dwieście czterdzieści trzy złote pięćdziesiąt groszy", Regex.Replace(parts[2], @"\s+", " ").Trim());
    }

    [Theory]
    [InlineData("{@if status<>zaplacona}do zapłaty{@else}zapłacono{@/if}", "do zapłaty")]
    [InlineData("{@if status!=nowa}wysłana{@else}nowa{@/if}", "nowa")]
    [InlineData("{@if brutto>=1000}duża{@/if}", "duża")]
    public void ConditionsCompareTheDocumentsValues(string template, string expected)
    {
        Assert.Equal(expected, Render(template));
    }
}
