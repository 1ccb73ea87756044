/*
 * Builds the child-row cell preview for a source table and starts a queued source backup, with
 * both serialized through the session's `_gate` semaphore. `PresentSourceChildCellsAsync` computes
 * the presented rows and a cell snapshot outside the gate. It turns `ApiException` and
 * `PascalRuntimeException` into a failure message, then checks the child-cell owner and publishes
 * through the lease while holding the gate. `StartBackupThread` waits on the gate with a linked
 * token, re-checks the backup owner, and records a receipt when the backup is cancelled, its owner
 * is stale or enqueueing fails.
 */
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Mail;
using System.Text.Json;
using MailKit.Net.Smtp;
using MimeKit;
using MySqlConnector;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Forms;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<RowPreview> PresentSourceChildCellsAsync(
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        RowPreview page,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> displayValues,
        IReadOnlyDictionary<string, string> retain,
        InvoiceDraftSnapshot? invoiceDraft,
        LicenseStatus license,
        NavigationPermissionContext permissions,
        CancellationToken ct)
    {
        // Reservation-document list sources are presented directly, with no snapshot, gate or
        // publish step.
        if (page.SourceRows != null &&
            SourceReservationDocument.List(lease.Scope.Module, source))
            return SourceChildListCells.Present(
                source,
                page,
                displayValues,
                DateTime.Now,
                ct);

        // Draft ids come from the invoice draft rows as invariant-culture strings. Without a draft
        // they fall back to `SourceChildReadOnly.DraftIds`, which may be null.
        IReadOnlySet<string>? draftIds = invoiceDraft?.Rows
            .Select(row => row.Id.ToString(CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal)
            ?? SourceChildReadOnly.DraftIds(lease, source);
        var cartPositions = lease.Scope.RecordId == "0" &&
            SourceOperationalForms.CartPositions(
                lease.Scope.Module,
                lease.Scope.FormKey,
                source);
        // `&&` binds tighter than `||`, so the page comes back unchanged when it is not a
        // cart-positions form and either the record is new ("0") with no draft ids, or the source
        // is unsupported.
        if (!cartPositions &&
            (lease.Scope.RecordId == "0" && draftIds == null ||
             !SourceChildReadOnly.SupportsSource(source)))
            return page;

        var identity = SourceChildListCells.Identity(
            lease.Scope.Module,
            lease.Scope.FormKey,
            source,
            SourceChildReadOnly.InvoiceVersion(invoiceDraft));
        var presented = page;
        SourceListCellSnapshot? snapshot = null;
        string? failure = null;
        try
        {
            if (cartPositions)
            {
                // Cart positions are captured only for the first page, so later pages come back
                // unpresented.
                if (page.Offset != 0)
                    return page;
                var idIndex = page.Columns.ToList().FindIndex(
                    name => name.Equals("id", StringComparison.OrdinalIgnoreCase));
                if (idIndex < 0)
                    return page;
                // The snapshot holds only the first row's id. For example, columns [name, ID] give
                // idIndex 1, so the single cell is that row's value at index 1.
                var idPage = new RowPreview(
                    page.Table,
                    ["id"],
                    page.Rows
                        .Take(1)
                        .Select(row => (IReadOnlyList<object>)new object[] { row[idIndex] })
                        .ToArray(),
                    1,
                    0,
                    false);
                snapshot = SourceListCellSnapshot.Capture(
                    idPage,
                    ["id"],
                    ct,
                    null,
                    false);
            }
            else
            {
                var resolved = SourceChildListCells.Resolve(source, license, permissions);
                presented = SourceChildListCells.Present(
                    resolved,
                    page,
                    displayValues,
                    DateTime.Now,
                    ct);
                snapshot = SourceListCellSnapshot.Capture(
                    presented,
                    SourceChildListCells.Columns(resolved, page),
                    ct,
                    draftIds,
                    false);
            }
        }
        catch (ApiException exception)
        {
            // The error is published instead of rethrown. If `Present` threw, `presented` is still
            // the input page; if `Capture` threw, `snapshot` stays null.
            failure = exception.Message;
        }
        catch (PascalRuntimeException exception)
        {
            failure = string.Join(
                " ",
                exception.Diagnostics.Select(diagnostic => diagnostic.Message));
        }

        // The gate covers only the owner check and the publish, so the presenting work above runs
        // without holding it.
        await _gate.WaitAsync(ct);
        try
        {
            RequireChildCellOwner(lease.Scope);
            return lease.WithSourceCells<RowPreview>(
                source.SourceIdentity,
                _sourceListCells.RemoveOwner,
                new RetainedChildPreview
                {
                    session = this,
                    identity = identity,
                    presented = presented,
                    snapshot = snapshot,
                    failure = failure,
                    retain = retain
                }.Publish);
        }
        finally { _gate.Release(); }
    }

    private async ValueTask StartBackupThread(
        BackupOwner owner,
        SourceAutomaticBackupWriter writer,
        CancellationToken epoch,
        CancellationToken workerCancellation)
    {
        // Cancelling the epoch, the worker or the backup shutdown each cancels the wait and the
        // enqueue.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            epoch,
            workerCancellation,
            _sourceBackupShutdown.Token);
        // This flag is set only after the wait succeeds, so a cancelled `WaitAsync` never releases
        // a gate it did not take.
        var acquired = false;
        try
        {
            await _gate.WaitAsync(linked.Token);
            acquired = true;
            // A token cancelled at the moment the wait completes is still treated as a
            // cancellation.
            linked.Token.ThrowIfCancellationRequested();
            // Re-read only the committed owner.
            if (CurrentBackupOwner() != owner)
            {
                RecordSourceBackup(new SourceBackupReceipt(
                    "cancelled",
                    null,
                    "source_backup_scope"));
                return;
            }
            QueueSourceBackup(
                owner,
                writer,
                epoch);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            RecordSourceBackup(new SourceBackupReceipt(
                "cancelled",
                null,
                "source_backup_cancelled"));
        }
        catch (Exception exception)
        {
            RecordSourceBackup(new SourceBackupReceipt(
                "failed",
                null,
                "source_backup_enqueue_failed"));
            // `_errors` may be null, in which case only the receipt is recorded.
            _errors?.RecordException(
                exception,
                "source-backup",
                "StartThread/StartBackupThread",
                "source_backup_enqueue_failed");
        }
        finally
        {
            if (acquired)
                _gate.Release();
        }
    }
}
