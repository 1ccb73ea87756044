using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// Deleting a row of a form's child table through its ondel command: the command marks the clicked
// row instead of deleting it, with values taken from the parent form, the row, the user and the
// clock; a command with anything the web host cannot bind is not run at all.
public sealed class ChildDeleteCommandTests
{
    [Fact]
    public void TheCommandBindsParentRowUserAndClockValues()
    {
        var command = SourceChildDeleteCommand.Read(
            "wdb:update_record(*dk_pozycje*,*id=%clickid%;usuniety:int=1;kto=%idu%;kiedy=#now#;opis=$:dk_pozycje.nazwa:;numer=$:numer:*)",
            "oddzial=%idod%")!;

        Assert.Equal("dk_pozycje", command.Table);
        var values = command.Bind("7", "3", null, new DateTime(2026, 1, 31, 8, 5, 0),
            new Dictionary<string, string> { ["numer"] = "FV/1" }, new Dictionary<string, string> { ["nazwa"] = "Młotek" });
        Assert.Equal(new Dictionary<string, string?>
        {
            ["usuniety"] = "1", ["kto"] = "3", ["kiedy"] = "2026-01-31 08:05:00", ["opis"] = "Młotek", ["numer"] = "FV/1", ["oddzial"] = "0"
        }, values);
    }

    [Theory]
    [InlineData("wdb:update_record(*dk_pozycje*,*usuniety=1*)")] // no clicked row
    [InlineData("wdb:update_record(*dk_pozycje*,*id=5;usuniety=1*)")] // a fixed row instead of the clicked one
    [InlineData("wdb:update_record(*dk_pozycje*,*id=%clickid%;usuniety=%nieznany%*)")]
    [InlineData("wdb:update_record(*dk_pozycje*,*id=%clickid%;usuniety:blob=1*)")]
    [InlineData("wdb:delete_record(*dk_pozycje*,*id=%clickid%;usuniety=1*)")]
    public void WhatCannotBeBoundIsNotACommand(string text) => Assert.Null(SourceChildDeleteCommand.Read(text));

    [Fact]
    public void ARowValueOfAnotherTableIsRefused()
    {
        var command = SourceChildDeleteCommand.Read("wdb:update_record(*dk_pozycje*,*id=%clickid%;opis=$:dk_towary.nazwa:*)")!;

        Assert.Equal("child_delete_token", Assert.Throws<ApiException>(() =>
            command.Bind("7", "3", null, DateTime.Now, new Dictionary<string, string>(), new Dictionary<string, string>())).Code);
    }
}
