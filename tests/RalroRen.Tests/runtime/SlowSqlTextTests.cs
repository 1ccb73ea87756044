using RalroRen.Web.Diagnostics;

namespace RalroRen.Tests.Runtime;

// The slow-query log keeps the shape of a statement but none of the customer data in it.
public sealed class SlowSqlTextTests
{
    [Fact]
    public void LiteralsAndCommentsBecomePlaceholdersWhileIdentifiersStay()
    {
        var text = SlowSqlText.Redact(
            "SELECT nazwa FROM Report2026 WHERE nip='526-10-00' AND id=42 -- Jan Kowalski\nAND `tabela`=1.5e3 /* uwaga */");

        // Digits inside an identifier such as Report2026 stay. A backtick-quoted name is replaced
        // like a literal. Each comment, including a line comment up to its newline, collapses to
        // one space, which gives the doubled spaces.
        Assert.Equal("SELECT nazwa FROM Report2026 WHERE nip=? AND id=?  AND ?=?  ", text);
    }

    [Fact]
    public void StatementsNamingCredentialsAreHiddenWhole()
    {
        Assert.Equal("[zapytanie dotyczące poświadczeń — treść ukryta]",
            SlowSqlText.Redact("ALTER USER 'jan' IDENTIFIED BY 'tajne'"));
    }

    [Fact]
    public void EscapedQuotesStayInsideTheLiteralAndLongTextIsMarkedCut()
    {
        // Both a doubled quote and a backslash-escaped quote stay inside the literal, so nothing
        // leaks after the placeholder.
        Assert.Equal("WHERE a=? AND b=?", SlowSqlText.Redact("WHERE a='it''s' AND b='x\\'y'"));
        // Over-long statements are truncated and end with the marker.
        Assert.EndsWith(" [treść skrócona]", SlowSqlText.Redact(new string('x', 40000)));
    }
}
