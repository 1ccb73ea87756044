/*
 * Holds small helper classes used by FormService, each filled through public fields and then asked
 * for one result. The largest links rows the user picks in a child table to the current parent
 * record. It works in two calls: the first returns a request to open a selection list, and the
 * second updates each chosen row inside the caller's transaction. The other helpers lock and hash
 * a document's rows, check a setup form record, map history report fields to reader ordinals, and
 * turn reader values into text.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using System.Data.Common;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ChildLinkWorkflow
    {
        /// <summary>
        /// Every field starts as null! and must be set by whoever creates the workflow before
        /// LinkAsync runs.
        /// </summary>
        public FormService Service = null!;
        public FormSessions.Lease lease = null!;
        public FormSessionScope scope = null!;
        public LegacyFormShowTable source = null!;
        public NavigationContextAction action = null!;
        // The child table, its column that points at the parent, and the list to pick rows from.
        public string table = null!;
        public string relation = null!;
        public SelectionDefinition target = null!;
        public NativeSourceSelection selection = null!;
        public FormEventRequest selectionRequest = null!;
        // The picked row ids, separated by semicolons; null until the user has chosen.
        public string? selected;

        /// <summary>
        /// Each check runs before any write: licence, program access, context-menu visibility and
        /// the table check. A call with selected still null stops after these checks and returns a
        /// selection request.
        /// </summary>
        internal async Task<NavigationContextResult> LinkAsync(DbConnection connection,
            DbTransaction transaction, ConnectionInfo info, CancellationToken token)
        {
            // A missing licence gives 403, and a read-only licence stops the work before any
            // database work is done.
            LicenseStatus? license = await Service.RequireLicense(token);
            if (license is null) throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            if (license.ReadOnly) throw ReadOnlyFormFailure();
            Service.RequireProgramAccess(lease.Plan.Form, license);
            SourceFormProgramAccess.Require(Service._configuration, Service.programSelection, license,
                scope.Module, [table]);
            // Permissions are fetched once for the child table, using the distinct conditions of
            // all child actions, so the menu visibility matches what the context menu shows.
            IReadOnlyList<NavigationContextAction> actions = ChildActions(lease, source);
            NavigationPermissionContext permissions = await Service.database.GetNavigationPermissionContextAsync(
                connection, transaction, info, token,
                actions.SelectMany(entry => entry.Conditions).Distinct().ToArray(), table);
            // Single throws if no action, or more than one, has this key, so an unknown key fails
            // here before the visibility test.
            NavigationContextAction? visible = NavigationContextMenus.Context(actions, license, permissions)
                .Single(entry => entry.Key == action.Key);
            if (visible is null || !visible.Visible || !visible.Supported) throw new ApiException(403,
                "child_context_restricted", "Opcja powiązania jest niedostępna.");
            await RequireTransactionalTable(connection, transaction, info.Database, table, token);
            // The parent map is built before branching and is used later to confirm each linked
            // row.
            Dictionary<string, string> relations = await Service.ChildParentAsync(lease, source, connection,
                transaction, info, token, true, null, false, null);
            if (selected is null)
            {
                await Service.RequireSelectionAccess(connection, transaction, info, target, token);
                return new NavigationContextResult(false, false, [], null)
                {
                    SelectionRequested = Service._selections.Issue(selectionRequest, lease, selection)
                };
            }
            // For example, "12;7" becomes the two ids "12" and "7".
            string[] rows = selected.Split(';');
            if (!PascalPermissionScope.CheckMany(2, table, rows))
            {
                throw new ApiException(403, "child_relation_scope",
                    "Brak uprawnień do zmiany zaznaczonych rekordów.");
            }
            await Service.RequireSelectionRow(connection, transaction, info, target, selected, token);
            // One audit entry is captured before the loop, and every per-row record refers to it.
            long? audit = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, false, token);
            string column = DatabaseSession.Identifier(relation);
            string qualified = DatabaseSession.Identifier(info.Database) + "." +
                DatabaseSession.Identifier(table);
            await using DbCommand command = DatabaseSession.Command(connection, transaction,
                $"UPDATE {qualified} SET {column}=@owner WHERE id=@row AND IFNULL({column},0)=0");
            BusinessDb.AddWithValue(command.Parameters, "@owner", scope.RecordId);
            // One parameter is reused for every row; "0" is only its starting value before the
            // loop sets it.
            DbParameter subject = BusinessDb.AddWithValue(command.Parameters, "@row", "0");
            // Ordinal sorting gives a fixed order whatever order the ids were picked in. It
            // compares text, so "12" comes before "7".
            foreach (string value in rows.Order(StringComparer.Ordinal))
            {
                subject.Value = value;
                if (await command.ExecuteNonQueryAsync(token) != 1)
                {
                    throw new ApiException(409, "child_relation_changed",
                        "Rekord ma już powiązanie. Otwórz listę ponownie.");
                }
                // After each update the row is checked against the parent map before its audit
                // record is written.
                await Service.RequireChildRowAsync(source, scope.RecordId, value, relations,
                    connection, transaction, info, token);
                await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database,
                    audit, Service.database.AdministrationUser, scope.BranchId, table, value,
                    LegacyChildActions.Variant(source), false, true, token);
            }
            return new NavigationContextResult(true, true, [new("success",
                "Powiązano wybrane rekordy.")], null);
        }
    }

    /// <summary>
    /// Reads the id and a SHA-256 hash of each row of one document, and locks those rows with FOR
    /// UPDATE. fingerprint is the SQL expression list to hash and qualified is the table; both are
    /// placed straight into the SQL text.
    /// </summary>
    private sealed class RowFingerprintReader
    {
        public DbConnection connection;
        public DbTransaction transaction;
        public CancellationToken ct;
        public string fingerprint;
        public string qualified;

        internal async Task<List<(string Id, string Fingerprint)>> ReadFingerprints(string owner)
        {
            // LIMIT 201 fetches one row more than allowed, so a document with more than 200 rows
            // is found without counting them all. With 201 rows the method throws 422, and with
            // 200 they are returned.
            await using DbCommand read = DatabaseSession.Command(connection, transaction,
                $"SELECT id,SHA2(CONCAT_WS('|',{fingerprint}),256) FROM {qualified} WHERE id_dokumentu=@owner ORDER BY id LIMIT 201 FOR UPDATE");
            BusinessDb.AddWithValue(read.Parameters, "@owner", owner);
            await using DbDataReader reader = await read.ExecuteReaderAsync(ct);
            List<(string Id, string Fingerprint)> rows = [];
            while (await reader.ReadAsync(ct))
            {
                // Ids are read as 64-bit integers and turned into strings by RowId. The hash is
                // read as text.
                rows.Add((RowId(reader.GetInt64(0)), reader.GetString(1)));
            }
            if (rows.Count > 200)
            {
                throw new ApiException(422, "contract_copy_limit",
                    "Kopiowanie obejmuje do 200 pozycji każdej umowy.");
            }
            return rows;
        }
    }

    private sealed class SetupFormValidator
    {
        public string kind;
        public string table;
        public XmlForm form;
        public string id;
        public FormService Service;

        /// <summary>
        /// Module and key come from form and are null when form is null.
        /// </summary>
        internal SourceSettingsEditor CreateEditor(string reason)
        {
            return new SourceSettingsEditor(false, kind, table, form?.Module, form?.Key, id, reason);
        }

        /// <summary>
        /// Checks run in order: the form target, the record scope, then the row content read from
        /// the table. Any failure throws, so the method only returns true.
        /// </summary>
        internal async Task<bool> ValidateSetupAsync(DbConnection c, DbTransaction tx,
            ConnectionInfo info, CancellationToken token)
        {
            await Service.RequireSetupFormTargetAsync(form, c, tx, info, token, null);
            await Service.database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, id, null, token);
            SourceSetupForms.ValidateRow(form, id,
                await ReadRecord(c, tx, info.Database, table, id, false, token));
            return true;
        }
    }

    private sealed class HistoryColumnReader
    {
        public Dictionary<string, int> fields;

        internal (string Name, int Ordinal, string Caption) ReadColumn(XElement field)
        {
            // Only the part after the last dot names the column, for example "a.b" gives "b". A
            // missing name attribute becomes "".
            string[] parts = ((string?)field.Attribute("name") ?? "").Split('.');
            string name = parts[^1];
            if (!fields.TryGetValue(name, out int ordinal))
            {
                throw new ApiException(409, "campaign_history_source",
                    "Kolumny źródłowego wydruku historii zmieniły się.");
            }
            // When the field has no caption, the column name is used instead.
            return (name, ordinal, (string?)field.Attribute("caption") ?? name);
        }
    }

    private sealed class ColumnValueFormatter
    {
        public DbDataReader reader;
        public Func<(string Name, int Ordinal, string Caption), string>? ColumnFormatter;

        internal string FormatColumn((string Name, int Ordinal, string Caption) column)
        {
            // The branch is chosen by ordinal, not by name, so it relies on the column order of
            // the query. Ordinal 1 goes through StoredValue, with null turned into "". Ordinal 3
            // is turned into plain text from mail HTML. Every other ordinal is read as SQL text.
            return column.Ordinal switch
            {
                1 => StoredValue(reader, 1) ?? "",
                3 => MailHtml.Plain(SqlTextValue.Value(reader.GetValue(3),
                    "wartość tekstowa SQL", "database_text_encoding")),
                _ => SqlTextValue.Value(reader.GetValue(column.Ordinal),
                    "wartość tekstowa SQL", "database_text_encoding"),
            };
        }
    }
}
