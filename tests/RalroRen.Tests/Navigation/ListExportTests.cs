using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Tests.Navigation;

// A list's CSV/XML export (/api/navigation/.../csv) writes each row with the chosen separators:
// numbers in the chosen decimal form, text quoted with doubled delimiters, pictures left empty; the
// XML form keeps a database null apart from empty text and refuses binary columns.
public sealed class ListExportTests
{
    private static readonly NavigationField[] Fields =
    [
        new("nazwa", "Nazwa", "varchar", true, false, "nazwa"),
        new("cena", "Cena", "varchar", true, false, "cena") { DisplayFormat = "price" },
        new("ilosc", "Ilość", "decimal", true, false, "ilosc"),
        new("foto", "Zdjęcie", "varchar", true, false, "foto") { DisplayFormat = "image" },
    ];

    [Fact]
    public void WritesACsvRowInTheChosenFormat()
    {
        var settings = new NavigationCsvRequest(["nazwa", "cena", "ilosc", "foto"], Separator: ",", TextDelimiter: "'", DecimalSeparator: ".");
        NavigationCsv.Validate(settings);
        var output = new StringBuilder();
        NavigationCsv.Row(output, Fields, ["O'Neil", "1 234,50", "1.234,5", "abc"], settings);
        Assert.Equal("'O''Neil','1234.50','1.234,5','',\r\n", output.ToString());
    }

    [Fact]
    public void WritesNullsInXmlAndRefusesBinaryColumns()
    {
        var output = new StringBuilder();
        NavigationCsv.XmlRow(output, Fields[..3], ["a<b", null, "2"], 1);
        Assert.Equal("<row lp=\"1\"><field name=\"nazwa\" type=\"varchar\">a&lt;b</field><field name=\"cena\" type=\"varchar\" null=\"true\"></field>" +
            "<field name=\"ilosc\" type=\"decimal\">2</field></row>", output.ToString());
        var error = Assert.Throws<ApiException>(() => NavigationCsv.XmlRow(new StringBuilder(), Fields[3..], ["x"], 2));
        Assert.Equal((422, "xml_binary_column"), (error.StatusCode, error.Code));
    }
}
