/*
 * Reads or saves one numeric cell of a child-table row edited inline from an open parent form,
 * using the caller's connection and optional transaction. SaveInlineCellAsync resolves the parent
 * row, checks program access and permissions, and rejects the cell unless it is visible,
 * persisted, free-typed, and backed by a non-unique, non-generated numeric column. Without a
 * request version it returns the current value and a version string. With one it checks that
 * version and validates the value, then updates the row, runs the child and parent inline hooks,
 * saves the parent, and audits changed rows. It also stores the resulting child list and parent
 * save on the scope.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ChildInlineScope
    {
        /// <summary>
        /// A null request.Version makes this a read that writes nothing. Any other value makes it a
        /// save, which must match the version computed here from the freshly read row.
        /// </summary>
        internal async System.Threading.Tasks.Task<ChildInlineResult> SaveInlineCellAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction, ConnectionInfo info, System.Threading.CancellationToken token)
        {
            var cell = new ChildInlineCell();
            cell.owner = this;
            cell.parent = await service.ChildParentAsync(lease, source, connection, transaction, info, token, request.Version is not null, null, false, null);
            // Values from the open parent form override those loaded from the database, so hooks
            // and row checks see the user's unsaved parent edits.
            foreach (var pair in parentContext.Values)
            {
                cell.parent[pair.Key] = pair.Value;
            }
            string childTable = source.ParentLink.ChildTable;
            SourceFormProgramAccess.Require(service._configuration, service._programs, license, module, new string[] { childTable });
            NavigationPermissionContext permissions = await service._database.GetNavigationPermissionContextAsync(connection, transaction, info, token, SourceChildListCells.Requirements(source), childTable, null);
            // Any non-zero status blocks reads as well as saves.
            if (permissions.UserStatus != 0)
            {
                throw FormService.ReadOnlyFormFailure();
            }
            // Single throws unless exactly one resolved column carries the declared identity, so a
            // cell hidden by the license or by permissions fails here.
            cell.visible = SourceChildListCells.Resolve(source, license, permissions).Columns.Single(column => column.SourceIdentity == declared.SourceIdentity);
            if (!cell.visible.NativePresent)
            {
                throw SourceChildInline.Disabled();
            }
            cell.fieldName = SourceChildListCells.Name(source, cell.visible);
            XmlForm? form = service._catalog.ResolveNavigationForm(module, childTable, childTable + ":" + LegacyChildActions.Variant(source), allowsForm);
            FormField? field = form?.Fields.SingleOrDefault(cell.MatchesField);
            // Only plain typed editors qualify. A field with options, a unique rule, or a select,
            // radio or checkbox editor is refused, and so is a field missing from the form.
            bool disabled = field is null || !field.Persist || field.ReadOnly || !field.Rules.Enabled || field.Options.Count != 0 || field.Rules.Unique || field.Editor is "select" or "selectedit" or "radio" or "checklist" or "checkbox";
            if (disabled)
            {
                throw SourceChildInline.Disabled();
            }
            IReadOnlyList<FormService.Column> columns = await FormService.Columns(connection, transaction, info.Database, childTable, token);
            FormService.Column? column = columns.SingleOrDefault(cell.MatchesColumn);
            // Because && binds tighter than ||, a column with no key or a MUL (non-unique index)
            // key passes. A PRI or UNI key, a generated column or a non-numeric type refuses the
            // cell.
            if (column is null || column.Key.Length != 0 && column.Key != "MUL" || column.Extra.Contains("GENERATED", StringComparison.OrdinalIgnoreCase) || !SourceChildInline.Numeric(column.Type))
            {
                throw SourceChildInline.Disabled();
            }
            // The field takes the database column type so that normalizing, storage and comparison
            // follow the real column rather than the form definition.
            FormField editable = field with { Type = column.Type };
            cell.id = request.RecordId;
            var parentValue = SourceNavigationFormIdentity.ParentValue(parentContext);
            // The row must belong to this parent before it is read, so an id from another document
            // is refused.
            await service.RequireChildRowAsync(source, parentId, cell.id, cell.parent, connection, transaction, info, token, parentValue);
            Dictionary<string, string> record = await FormService.ReadRecord(connection, transaction, info.Database, childTable, cell.id, request.Version is not null, token);
            RalroRen.Web.Pascal.PascalPreparedScript? childScript = service.PrepareChildInlineList(module, source);
            // For example, a source named Items gives the hook name fItems_EndEditInline.
            cell.parentHook = "f" + source.Name + "_EndEditInline";
            PascalPreparedScript[] parentScripts = lease.Plan.Scripts.Select(cell.ParentHookScript).ToArray();
            var childList = lease.ChildList(source.SourceIdentity);
            cell.sourceVersion = SourceChildListCells.Identity(module, key, source, null).Hash;
            IEnumerable<PascalPreparedScript> allScripts = childScript is not null ? parentScripts.Append(childScript) : parentScripts;
            // Hashes are de-duplicated and sorted by key with an ordinal comparer, so the same
            // scripts give the same sequence on the read and on the later save.
            cell.scripts = allScripts.SelectMany(script => script.SourceHashes).Distinct().OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray();
            string version = cell.Version(record);
            string? current = record.GetValueOrDefault(editable.Name);
            ChildInlineResult result;
            if (request.Version is null)
            {
                // A read never asks for a refresh and carries no messages.
                result = new ChildInlineResult(current, version, editable.Type, cell.visible.Editor, false, null, null);
            }
            else
            {
                // Any change to the row, the source definition or the script hashes since the read
                // makes the versions differ and rejects the save.
                if (version != request.Version)
                {
                    throw new ApiException(409, "child_inline_changed", "Pozycja, dokument lub źródło tabeli zmieniły się. Otwórz edycję ponownie.");
                }
                // A missing value is normalized as an empty string.
                string normalized = SourceFieldRules.NormalizeValue(editable, request.Value ?? "");
                if (!SourceFieldRules.ExpressionValidationDisabled(service._configuration))
                {
                    // Configuration can switch off expression checks. When they run, both the
                    // column's "valid" attribute and the field's validation rule must accept the
                    // value.
                    if (!SourceFieldRules.Valid(cell.visible.Attributes.GetValueOrDefault("valid", ""), normalized) || !SourceFieldRules.Valid(editable.Rules.Validation, normalized))
                    {
                        throw new ApiException(422, "field_validation", "Sprawdź poprawność pola: " + cell.visible.Caption);
                    }
                }
                // Native input validation runs even when expression checks are off. The form is
                // non-null here because a field was found in it.
                FormService.ValidateNativeInput(form!, new Dictionary<string, string>
                {
                    [editable.Name] = normalized
                });
                object? stored = SourceFieldRules.Storage(editable, normalized);
                // Comparing after an invariant-culture conversion means that 1.5 stored as a
                // decimal compares as "1.5", whatever the server culture. An equal value returns
                // early, with no update, hooks or audit.
                if (current is not null && SourcePrintMenuPolicy.ValuesEqual(editable, current, Convert.ToString(stored, CultureInfo.InvariantCulture) ?? ""))
                {
                    result = new ChildInlineResult(current, version, editable.Type, cell.visible.Editor, false, null, null);
                }
                else
                {
                    // The table must support transactions so the update can roll back together
                    // with the hooks and the parent save.
                    await FormService.RequireTransactionalTable(connection, transaction, info.Database, childTable, token);
                    // The audit id is captured before the write and reused for every audited row
                    // below.
                    long? auditId = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, false, token);
                    List<string> assignments = new List<string>();
                    assignments.Add(DatabaseSession.Identifier(editable.Name) + "=@value");
                    var modifiedTime = columns.SingleOrDefault(item => item.Name == "modyf_time");
                    if (modifiedTime is not null)
                    {
                        // An int or bigint column gets epoch seconds; any other type gets the
                        // current datetime.
                        assignments.Add(modifiedTime.Type is "int" or "bigint" ? "modyf_time=UNIX_TIMESTAMP()" : "modyf_time=NOW()");
                    }
                    if (columns.Any(item => item.Name == "modyf_id_users"))
                    {
                        assignments.Add("modyf_id_users=@user");
                    }
                    System.Data.Common.DbConnection dbConnection = connection;
                    System.Data.Common.DbTransaction? dbTransaction = transaction;
                    // Only the database, table and column names are interpolated, through
                    // Identifier. All values go through parameters.
                    await using (var command = DatabaseSession.Command(dbConnection, dbTransaction, $"UPDATE {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(childTable)} SET {string.Join(',', assignments)} WHERE id=@id"))
                    {
                        BusinessDb.AddWithValue(command.Parameters, "@value", stored);
                        // @user is always bound, even when no modyf_id_users assignment uses it.
                        BusinessDb.AddWithValue(command.Parameters, "@user", scope.UserId);
                        BusinessDb.AddWithValue(command.Parameters, "@id", cell.id);
                        await command.ExecuteNonQueryAsync(token);
                    }
                    // Starts out holding only the edited row. PrepareChildCallbackAsync takes this map, and
                    // every entry in it is audited after the parent save, so the audit covers the
                    // rows listed here once the hooks have run.
                    var originals = new Dictionary<string, Dictionary<string, string>>();
                    originals[cell.id] = record;
                    var parentControls = service.AttachNativeHost(lease.Plan, parentContext, connection, transaction, info, parentId, token, license, null, null, false, null);
                    Action<string> writePolicy = await service.PrepareChildCallbackAsync(license, info, token, lease, null, connection, transaction, null, originals, null, source, cell.parent, false, true);
                    // From here on, parent-side script writes are limited by the policy prepared
                    // for this child callback.
                    FormService.NativeDatabase(parentContext).RestrictWrites(writePolicy);
                    PascalExecutionContext context;
                    // An open child list context is cloned so the hook sees the list's state.
                    // Otherwise a fresh List context is built for the logged-in user.
                    if (childList is not null)
                    {
                        context = FormSessions.Clone(childList.Context, parentId, null, token);
                    }
                    else
                    {
                        context = new PascalExecutionContext(new Dictionary<string, string>(), parentId, childTable, "List")
                        {
                            LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
                            Cancellation = token
                        };
                    }
                    SourceNavigationFormIdentity.BindParentValue(context, parentContext);
                    // The host is given only the edited row id.
                    NavigationPascalHost host = new NavigationPascalHost(context, connection, transaction, info, [cell.id], true, token, null, writePolicy, service._configuration, license, null, null, null, null, 200)
                    {
                        ParentControls = parentControls
                    };
                    // The host needs the context at construction, so the back-link is set
                    // afterwards.
                    context.Host = host;
                    if (childScript is not null)
                    {
                        string expected = FormService.ChildScriptFingerprint(source, childScript);
                        // A script that changed since the list was opened is refused rather than
                        // run against stale list state.
                        if (childList is not null && childList.Fingerprint != expected)
                        {
                            throw new ApiException(409, "child_inline_source_changed", "Skrypt tabeli zmienił się. Otwórz formularz ponownie.");
                        }
                        // The hook gets the row id, the field name, the normalized new value and
                        // the old value, or an empty string if there was none.
                        FormService.RunChildInlineHook(childScript, ChildInlineHook, context, new object[] { cell.id, editable.Name, normalized, current ?? "" });
                        // The updated context becomes the list's saved state only after the lease
                        // accepts it.
                        savedList = new ChildListState(expected, context);
                        lease.ValidateChildList(source.SourceIdentity, savedList);
                    }
                    // Every parent script gets the same arguments, run against the parent form's
                    // context.
                    foreach (var script in parentScripts)
                    {
                        FormService.RunChildInlineHook(script, cell.parentHook, parentContext, new object[] { cell.id, editable.Name, normalized, current ?? "" });
                    }
                    // Both contexts are checked only after all hooks have run, since any of them
                    // may have started native database work.
                    FormService.RequireCompletedNativeDatabase(context);
                    FormService.RequireCompletedNativeDatabase(parentContext);
                    // The parent is saved after the hooks so their changes to parent values are
                    // included.
                    FormService.AfterAddParentSave parentSave = await service.SaveAfterAddParentAsync(lease, parentContext, connection, transaction, info, license, token);
                    savedParent = parentSave;
                    foreach (var original in originals)
                    {
                        string rowId = original.Key;
                        Dictionary<string, string> before = original.Value;
                        // Each listed row is checked again against the parent, because hooks may
                        // have moved or changed it.
                        await service.RequireChildRowAsync(source, parentId, rowId, cell.parent, connection, transaction, info, token, parentValue);
                        Dictionary<string, string> after = await FormService.ReadRecord(connection, transaction, info.Database, childTable, rowId, false, token);
                        string changes = LegacyChangeReports.Changes(form!, before, after);
                        // A row whose before and after records show no change gets no audit entry
                        // and no change report.
                        if (changes.Length != 0)
                        {
                            await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, auditId, service._database.AdministrationUser, scope.BranchId, childTable, rowId, form!.Variant, false, true, token);
                            await LegacyChangeReports.AppendAsync(connection, transaction, info.Database, service._database.AdministrationUser, childTable, rowId, " (Modyfikacja inline)\r\n" + changes, form!.Variant, token);
                        }
                    }
                    // The row is re-read so the result shows any changes made by hooks. A refresh
                    // is asked for when inline_refresh_aftersave is exactly "true" or the host
                    // requested one.
                    Dictionary<string, string> saved = await FormService.ReadRecord(connection, transaction, info.Database, childTable, cell.id, false, token);
                    result = new ChildInlineResult(saved.GetValueOrDefault(editable.Name), cell.Version(saved), editable.Type, cell.visible.Editor, cell.visible.Attributes.GetValueOrDefault("inline_refresh_aftersave") == "true" || host.Refresh, null, context.Messages.Concat(parentContext.Messages).ToArray());
                }
            }
            return result;
        }
    }
}
