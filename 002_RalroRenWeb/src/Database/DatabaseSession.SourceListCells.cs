/*
 * Reads, binds and publishes per-row cell data for child tables and source lists in a session, and
 * builds SQL predicates that narrow navigation lists and panels. ReadCartFocusFirstRow and the two
 * Bind methods give NavigationPascalHost callbacks that later read cells through scope objects,
 * while PublishSourceListCellsAsync captures a page's cells into _sourceListCells. Publishing
 * holds _gate and first checks that the list window is still the current one. The predicate
 * methods pick one filter source: branch restriction, flat navigation, raw projection, filter
 * query or plain Where text. They check the chosen query's tables with RequireTableAllowedAsync,
 * then return the filter either bare or wrapped in an id IN subquery.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal string ReadCartFocusFirstRow(
        FormSessions.Lease lease, LegacyFormShowTable source, string page)
    {
        RequireChildCellOwner(lease.Scope);
        // Focus is offered only when the scope's record id is exactly "0" and the source is a
        // cart-position form for this module and form; every other case throws the unavailable
        // error.
        if (lease.Scope.RecordId != "0"
            || !SourceOperationalForms.CartPositions(
                lease.Scope.Module, lease.Scope.FormKey, source))
        {
            throw SourceFormTableFocus.Unavailable();
        }

        // The identity is built with no invoice version, unlike BindChildSourceCells, which passes
        // the draft's version.
        var identity = SourceChildListCells.Identity(lease.Scope.Module,
            lease.Scope.FormKey, source, null);
        // The owner is removed through _sourceListCells.RemoveOwner, and the first key for the
        // page is looked up at the current clock time with "id" as the only column.
        return lease.WithSourceCells(source.SourceIdentity,
            _sourceListCells.RemoveOwner,
            owner => _sourceListCells.FirstKey(owner, identity, page,
                _variableCacheClock.GetUtcNow(), ["id"], new HashSet<string> { "id" }));
    }

    internal async Task<LegacyChildSnapshot> ReadChildCellScopeAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info,
        FormSessions.Lease lease,
        LegacyFormShowTable source, LicenseStatus license, CancellationToken ct,
        InvoiceDraftSnapshot? invoiceDraft = null,
        Pascal.PascalExecutionContext? currentContext = null)
    {
        // Works on a copy without the autosum attributes, so the cell read carries no sum settings
        // while the caller's source keeps them.
        var read = source with
        {
            QueryAttributes = source.QueryAttributes
                .Where(p => p.Key is not ("showautosum" or "showautosumquery"))
                .ToDictionary(p => p.Key, p => p.Value)
        };
        // Reads at most 200 child rows from offset 0 of the leased record; long.Parse throws on a
        // non-numeric record id. Conditions whose names start with lowercase "if" (ordinal, so
        // "If" is skipped) come from both Conditions and QueryAttributes. Parent values come from
        // currentContext when it is given, otherwise from the lease context.
        var raw = await ReadLegacyChildrenCoreAsync(
            c, tx, info, read, source.ParentLink,
            long.Parse(lease.Scope.RecordId),
            200, 0, ct, source.Conditions
                .Where(g => g.Attribute.StartsWith("if", StringComparison.Ordinal))
                .Select(h => new NavigationCondition(h.Attribute, h.Value))
                .Concat(source.QueryAttributes
                    .Where(p => p.Key.StartsWith("if", StringComparison.Ordinal))
                    .Select(p => new NavigationCondition(p.Key, p.Value)))
                .ToArray(), license, lease.Scope.Module, lease.Scope.FormKey,
            null, parentValues: (currentContext ?? lease.Context).Values.ToDictionary(
                p => p.Key, p => p.Value),
            documentDraft: SourceChildReadOnly.Draft(lease, source),
            invoiceDraft: invoiceDraft);
        // Keeps only the columns that the source and license allow under the summary permissions
        // returned by the read.
        return SourceChildListCells.Filter(raw, SourceChildListCells.Resolve(
            source, license, raw.SummaryPermissions));
    }

    internal void BindChildSourceCells(
        NavigationPascalHost host, FormSessions.Lease lease,
        LegacyFormShowTable source,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, string> references, LicenseStatus license,
        NavigationPermissionContext permissions, IReadOnlySet<string> allowedColumns,
        InvoiceDraftSnapshot? invoiceDraft = null,
        string? firstPage = null, Action<string>? authorizeFirst = null)
    {
        // firstPage and authorizeFirst may be null despite the suppressions; the first-row binding
        // below is made only when both are set.
        var scope = new ChildCellScope
        {
            session = this,
            lease = lease,
            source = source,
            identity = SourceChildListCells.Identity(lease.Scope.Module, lease.Scope.FormKey,
                source, SourceChildReadOnly.InvoiceVersion(invoiceDraft)),
            firstPage = firstPage!,
            // When no columns are permitted, no column layout is expected of the page.
            expected = SourceChildListCells.Resolve(source, license, permissions) is var effective
                && effective.Columns.Count > 0
                ? SourceChildListCells.Columns(effective,
                    new RowPreview(source.ParentLink.ChildTable, [], [], 0, 0, false))
                : null!,
            allowedColumns = allowedColumns,
            ids = selected.ToHashSet(StringComparer.Ordinal),
            authorizeFirst = authorizeFirst!,
            references = references
        };
        // Without both a first page and an authorizer, only the selection-cell reader is bound.
        if (firstPage is not null && authorizeFirst is not null)
            host.BindFirstListRow(new ChildFirstRow { scope = scope }.Resolve);
        host.BindSelectionCells(scope.ReadCell);
    }

    internal void BindSourceListCells(
        NavigationPascalHost host, NavigationItem source,
        SourceThreadListWindow window,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, string> references,
        NavigationItem? currentColumns, IReadOnlySet<string>? allowed,
        string? firstPage = null, Func<string, Task>? authorizeFirst = null)
    {
        // expected is computed only when currentColumns has at least one field; otherwise it stays
        // null.
        var scope = new ThreadCellScope
        {
            session = this,
            source = source,
            window = window,
            firstPage = firstPage!,
            expected = currentColumns is { Fields.Count: > 0 }
                ? SourceListCellPages.Columns(currentColumns,
                    new RowPreview(source.Table, [], [], 0, 0, false))
                : null!,
            allowed = allowed!,
            ids = selected.ToHashSet(StringComparer.Ordinal),
            authorizeFirst = authorizeFirst!,
            currentColumns = currentColumns,
            references = references
        };
        // The first-row resolver needs a window, columns, an allowed set, a first page and an
        // authorizer; if any is missing, only selection cells are bound.
        if (window is not null && currentColumns is not null && allowed is not null
            && firstPage is not null && authorizeFirst is not null)
            host.BindFirstListRow(new ThreadFirstChild { scope = scope }.Resolve);
        host.BindSelectionCells(scope.ReadCell);
    }
    internal async Task<RowPreview> PublishSourceListCellsAsync(
        NavigationItem source, NavigationItem presented, SourceThreadListWindow window,
        RowPreview page, CancellationToken ct,
        IReadOnlyDictionary<string, string>? retain = null)
    {
        // Pages with no window, or pages that already carry a record id column, are returned
        // unchanged and nothing is published.
        if (window is null || page.RecordIdColumn is not null)
        {
            return page;
        }

        // Capture runs before _gate is taken, so the slow work does not block other holders of the
        // gate.
        SourceListCellSnapshot? snapshot = null;
        string? failure = null;
        try
        {
            // A capture failure is kept as a message and published in place of a snapshot, so
            // readers see why cells are missing instead of stale ones. Rows are read as native rows when
            // the page carries SourceRows.
            snapshot = SourceListCellSnapshot.Capture(page,
                SourceListCellPages.Columns(presented, page),
                ct, nativeRows: !(page.SourceRows is null));
        }
        catch (ApiException ex)
        {
            failure = ex.Message;
        }
        // WaitAsync sits outside the try, so a cancelled wait never reaches Release for a gate it
        // never acquired.
        await _gate.WaitAsync(ct);
        try
        {
            // The window is looked up again under the gate; if another call replaced it during
            // capture, the reference differs and the call fails with 409 rather than publishing
            // cells for a stale window.
            var current = SourceListWindow(source, window.Token,
                window.Key.Instance, false);
            if (!ReferenceEquals(current, window))
            {
                throw new ApiException(409, "list_tree_scope",
                    "Okno listy zmieniło się podczas odczytu.");
            }
            // Retained entries are refreshed before Publish, and both use their own clock reading.
            _sourceListCells.Retain(current, source, retain,
                _variableCacheClock.GetUtcNow());
            var exactSelection = _sourceListCells.Publish(
                current, source, snapshot, failure,
                _variableCacheClock.GetUtcNow());
            // Returns a copy of the page that carries the published selection; the input page is
            // not modified.
            return page with { SourceCellPage = exactSelection };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Convenience overload with nativeRows set to false.
    /// </summary>
    internal async Task<NavigationPredicatePlan?> SourceListPredicateAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        NavigationItem item, string user, DateTime now,
        IReadOnlyList<string> columns, CancellationToken ct,
        NavigationPermissionContext? permissions = null) =>
        await SourceListPredicateAsync(connection, transaction, info, item, user,
            now, columns, ct, permissions, false);

    internal async Task<NavigationPredicatePlan?> SourceListPredicateAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
        NavigationItem item, string user, DateTime now,
        IReadOnlyList<string> columns, CancellationToken ct,
        NavigationPermissionContext? permissions, bool nativeRows,
        string ownerColumn = "id")
    {
        // The XML diagnostic context stays bound until the method returns, covering the awaits and
        // the local Predicate calls.
        using var xmlContext = XmlDiagnosticContext.Bind(item.XmlSource);
        var flat = item.SourceProjection?.FlatNavigation;
        // A branch restriction takes precedence over every other filter source.
        if (permissions?.BranchRestricted == true)
        {
            // NumberStyles.None accepts digits only, so "12" passes while "-3", " 12", "+5" and
            // "0" all throw.
            if (!long.TryParse(permissions.BranchId,
                    NumberStyles.None, CultureInfo.InvariantCulture, out var bid)
                || bid <= 0)
            {
                throw InvalidNavigationBranch();
            }
            // Case-insensitive copy of the filter attributes, with "table" always overwritten by
            // the item's table.
            var config = new Dictionary<string, string>(
                item.FilterAttributes, StringComparer.OrdinalIgnoreCase)
                { ["table"] = item.Table };
            // Both branches ask RequiresPredicate whether a branch clause is needed, passing
            // whether the columns include id_oddzial. With flat navigation, membership uses the
            // "where" clause from Apply when a clause is needed, otherwise an empty filter.
            var scoped = flat is null
                ? SourceBranchFilter.List(config, item.Where, columns,
                    nativeRows,
                    SourceBranchFilter.RequiresPredicate(config,
                        columns.Contains("id_oddzial", StringComparer.OrdinalIgnoreCase)))
                : flat.Membership(SourceBranchFilter.RequiresPredicate(
                    config, columns.Contains("id_oddzial", StringComparer.OrdinalIgnoreCase))
                    ? SourceBranchFilter.Apply(config, "")["where"]
                    : "");
            foreach (var table in scoped.Tables)
                await RequireTableAllowedAsync(table, ct,
                    scoped.PrimaryTables.Contains(table));
            // nativeRows decides whether the branch filter is returned bare or wrapped as an id
            // subquery.
            return Predicate(scoped, nativeRows);
        }
        if (flat is not null)
        {
            var scoped = flat.Membership("");
            foreach (var table in scoped.Tables)
                await RequireTableAllowedAsync(table, ct,
                    scoped.PrimaryTables.Contains(table));
            // Flat navigation without branch restriction is always wrapped, whatever nativeRows
            // says.
            return Predicate(scoped, false);
        }
        var rawProjection = item.SourceProjection?.NativeIdentity?.RawProjection;
        if (rawProjection is not null)
        {
            // With native rows, a raw projection returns a plan with empty SQL and no parameters,
            // before any table check.
            if (nativeRows) return new NavigationPredicatePlan("", [], []);
            var scoped = rawProjection.ResolveSchema(columns)
                .Filter(item.Where ?? "");
            foreach (var table in scoped.Tables)
                await RequireTableAllowedAsync(table, ct,
                    scoped.PrimaryTables.Contains(table));
            var raw = SourceListFilter.Bind(scoped, user, now, permissions);
            // Same wrapped shape as Predicate builds, written out here because raw is already
            // bound.
            return new NavigationPredicatePlan($@"{Identifier(item.Table)}.id IN (SELECT g5_source_filter.id FROM ({raw.Sql}) AS g5_source_filter)",
                raw.Parameters.Select(
                    p => new NavigationParameter(p.Name, p.Value)).ToArray(), []);
        }
        // With no filter query, the Where text is compiled directly and no table checks are made.
        var query = item.FilterQuery;
        if (query is null)
            return NavigationSourceParameters.Compile(item.Where, item.Table,
                user, now, columns);
        // Native rows replace the configured query with one built from the filter attributes and
        // Where, keyed by ownerColumn.
        if (nativeRows)
            query = SourceListFilter.NativeRows(item.FilterAttributes,
                item.Where, hostParameters: null, columns, ownerColumn);
        foreach (var table in query.Tables)
            await RequireTableAllowedAsync(table, ct,
                query.PrimaryTables.Contains(table));
        return Predicate(query, nativeRows);

        // Binds the query with the user, time and permissions. When exact is true, the bound SQL
        // is returned unchanged. Otherwise, for table T, the result reads "T.id IN (SELECT
        // g5_source_filter.id FROM (bound SQL) AS g5_source_filter)", and the bound parameters are
        // carried over in either form.
        NavigationPredicatePlan Predicate(SourceReadTableQuery scoped,
            bool exact)
        {
            var bound = SourceListFilter.Bind(scoped, user, now, permissions);
            if (exact)
            {
                return new NavigationPredicatePlan(bound.Sql,
                    bound.Parameters.Select(p => new NavigationParameter(
                        p.Name, p.Value)).ToArray(), []);
            }
            return new NavigationPredicatePlan(
                $@"{Identifier(item.Table)}.id IN (SELECT g5_source_filter.id FROM ({bound.Sql}) AS g5_source_filter)",
                bound.Parameters.Select(
                    p => new NavigationParameter(p.Name, p.Value)).ToArray(), []);
        }
    }

    /// <summary>
    /// Convenience overload with nativeRows set to false.
    /// </summary>
    internal async Task<NavigationPredicatePlan?> SourcePanelPredicateAsync(
        NavigationItem item, IReadOnlyDictionary<string, NavigationPanelValue>? values,
        IReadOnlyList<string> columns, string user, LicenseStatus license,
        NavigationPermissionContext permissions, DateTime now, CancellationToken ct) =>
        await SourcePanelPredicateAsync(item, values, columns, user,
            license, permissions, now, ct, false);

    internal async Task<NavigationPredicatePlan?> SourcePanelPredicateAsync(
        NavigationItem item, IReadOnlyDictionary<string, NavigationPanelValue>? values,
        IReadOnlyList<string> columns, string user, LicenseStatus license,
        NavigationPermissionContext permissions, DateTime now, CancellationToken ct,
        bool nativeRows, bool flatRows = false, string ownerColumn = "id")
    {
        // Server options are read only when some supported, configured-servers panel has a
        // submitted value. Then every configured-servers panel gets those options, including
        // panels that are unsupported or have no value.
        if (values is { Count: > 0 }
            && item.Panels.Any(panel => panel.Supported
                && panel.UsesConfiguredServers
                && values.ContainsKey(panel.Id)))
        {
            var options = NavigationConfiguredServers.Read(_schemaConfiguration);
            // item is reassigned to a changed copy, so the caller's item keeps its original
            // panels.
            item = item with
            {
                Panels = [.. item.Panels.Select(panel => panel.UsesConfiguredServers
                    ? panel with { Options = options }
                    : panel)]
            };
        }
        var plan = NavigationPanels.Compile(item, values, columns, user,
            license, permissions, now, nativeRows, flatRows, ownerColumn);

        // Each source table of the compiled panel plan is checked, with its primary-table flag,
        // before the plan is returned.
        foreach (var table in plan.SourceTables)
            await RequireTableAllowedAsync(table, ct,
                plan.SourcePrimaryTables.Contains(table));
        return plan;
    }
}
