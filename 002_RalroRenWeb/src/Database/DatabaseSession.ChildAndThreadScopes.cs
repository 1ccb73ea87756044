/*
 * Nested helper classes of DatabaseSession that are filled in field by field and whose methods use
 * session members, above all the shared _sourceListCells store and _variableCacheClock. Their jobs
 * are capping an export file, publishing a retained child-cell preview, reading list cells for
 * child forms and for thread windows, resolving and authorizing the first row once, checking byte
 * columns and gathering cron toasts. Child-form reads go through a form lease. Thread-window reads
 * instead re-check that the list window is still the same object before each read.
 */
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Export output sink that re-checks cancellation and the size cap after each piece of text is
    /// written.
    /// </summary>
    sealed class ExportWriter
    {
        public CancellationToken token;
        public StreamWriter writer = null!;
        public FileStream output = null!;
        public Dictionary<string, string> values = null!;

        public async Task Write(string text)
        {
            await writer.WriteAsync(text.AsMemory(), token);
            // Checking after every write stops a large export between chunks rather than only at
            // the end.
            ThrowIfExceedsExportLimit();
        }

        public string Expand(string text) => SourceExportTemplate.Expand(text, values);

        public void ThrowIfExceedsExportLimit()
        {
            token.ThrowIfCancellationRequested();

            // 268435456 is 256 × 1024 × 1024, the 256 MB in the message, measured as the
            // underlying FileStream position.
            if (output.Position > 268435456L)
            {
                throw new ApiException(
                    422,
                    "export_size",
                    "Eksport przekracza 256 MB. Nie zapisano częściowego pliku.");
            }
        }
    }

    sealed class RetainedChildPreview
    {
        public DatabaseSession session = null!;
        public SourceChildCellDefinition identity;
        public IReadOnlyDictionary<string, string> retain = null!;
        public SourceListCellSnapshot snapshot;
        public string failure = null!;
        public RowPreview presented;

        /// <summary>
        /// Retains the preview's values before publishing the snapshot or failure for the same
        /// owner and identity, reading the clock separately for each call. It returns a copy of
        /// presented that carries the published page.
        /// </summary>
        public RowPreview Publish(object owner)
        {
            session._sourceListCells.Retain(owner, identity, retain, session._variableCacheClock.GetUtcNow());
            var page = session._sourceListCells.Publish(owner, identity, snapshot, failure,
                session._variableCacheClock.GetUtcNow());
            return presented with { SourceCellPage = page };
        }
    }

    sealed class IdentityColumnPick
    {
        public int idIndex;

        /// <summary>
        /// Projects a full row down to a one-element row holding only the value at idIndex.
        /// </summary>
        public IReadOnlyList<object> Pick(IReadOnlyList<object> row) => new object[] { row[idIndex] };
    }

    sealed class ChildCellScope
    {
        public DatabaseSession session = null!;
        public FormSessions.Lease lease;
        public LegacyFormShowTable source = null!;
        public SourceChildCellDefinition identity;
        public string firstPage = null!;
        public IReadOnlyList<string> expected = null!;
        public IReadOnlySet<string> allowedColumns = null!;
        public HashSet<string> ids = null!;
        public Action<string> authorizeFirst = null!;
        public IReadOnlyDictionary<string, string>? references;

        public string FirstKey(object owner) => session._sourceListCells.FirstKey(owner, identity, firstPage,
            session._variableCacheClock.GetUtcNow(), expected, allowedColumns);

        /// <summary>
        /// Ownership of the lease scope is checked first. The id must then be known and have a page
        /// reference, or the cell is reported unavailable. The read runs inside the lease with
        /// RemoveOwner handed along.
        /// </summary>
        public object ReadCell(string id, object ordinal)
        {
            session.RequireChildCellOwner(lease.Scope);
            if (!ids.Contains(id) || references is null || !references.TryGetValue(id, out var page))
            {
                throw new ApiException(422, "list_tree_cell_unavailable",
                    "Brak prezentacji wybranej pozycji w otwartym formularzu. Odśwież tabelę pozycji.");
            }
            return lease.WithSourceCells<object>(source.SourceIdentity, session._sourceListCells.RemoveOwner,
                owner => session._sourceListCells.Read(owner, identity, page, id, ordinal,
                    session._variableCacheClock.GetUtcNow(), expected, allowedColumns));
        }
    }

    sealed class ChildFirstRow
    {
        public string? validated;
        public ChildCellScope scope = null!;

        /// <summary>
        /// Returns null when the store has no first key. Otherwise authorizeFirst runs only for a
        /// key that is neither already in ids nor equal to the last validated key, so repeated
        /// calls for the same key authorize once. The returned row reads cells from firstPage for
        /// that key, re-entering the lease on each read.
        /// </summary>
        public SourceListSelectionTree.FirstRow? Resolve()
        {
            scope.session.RequireChildCellOwner(scope.lease.Scope);
            var key = scope.lease.WithSourceCells<string>(scope.source.SourceIdentity,
                scope.session._sourceListCells.RemoveOwner, scope.FirstKey);
            if (key is null)
            {
                return null;
            }
            if (key != validated && !scope.ids.Contains(key))
            {
                scope.authorizeFirst(key);
                validated = key;
            }
            return new SourceListSelectionTree.FirstRow(key,
                ordinal => scope.lease.WithSourceCells<object>(scope.source.SourceIdentity,
                    scope.session._sourceListCells.RemoveOwner,
                    owner => scope.session._sourceListCells.Read(owner, scope.identity, scope.firstPage, key,
                        ordinal, scope.session._variableCacheClock.GetUtcNow(), scope.expected,
                        scope.allowedColumns)));
        }
    }

    sealed class ThreadCellScope
    {
        public DatabaseSession session = null!;
        public NavigationItem source = null!;
        public SourceThreadListWindow window = null!;
        public string firstPage = null!;
        public IReadOnlyList<string> expected = null!;
        public IReadOnlySet<string> allowed = null!;
        public HashSet<string> ids = null!;
        public Func<string, Task> authorizeFirst = null!;
        public NavigationItem? currentColumns;
        public IReadOnlyDictionary<string, string>? references;

        /// <summary>
        /// Looks up the window again by its token and instance and demands the very same object.
        /// Any replacement window fails with 409, so reads never mix an old scope with a new
        /// window.
        /// </summary>
        public SourceThreadListWindow ThreadWindow()
        {
            var current = session.SourceListWindow(source, window.Token, window.Key.Instance, false);
            if (!ReferenceEquals(current, window))
            {
                throw new ApiException(409, "list_tree_scope",
                    "Okno źródłowej komórki zmieniło się.");
            }
            return current;
        }

        public object ReadCell(string id, object ordinal)
        {
            // Any missing window, columns, allowed set or page reference is treated like an
            // unknown id.
            if (window is null || currentColumns is null || allowed is null || !ids.Contains(id) ||
                references is null || !references.TryGetValue(id, out var page))
            {
                throw new ApiException(422, "list_tree_cell_unavailable",
                    "Dla wybranego rekordu brakuje aktualnego odwołania do strony listy. Odśwież listę.");
            }
            return session._sourceListCells.Read(ThreadWindow(), source, page, id, ordinal,
                session._variableCacheClock.GetUtcNow(), expected, allowed);
        }
    }

    sealed class ThreadFirstChild
    {
        public SourceListSelectionTree.FirstRow? validated;
        public ThreadCellScope scope = null!;

        /// <summary>
        /// The window is re-checked before the first key is read. When the key matches the cached
        /// row, that same FirstRow object is returned without repeating the checks.
        /// </summary>
        public SourceListSelectionTree.FirstRow? Resolve()
        {
            var window = scope.ThreadWindow();
            var key = scope.session._sourceListCells.FirstKey(window, scope.source, scope.firstPage,
                scope.session._variableCacheClock.GetUtcNow(), scope.expected, scope.allowed);
            if (key is null)
            {
                return null;
            }
            if (validated?.Id == key)
            {
                return validated;
            }
            // When the projection has a native identity, a key that fails ValidKey is refused with
            // 403 before any authorization.
            if (scope.source.SourceProjection?.NativeIdentity is not null && !SourceListRow.ValidKey(key))
            {
                throw new ApiException(403, "list_row_key_hidden",
                    "Klucz pierwszego wiersza nie jest dostępny w bieżącej prezentacji listy.");
            }
            if (!scope.ids.Contains(key))
            {
                // The asynchronous authorization is waited on synchronously, because Resolve
                // itself is synchronous.
                scope.authorizeFirst(key).GetAwaiter().GetResult();
            }
            // Each cell read in the cached row calls ThreadWindow again, so a window that changes
            // after resolution is rejected at read time.
            return validated = new SourceListSelectionTree.FirstRow(key,
                ordinal => scope.session._sourceListCells.Read(scope.ThreadWindow(), scope.source,
                    scope.firstPage, key, ordinal, scope.session._variableCacheClock.GetUtcNow(),
                    scope.expected, scope.allowed));
        }
    }

    sealed class ByteColumnCheck
    {
        public Dictionary<string, int> names = null!;
        public DbDataReader reader = null!;

        /// <summary>
        /// True when the field is not among the reader's named columns, or when its column type is
        /// byte[].
        /// </summary>
        public bool ByteValue(string field) => !names.ContainsKey(field) ||
            reader.GetFieldType(names[field]) == typeof(byte[]);
    }

    sealed partial class CronRunScope
    {
        public List<PascalMessage> messages = null!;
        public DatabaseSession session = null!;
        public FormSessionScope owner = null!;
        public IConfiguration configuration = null!;
        public SourcePlannerCronJob job;
        public DateTime now;

        public void PublishLiveMessages(PascalExecutionContext context)
        {
            // Only messages of kind "toast" are kept, at most the last eight from each context.
            // For example, ten toasts yield the final eight appended in order.
            messages.AddRange(context.Messages.Where(message => message.Kind == "toast").TakeLast(8));
        }

        /// <summary>
        /// Returns the fixed now, so every use within one cron run sees the same time.
        /// </summary>
        public DateTime CronNow() => now;

        public void PublishCronToasts()
        {
            // Hands all collected messages to the session in one call.
            session.PublishCronToasts(messages, true);
        }
    }
}
