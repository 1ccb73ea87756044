/*
 * Builds a label print for selected child rows of a form and returns the print host, a fallback
 * flag and the script's messages. PrintAsync first checks the draft layout, parent access, print
 * rights and each dependency table, then requires the context action to be visible and supported.
 * Rows come from an in-memory draft or invoice preview when one exists, otherwise from the table.
 * With a preview script set, the script lays out the sheet and its queries pass through
 * OwnedQuery; otherwise each row's label field keys a label query and the results become 68 × 38
 * mm pages.
 */
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ChildLabelsPrint
    {
        // The label print state: ChildLabelsAsync (FormService.ChildPrintHooks.cs) fills it and runs PrintAsync.
        internal FormService service = null!;
        internal FormSessions.Lease lease = null!;
        internal LegacyFormShowTable source = null!;
        internal NavigationContextAction action = null!;
        internal ChildContextRequest request = null!;
        internal Licensing.LicenseStatus license = null!;
        internal FormSessionScope scope = null!;
        internal string table = "";
        internal NavigationEnvelope envelope = null!;
        /// <summary>
        /// Width, Height, Skip and Columns are handed to the preview script; the built-in layout
        /// uses a fixed 68 × 38 mm page instead.
        /// </summary>
        internal ChildLabelOptions options = null!;
        internal SourceSummarySql? query;
        /// <summary>
        /// Each entry must be an allowed, readable table before anything prints, and the set also
        /// limits which tables a label script may read.
        /// </summary>
        internal string[] dependencies = [];
        /// <summary>
        /// When set, the script builds the sheet and the field-based label path below is skipped.
        /// </summary>
        internal PascalPreparedScript? previewScript;

        internal async Task<(SourcePrintHost Host, bool Fallback, PascalMessage[] Messages)> PrintAsync(DbConnection c, DbTransaction tx, DatabaseConnectionInfo info, CancellationToken token)
        {
            // Both may be null; when either is set, the rows come from the in-memory preview
            // rather than from the table.
            var draft = SourceChildReadOnly.Draft(lease, source);
            var invoice = SourceChildReadOnly.Invoice(lease, source, service._invoiceDrafts);
            if (draft != null)
            {
                // Only a draft must still match the current layout of this form.
                SourceFormDraft.Get(lease.Context)?.RequireCurrent(new LegacyFormLayoutCatalog(service._catalog).Get(scope.Module, scope.FormKey));
            }

            var parentValues = await service.ChildParentAsync(lease, source, c, tx, info, token, false, null, draft != null || invoice != null, null);
            await service._database.RequireApplicationPrintAsync(c, tx, info, token);
            foreach (var dependency in dependencies)
            {
                await service._database.RequireTableAllowedAsync(dependency, token, true);
                service._database.RequireTableReadAccess(dependency);
            }

            var actions = ChildActions(lease, source);
            // The distinct conditions of all child actions are resolved in one call.
            var permissions = await service._database.GetNavigationPermissionContextAsync(c, tx, info, token, actions.SelectMany(a => a.Conditions).Distinct().ToArray(), table, null);
            // Single throws unless exactly one action has this key.
            var current = NavigationContextMenus.Context(actions, license, permissions).Single(a => a.Key == action.Key);
            if (!current.Visible || !current.Supported)
            {
                throw new ApiException(403, "child_labels_restricted", "Wydruk etykiet jest niedostępny dla bieżącej sesji.", null);
            }

            var context = new PascalExecutionContext(new Dictionary<string, string>(), scope.RecordId, table, "List")
            {
                LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
                Cancellation = token,
                EntryFailureObserver = ErrorPascalInvocations.Attach
            };
            var host = new SourcePrintHost(service._catalog, lease.Plan.Form, new PascalDatabaseHost(c, tx, info, context, false, token, null, null, null), context, service._configuration, null);
            var sections = new List<string>();
            var labels = new Dictionary<long, XElement>();

            // Stays null for rows stored in the table, which sends later steps to database reads.
            RowPreview preview = null;
            if (draft != null || invoice != null)
            {
                preview = (await service._database.ReadChildCellScopeAsync(c, tx, info, lease, source, license, token, invoice, null)).Data;
            }

            var idIndex = preview == null
                ? -1
                : preview.Columns.ToList().FindIndex(name => name.Equals("id", StringComparison.OrdinalIgnoreCase));
            var previewRows = new Dictionary<string, IReadOnlyList<object>>(StringComparer.Ordinal);
            if (preview != null)
            {
                if (idIndex < 0)
                {
                    throw new ApiException(422, "child_labels_key", "Szkic nie udostępnia identyfikatora pozycji.", null);
                }

                // Duplicate selected ids collapse here, so selecting "5" twice needs only one
                // matching row.
                var requested = request.SelectedIds.ToHashSet(StringComparer.Ordinal);
                foreach (var row in preview.Rows)
                {
                    var rowId = Convert.ToString(row[idIndex], CultureInfo.InvariantCulture) ?? "";
                    if (requested.Contains(rowId))
                    {
                        // TryAdd keeps the first row if the preview repeats an id.
                        previewRows.TryAdd(rowId, row);
                    }
                }

                // Any selected id missing from the preview fails the whole print; for example, ids
                // 5 and 7 against preview rows 5 and 9 give one match instead of two.
                if (previewRows.Count != requested.Count)
                {
                    throw new ApiException(404, "child_record_scope", "Pozycja nie należy do bieżącego szkicu lub filtra.", null);
                }
            }

            if (previewScript != null)
            {
                if (preview == null)
                {
                    // A parent with record id "0" has no stored rows to fall back on when there is
                    // no preview.
                    if (scope.RecordId == "0")
                    {
                        throw new ApiException(422, "child_labels_draft_hook", "Brakuje pozycji własnego szkicu do wydruku.", null);
                    }

                    foreach (var selectedId in request.SelectedIds)
                    {
                        // Each selected row must belong to the parent before the script may read
                        // it.
                        await service.RequireChildRowAsync(source, scope.RecordId, selectedId, parentValues, c, tx, info, token, SourceNavigationFormIdentity.ParentValue(lease.Context));
                    }
                }

                var allowed = dependencies.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Added after the dependencies, so the script can read this table even when it is
                // not listed.
                AllowTable(allowed, "dk_company");
                var selected = request.SelectedIds.ToHashSet(StringComparer.Ordinal);
                var pascalHost = new NavigationPascalHost(context, c, tx, info, request.SelectedIds, false, token, null, null, service._configuration, license, null, null, null, null, 200)
                {
                    Printing = host,
                    AllowsSourceFunction = SourceChildLabels.AllowsPreviewFunction,
                    AllowsDatabaseMember = SourceChildLabels.AllowsDatabaseMember
                };

                (string, string)[] physical = null;
                if (preview != null)
                {
                    // Column names and types are only loaded for in-memory rows, which OwnedQuery
                    // must rebuild as a subquery.
                    physical = (await Columns(c, tx, info.Database, table, token, null))
                        .Select(column => (column.Name, column.Type))
                        .ToArray();
                }

                IEnumerable<SourceChildMemoryRow> memoryRows;
                if (draft == null)
                {
                    // Stays null when there is neither a draft nor an invoice; OwnedQuery then
                    // leaves the SQL unchanged.
                    memoryRows = invoice?.Rows.Select(row => new SourceChildMemoryRow(row.Id, row.Values));
                }
                else
                {
                    memoryRows = draft.Rows.Select((row, index) => DraftMemoryRow(row, index));
                }

                // Keys are invariant id strings, matching the selected ids; ToDictionary throws if
                // two rows share an id.
                var rowsByKey = memoryRows?.ToDictionary(row => row.Id.ToString(CultureInfo.InvariantCulture), StringComparer.Ordinal);
                pascalHost.Database.OwnedQuerySource = sql => OwnedQuery(sql, allowed, selected, physical, rowsByKey);
                context.Host = pascalHost;

                // Blocks on the script's result. Width and height get 4 added and the last
                // argument joins Skip and Columns, so Width 60, Height 30, Skip 2 and Columns 3
                // give 64, 34, "0" and "2:3".
                var result = previewScript.Execute(envelope.Function, context, new object[]
                {
                    options.Width + 4,
                    options.Height + 4,
                    "0",
                    FormattableString.Invariant($"{options.Skip}:{options.Columns}")
                }).Result;
                // Only a script that returns "false" may end without a preview; its print is then
                // reported as a fallback.
                if (!host.HasPreview && !result.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApiException(422, "child_labels_preview", "Skrypt nie przygotował podglądu arkusza. Wydruk zastępczy wymaga osobnej definicji.", null);
                }

                host.PreparePreview();
                // Fallback is true when the host still has no preview after PreparePreview.
                return (host, !host.HasPreview, context.Messages.ToArray());
            }

            var fieldIndex = preview == null
                ? -1
                : preview.Columns.ToList().FindIndex(name => name.Equals(envelope.FieldId, StringComparison.OrdinalIgnoreCase));
            // The label key must be a preview column, matched case-insensitively.
            if (preview != null && fieldIndex < 0)
            {
                throw new ApiException(422, "child_labels_key", "Szkic nie udostępnia pola etykiety " + envelope.FieldId + ".", null);
            }

            // Iterates the selected ids as given, so a repeated id prints one more label.
            foreach (var id in request.SelectedIds)
            {
                object value;
                if (preview != null)
                {
                    // previewRows holds every selected id here, as checked above.
                    value = previewRows[id][fieldIndex];
                }
                else
                {
                    await service.RequireChildRowAsync(source, scope.RecordId, id, parentValues, c, tx, info, token, SourceNavigationFormIdentity.ParentValue(lease.Context));
                    await using var command = DatabaseSession.Command(c, tx, "SELECT " + DatabaseSession.Identifier(envelope.FieldId) + " FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table) + " WHERE id=@id");
                    BusinessDb.AddWithValue(command.Parameters, "@id", id);
                    // A missing row yields null, which then fails the key check below.
                    value = await command.ExecuteScalarAsync(token);
                }

                // NumberStyles.None accepts plain digits only: "12" parses to 12, while "-3", "
                // 12", "0", null and DBNull are all rejected.
                if (!long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out var labelKey) || labelKey <= 0)
                {
                    throw new ApiException(422, "child_labels_key", "Pole " + envelope.FieldId + " pozycji " + id + " nie wskazuje rekordu etykiety.", null);
                }

                // Labels are cached by key, so rows that share a label key query it once.
                if (!labels.TryGetValue(labelKey, out var label))
                {
                    // LIMIT 2 is just enough to tell one distinct label from several.
                    await using (var labelCommand = DatabaseSession.Command(c, tx, "SELECT DISTINCT * FROM (" + query.Sql + ") AS g5_label LIMIT 2"))
                    {
                        BusinessDb.AddWithValue(labelCommand.Parameters, "@labelKey", labelKey);
                        Dictionary<string, string> values;
                        await using (var reader = await labelCommand.ExecuteReaderAsync(token))
                        {
                            if (!await reader.ReadAsync(token))
                            {
                                throw new ApiException(409, "labels_record_missing", "Nie znaleziono danych etykiety pozycji " + id + ".", null);
                            }

                            // Columns are keyed case-insensitively, so two column names that
                            // differ only in case make ToDictionary throw.
                            values = Enumerable.Range(0, reader.FieldCount)
                                .ToDictionary(reader.GetName, index => ReaderValue(reader, index), StringComparer.OrdinalIgnoreCase);
                            if (await reader.ReadAsync(token))
                            {
                                throw new ApiException(422, "labels_query_rows", "Zapytanie zwróciło różne etykiety dla pozycji " + id + ".", null);
                            }
                        }

                        // Each column becomes a lower-case child element holding the HTML-encoded
                        // value.
                        label = new XElement("row", values.Select(pair => new XElement(pair.Key.ToLowerInvariant(), WebUtility.HtmlEncode(pair.Value))));
                        labels.Add(labelKey, label);
                    }
                }

                // The position is numbered from 1 by the count of sections built so far, on a 68 ×
                // 38 mm label.
                var position = NavigationListActionService.LabelPosition(sections.Count + 1, 68m, 38m, 1, false);
                // The cached label is copied, so each position gets its own element and the cache
                // keeps its original.
                position.Add(new XElement(label));
                sections.Add("<section>" + NavigationListActionService.DedicatedLabelContent(host, envelope, position, table) + "</section>");
            }

            // The stylesheet gives each section its own 68 × 38 mm page and breaks after every
            // section but the last.
            host.Invoke("PrintPreview", new object[]
            {
                "<style>@page{size:68mm 38mm;margin:0}body{margin:0}section{box-sizing:border-box;width:68mm;height:38mm;padding:2mm;white-space:pre-wrap;overflow:hidden;break-after:page}section:last-child{break-after:auto}</style>" + string.Concat(sections),
                source.Caption + " — etykiety"
            });
            host.PreparePreview();
            return (host, false, context.Messages.ToArray());

            // The company table joins the tables the label script may read.
            static void AllowTable(HashSet<string> allowed, string name) => allowed.Add(name);
            // Draft rows without stored keys get synthetic negative ids: -1, -2, -3 ...
            SourceChildMemoryRow DraftMemoryRow(Dictionary<string, string> row, int index) =>
                new(draft.RowKeys?[index] ?? -(index + 1), row);
            // A null stored value becomes an empty string, so every label column has a text value.
            static string ReaderValue(DbDataReader reader, int index) => StoredValue(reader, index) ?? "";
            // A label script may read one selected row of this table (and the tables it is allowed).
            // Rows held in memory are read from their values instead of the table.
            (string Sql, IReadOnlyList<(string Name, object? Value)> Parameters) OwnedQuery(string sql, HashSet<string> allowed,
                HashSet<string> selected, (string Name, string Type)[]? physical,
                Dictionary<string, SourceChildMemoryRow>? rowsByKey)
            {
                // The callback rejects any table outside the allowed set with 403; the returned
                // key names the selected row the query reads.
                string key = SourceChildLabels.PreviewKey(sql, table, selected, name =>
                {
                    if (!allowed.Contains(name))
                        throw new ApiException(403, "child_labels_read_scope", "Skrypt etykiety nie może czytać tabeli " + name + ".");
                });
                // Rows stored in the table are read directly, so the SQL goes back unchanged with
                // no parameters.
                if (rowsByKey is null || physical is null) return (sql, []);
                // The key must be one of the in-memory rows, else 404.
                var row = rowsByKey.GetValueOrDefault(key)
                    ?? throw new ApiException(404, "child_labels_row", "Nie znaleziono pozycji etykiety " + key + ".");
                // The relation id is the draft's, else the invoice's, else 0.
                var memory = SourceChildMemoryTable.Read(table, draft?.RelationId ?? invoice?.RelationId ?? 0, [row], physical,
                    "id_dokumentu", "@label_");
                // The memory subquery takes the table's place under the same alias.
                string rewritten = System.Text.RegularExpressions.Regex.Replace(sql,
                    @"\bFROM\s+" + System.Text.RegularExpressions.Regex.Escape(table) + @"\b(?:\s+m\b)?",
                    match => "FROM " + memory.Scalar[..memory.Scalar.LastIndexOf(" AS ", StringComparison.Ordinal)]
                        + (match.Value.TrimEnd().EndsWith(" m", StringComparison.OrdinalIgnoreCase) ? " AS m" : " AS " + DatabaseSession.Identifier(table)),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                // The values of the in-memory row are returned as the rewritten query's
                // parameters.
                return (rewritten, memory.Values);
            }
        }
    }
}
