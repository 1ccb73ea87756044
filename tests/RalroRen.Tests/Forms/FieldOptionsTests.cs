using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Forms;

// A select field's choices, as its option elements declare them: constants, a dictionary table, or
// a query that depends on other fields of the record; what the web editor cannot honour is
// reported and the field marked unsupported instead of showing wrong choices.
public sealed class FieldOptionsTests
{
    private static readonly XDocument Config = XDocument.Parse("""
        <module><tables><table name="dk_zlecenia"><form/>
          <field name="status" type="int" mtype="select">
            <option id="1">Nowe</option><option id="abc">Błędne</option><option id="2" default="true">W toku</option>
          </field>
          <field name="id_klienta" type="int" mtype="select"><option table="dk_klienci" orderby="nazwa">#nazwa#</option></field>
          <field name="id_osoby" type="int" mtype="select"><option table="dk_osoby" where="id_klienta=:id_klienta:">#nazwisko#</option></field>
          <field name="id_opiekuna" type="int" mtype="select"><option table="dk_osoby" where="id_firmy=:id_firmy:">#nazwisko#</option></field>
          <field name="id_grupy" type="int" mtype="select"><option table="dk_grupy">#nazwa#</option><option table="dk_typy">#nazwa#</option></field>
        </table></tables></module>
        """);

    private static LegacyFieldOptionsDefinition Parse(string field) =>
        LegacyFieldOptionsService.Parse(Config, "01_zlecenia", "dk_zlecenia", "default", field);

    [Fact]
    public void OptionsBecomeConstantsTableSourcesOrQueriesOnTheRecord()
    {
        var status = Parse("status");
        Assert.True(status.Supported);
        // A numeric select stores whole numbers; an id that is none is stored as -999.
        Assert.Equal(["1", "-999", "2"], status.Constants.Select(choice => choice.Value));
        Assert.Equal("W toku", Assert.Single(status.Constants, choice => choice.Default).Caption);

        var client = Assert.Single(Parse("id_klienta").Sources);
        Assert.Equal(("dk_klienci", "id", null), (client.Table, client.IdAs, client.ReadQuery));

        var person = Parse("id_osoby");
        Assert.Empty(person.Diagnostics);
        var query = Assert.Single(person.Sources);
        Assert.NotNull(query.ReadQuery);
        Assert.Equal(["id_klienta"], query.Dependencies);

        // Read for the record being edited: the field's value is a parameter, never SQL text.
        var bound = Bind(query, "42");
        Assert.Equal([("@g5xml0", (object)"42")], bound.Parameters);
        Assert.DoesNotContain("42", bound.Sql);
        Assert.Equal([("@g5xml0", (object)"0")], Bind(query, "").Parameters);
        Assert.Throws<ApiException>(() => Bind(query, "1 OR 1=1"));
    }

    private static SourceSqlBoundCommand Bind(LegacyFieldOptionSource source, string client) =>
        SourceFieldOptionQuery.Bind(source, new PascalExecutionContext(
            new Dictionary<string, string> { ["id_klienta"] = client }, "7", "dk_zlecenia", "read"));

    [Fact]
    public void WhatTheEditorCannotHonourMakesTheFieldUnsupported()
    {
        // The query names a field the form does not have.
        Assert.False(Parse("id_opiekuna").Supported);
        // Two dynamic sources would need the old controller's order of assignment.
        Assert.False(Parse("id_grupy").Supported);
        Assert.Equal("field_options_ambiguous", Assert.Throws<ApiException>(() => Parse("brak")).Code);
    }
}
