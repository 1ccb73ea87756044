using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

// The other version's cell binding of child and source lists (snapshot pages, submit state):
// kept out of the build; this version binds them through the ChildCellScope and ThreadCellScope
// closures of DatabaseSession.ChildAndThreadScopes.
public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Binds first-row and selection cell callbacks for a child list. The first-row callback is
    /// bound only when both firstPage and authorizeFirst are given.
    /// </summary>
    internal void BindChildSourceCells(
        NavigationPascalHost host, FormSessions.Lease lease,
        LegacyFormShowTable source,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, string> references, LicenseStatus license,
        NavigationPermissionContext permissions, IReadOnlySet<string> allowedColumns,
        InvoiceDraftSnapshot? invoiceDraft = null,
        string? firstPage = null, Action<string>? authorizeFirst = null)
    {
        // Selected ids are matched by ordinal, case-sensitive text.
        var ids = selected.ToHashSet(StringComparer.Ordinal);
        var identity = SourceChildListCells.Identity(lease.Scope.Module,
            lease.Scope.FormKey, source,
            SourceChildReadOnly.InvoiceVersion(invoiceDraft));
        // When no columns are permitted, expected is null. No column retention is attempted later
        // and no retain callback is registered.
        var expected = SourceChildListCells.Resolve(source, license, permissions) is var effective
            && effective.Columns.Count > 0
            ? SourceChildListCells.Columns(effective,
                new RowPreview(source.ParentLink.ChildTable, [], [], 0, 0, false))
            : null;
        if (firstPage is not null && authorizeFirst is not null)
        {
            RowPreview? validated = null;
            host.BindFirstListRow(() =>
            {
                var exact = lease.WithSourceCells(
                    source.SourceIdentity, null, owner =>
                    _sourceListCells.FirstSnapshotKey(owner, identity, firstPage,
                        _variableCacheClock.GetUtcNow()));
                // The exact snapshot path is preferred. A row is taken only if its first cell's
                // text is among the selected ids.
                if (exact?.Snapshot is not null)
                {
                    var candidate = SourceChildListCells.Filter(
                        exact.AsPreview(_ => null), allowedColumns);
                    var sourceRow = candidate.SourceRows?.FirstOrDefault(
                        row => ids.Contains(RelationalReadSource.Text(row[0])));
                    if (sourceRow is not null)
                    {
                        var exactRow = candidate with
                        {
                            Rows = [sourceRow],
                            SourceRows = null,
                            TotalCount = 1,
                            TotalCountIsExact = true
                        };
                        validated = exactRow;
                        // The caller authorizes against the schema of the filtered page before the
                        // row is returned.
                        authorizeFirst(SourceChildListCells.ColumnSchema(candidate));
                        return new SourceListSelectionTree.FirstRow(exactRow,
                            exact.AttachedCellsFor(0));
                    }
                }
                // Without an exact snapshot, a cached first page is required; its absence throws.
                var page = _sourceListCells.ExactFirstPage(firstPage)
                    ?? throw SourceListCellPages.Snapshot();
                var cells = _sourceListCells.SelectionFor(
                    page, [identity], ids, []);
                var read = SourceChildListCells.Filter(
                    page.Snapshot!.EditableSnapshot is null
                        ? page.Snapshot.Read(
                            new CaseInsensitiveStringListComparer(
                                page.Snapshot.Columns))
                        : page.Snapshot.ReadExact(
                            SourceListCellPages.Columns(
                                source with { Columns = [] }, page.Rows)), allowedColumns);
                var ordered = read with
                {
                    Rows = read.SourceRows!.Where(
                        row => ids.Contains(RelationalReadSource.Text(row[0]))).ToArray(),
                    SourceRows = null,
                    TotalCount = read.Rows.Count,
                    TotalCountIsExact = true
                };
                validated = ordered;
                authorizeFirst(SourceChildListCells.ColumnSchema(read));
                return new SourceListSelectionTree.FirstRow(ordered,
                    cells.Rows.Count == 0 ? null : cells.Rows[0]);
            });
        }
        host.BindSelectionCells((key, childView) =>
        {
            // Pending submit state from the child view is applied before reading cells, so the
            // selection reflects it.
            if (MountedSubmitState.TryRow(key, childView, out _, out _))
            {
                FormSessions.ApplyRuntime(
                    lease.WithRuntimeStateAsync(MountedSubmitState.Apply),
                    childView);
            }
            return lease.WithSourceCells(source.SourceIdentity,
                expected is null ? (Action<object>?)null
                    : _sourceListCells.RetainColumns,
                owner =>
                {
                if (expected is not null)
                {
                    var ready = _sourceListCells.Exact(owner, identity,
                        _variableCacheClock.GetUtcNow());
                    // A ready snapshot whose columns differ from the expected ones has its owner's
                    // columns retained rather than served as is.
                    if (ready is not null
                        && !ready.Columns.SequenceEqual(expected))
                    {
                        _sourceListCells.RetainColumns(owner);
                    }
                }
                return _sourceListCells.SelectionFor(owner, [identity],
                    ids, references, _variableCacheClock.GetUtcNow());
                });
        });
    }

    /// <summary>
    /// List counterpart of the child binding. The first-row callback needs window, columns, allowed
    /// set, page and authorizer all present.
    /// </summary>
    internal void BindSourceListCells(
        NavigationPascalHost host, NavigationItem source,
        SourceThreadListWindow window,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, string> references,
        NavigationItem? currentColumns, IReadOnlySet<string>? allowed,
        string? firstPage = null, Func<string, Task>? authorizeFirst = null)
    {
        var ids = selected.ToHashSet(StringComparer.Ordinal);
        var expected = currentColumns is not null
            && currentColumns.Fields is { Count: > 0 } columns
            ? SourceListCellPages.Columns(currentColumns, new RowPreview(
                source.Table, [], [], 0, 0, false))
            : null;
        if (window is not null && currentColumns is not null && allowed is not null
            && firstPage is not null && authorizeFirst is not null)
        {
            RowPreview? validated = null;
            host.BindFirstListRow(() =>
            {
                var exact = _sourceListCells.ExactFirstRow(
                    window, source, firstPage,
                    _variableCacheClock.GetUtcNow());
                if (exact is not null)
                {
                    validated = exact.Page;
                    authorizeFirst(SourceChildListCells.ColumnSchema(exact.Page));
                    return new SourceListSelectionTree.FirstRow(exact.Page, exact.Cell);
                }
                var page = _sourceListCells.ExactFirstPage(firstPage)
                    ?? throw SourceListCellPages.Snapshot();
                var cells = _sourceListCells.SelectionFor(
                    window, source, page, ids, []);
                var read = SourceChildListCells.Filter(
                    page.Snapshot!.EditableSnapshot is null
                        ? page.Snapshot.Read(
                            new CaseInsensitiveStringListComparer(
                                page.Snapshot.Columns))
                        : page.Snapshot.ReadExact(
                            SourceListCellPages.Columns(
                                source with { Fields = [] }, page.Rows)), allowed);
                var ordered = read with
                {
                    Rows = read.SourceRows!.Where(
                        row => ids.Contains(RelationalReadSource.Text(row[0]))).ToArray(),
                    SourceRows = null,
                    TotalCount = read.Rows.Count,
                    TotalCountIsExact = true
                };
                validated = ordered;
                authorizeFirst(SourceChildListCells.ColumnSchema(read));
                return new SourceListSelectionTree.FirstRow(ordered,
                    cells.Rows.Count == 0 ? null : cells.Rows[0]);
            });
        }
        host.BindSelectionCells((key, childView) =>
        {
            if (MountedSubmitState.TryRow(key, childView, out _, out _))
            {
                window.ApplyRuntimeState(MountedSubmitState.Apply(
                    window.RuntimeState, childView));
            }
            if (expected is not null
                && _sourceListCells.NeedsRetain(window, source, expected,
                    _variableCacheClock.GetUtcNow()))
            {
                // Republishing is fire-and-forget with CancellationToken.None, so it outlives the
                // script call that triggered it. Its result and any exception are not observed
                // here.
                _ = PublishSourceListCellsAsync(source, currentColumns!, window,
                    new RowPreview(source.Table, [], [], 0, 0, false),
                    CancellationToken.None);
            }
            return _sourceListCells.SelectionFor(window, source, ids,
                references, _variableCacheClock.GetUtcNow());
        });
    }
}
