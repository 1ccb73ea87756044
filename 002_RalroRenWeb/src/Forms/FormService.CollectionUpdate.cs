/*
 * Applies one integer field change to a set of invoice product rows in a single transaction. The
 * method first resolves the child-parent relation, then checks program access, whether the table
 * is allowed and transactional, the table's columns, the navigation conditions, row ownership and
 * the per-row permissions. Only after all checks pass does it capture one audit revision, run a
 * single reusable UPDATE once per row, and record an audit entry for each row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>Updates existing invoice product rows of a child list after permission and row-set checks.</summary>
    private async Task<NavigationContextResult> UpdateCollectionAsync(
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        NavigationContextAction action,
        IReadOnlyList<SourceListRow> rows,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        CancellationToken token,
        LicenseStatus license,
        (string Field, int Value) change)
    {
        FormSessionScope scope = lease.Scope;
        Dictionary<string, string> relation = await ChildParentAsync(lease, source, connection, transaction, info, token, true);
        SourceFormProgramAccess.Require(_configuration, _programs, license, scope.Module, ["dk_faktury_pr"]);
        await database.RequireTableAllowedAsync("dk_faktury_pr", token, true);
        await RequireTransactionalTable(
            connection,
            transaction,
            info.Database,
            "dk_faktury_pr",
            token);
        IReadOnlyList<Column> columns = await Columns(
            connection,
            transaction,
            info.Database,
            "dk_faktury_pr",
            token);
        // The UPDATE below writes both the requested field and modyf_time, so a missing column in
        // either case stops the request with a 422 before anything is written.
        if (!columns.Any(field => field.Name == change.Field)
            || !columns.Any(field => field.Name == "modyf_time"))
            throw new ApiException(
                422,
                "invoice_product_schema",
                "Brakuje pól wymaganych do zmiany pozycji faktury.");
        NavigationPermissionContext permissions = await database.GetNavigationPermissionContextAsync(
            connection,
            transaction,
            info,
            token,
            action.Conditions,
            "dk_faktury");
        string? rejection = NavigationConditions.Rejection(
            action.Conditions,
            license,
            permissions);
        // Any non-null rejection becomes the same 403, and the rejection text itself is not passed
        // to the caller.
        if (rejection is not null)
            throw new ApiException(
                403,
                "child_context_restricted",
                "Opcja nie jest dostępna dla bieżącej sesji.");
        // The requested rows are checked against the parent record and relation here, before the
        // permission check and any write.
        await database.RequireInvoiceProductRowsAsync(
            connection,
            transaction,
            info,
            source.ParentLink,
            scope.RecordId,
            relation,
            SourceNavigationFormIdentity.ParentValue(lease.Context),
            rows,
            token);
        // All native ids are checked in one call, so a single denied row fails the whole request
        // as read-only.
        if (!PascalPermissionScope.CheckMany(
            2,
            "dk_faktury_pr",
            [.. rows.Select(row => row.NativeId)]))
            throw ReadOnlyFormFailure();
        // The revision is captured once, before the loop, and shared by every audit record written
        // below; allowMissing is false.
        long? auditRevision = await LegacyRecordAudit
            .CaptureAsync(
            connection,
            transaction,
            info.Database,
            allowMissing: false,
            token);
        // The database and field names are inserted as identifiers through
        // DatabaseSession.Identifier, while the values are bound as parameters. The WHERE clause
        // needs both the row id and the invoice id to match.
        await using var command = DatabaseSession.Command(
            connection,
            transaction,
            $"UPDATE {DatabaseSession.Identifier(info.Database)}.`dk_faktury_pr` SET "
            + $"{DatabaseSession.Identifier(change.Field)}=@value,"
            + "modyf_time=NOW() "
            + "WHERE id=@position AND id_dokumentu=@invoice");
        BusinessDb.AddWithValue(command.Parameters, "@value", change.Value);
        // The empty strings are placeholders, and both values are replaced for each row, so one
        // command object serves the whole loop.
        DbParameter position = BusinessDb.AddWithValue(command.Parameters, "@position", "");
        DbParameter invoice = BusinessDb.AddWithValue(command.Parameters, "@invoice", "");
        // Ordinal ordering compares character by character, so for example "10" is updated before
        // "9".
        foreach (SourceListRow row in rows.OrderBy(row => row.NativeId, StringComparer.Ordinal))
        {
            position.Value = row.NativeId;
            invoice.Value = row.PhysicalId;
            int changed = await command.ExecuteNonQueryAsync(token);
            // An audit entry is written for every requested row, even when zero rows were
            // updated. The changed flag then records whether the update matched a row.
            _ = await LegacyRecordAudit
                .RecordAsync(
                connection,
                transaction,
                info.Database,
                auditRevision,
                database.AdministrationUser,
                scope.BranchId,
                "dk_faktury_pr",
                row.NativeId,
                "idsprzedazowa",
                false,
                changed > 0,
                token);
        }
        // The result carries no messages once every row has been processed.
        return new NavigationContextResult(true, true, Array.Empty<PascalMessage>(), null);
    }
}
