using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// The lines of an open invoice form live in a draft until the invoice is saved: a new invoice
// binds them to a reserved negative id, a saved one keeps its stored links, and an edit must name
// the version it read.
public sealed class InvoiceDraftRowsTests
{
    private const string Session = "0123456789abcdef0123456789abcdef";
    private readonly InvoiceDraftRows _drafts = new();

    private static FormSessionScope Scope(string recordId) => new(
        DateTimeOffset.UnixEpoch, "1", "1", DateTimeOffset.UnixEpoch, "04_faktury", "dk_faktury:idsprzedazowa", recordId);

    [Fact]
    public void ANewInvoiceBindsItsLinesToTheReservedIdAndRefusesStaleEdits()
    {
        var relation = _drafts.AllocateRelationId();
        _drafts.Initialize(Session, Scope("0"), relation);

        var line = _drafts.Put(Session, Scope("0"), new() { ["nazwa"] = "Młotek", ["ilosc"] = "2", ["id"] = "77" }, []);
        var edited = _drafts.Put(Session, Scope("0"), new() { ["ilosc"] = "3" }, [], line.Id, line.Version);

        var row = Assert.Single(_drafts.Snapshot(Session, Scope("0")).Rows);
        Assert.Equal(relation.ToString(), row.Values["id_dokumentu"]);
        Assert.False(row.Values.ContainsKey("id"));
        // A draft line of a new invoice is rebuilt from the values sent, not merged.
        Assert.False(row.Values.ContainsKey("nazwa"));
        Assert.Equal(edited.Version, row.Version);
        Assert.Equal(409, Assert.Throws<ApiException>(() =>
            _drafts.Put(Session, Scope("0"), new() { ["ilosc"] = "4" }, [], line.Id, line.Version)).StatusCode);
        // Another form's scope does not reach this draft.
        Assert.Equal(409, Assert.Throws<ApiException>(() => _drafts.Snapshot(Session, Scope("5"))).StatusCode);
    }

    [Fact]
    public void AReservedIdThatNoFormTookExpiresWithTheDraftTimeout()
    {
        var now = DateTimeOffset.UnixEpoch;
        var drafts = new InvoiceDraftRows(() => now, TimeSpan.FromMinutes(30));
        for (var i = 0; i < 128; i++) drafts.AllocateRelationId();
        Assert.Equal(429, Assert.Throws<ApiException>(() => drafts.AllocateRelationId()).StatusCode);

        now = now.AddMinutes(30);
        Assert.True(drafts.AllocateRelationId() < 0);
    }

    [Fact]
    public void ASavedInvoiceKeepsStoredLinksOnEditAndRemembersRemovedLines()
    {
        _drafts.InitializeSaved(Session, Scope("5"), [
            new() { ["id"] = "11", ["id_dokumentu"] = "5", ["nazwa"] = "Młotek", ["ilosc"] = "2", ["id_korekty_pr"] = "9", ["add_id_users"] = "3" },
            new() { ["id"] = "12", ["id_dokumentu"] = "5", ["nazwa"] = "Klej", ["ilosc"] = "1" }], allowRemove: true);
        var stored = _drafts.Snapshot(Session, Scope("5")).Rows;

        var edited = _drafts.Put(Session, Scope("5"),
            new() { ["ilosc"] = "4", ["id_korekty_pr"] = "0", ["add_id_users"] = "8" }, [], 11, stored[0].Version);
        _drafts.Remove(Session, Scope("5"), 12, stored[1].Version);

        Assert.Equal(("Młotek", "4", "9", "3"), (edited.Values["nazwa"], edited.Values["ilosc"],
            edited.Values["id_korekty_pr"], edited.Values["add_id_users"]));
        Assert.True(edited.Changed);
        var snapshot = _drafts.Snapshot(Session, Scope("5"));
        Assert.Equal([11L], snapshot.Rows.Select(row => row.Id));
        Assert.Equal([12L], snapshot.RemovedRows.Select(row => row.Id));
        // Adding a line to a saved invoice needs the correction's own handling.
        Assert.Equal("invoice_saved_add_unsupported", Assert.Throws<ApiException>(() =>
            _drafts.Put(Session, Scope("5"), new() { ["nazwa"] = "Nowa" }, [])).Code);
    }
}
