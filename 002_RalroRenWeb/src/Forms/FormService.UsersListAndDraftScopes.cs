/*
 * Small scope objects that FormService fills field by field and then calls, so predicates and
 * async steps can reach shared values without long parameter lists. Most expose one-line
 * predicates used to filter draft rows, show tables, forms and fields. UsersListScope loads and
 * optionally edits the executors list stored in a form field, checking version, layout,
 * permissions and the user table. VirtualDialogResultScope applies a virtual dialog's submitted
 * values and runs the save-before scripts, requiring them to request closing the window. Fields
 * must be set before the methods are called, since none are initialised here.
 */
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Pascal;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed class StockCorrectionPairScope
    {
        public KeyValuePair<long, List<FormService.StockCorrectionMovement>> pair;
        public ExpectedLinesScope expectedScope;

        /// <summary>
        /// Keys a movement by its physical id and the product of the expected line at pair.Key;
        /// pair.Key must be a valid key into expectedScope.expected.
        /// </summary>
        internal (long, long) MovementKey(FormService.StockCorrectionMovement move) => new ValueTuple<long, long>(move.PhysicalId, expectedScope.expected[pair.Key].Product);
    }

    private sealed class StoredDraftGroupScope
    {
        public IGrouping<(string, string, int, bool), SourceStoredDraftRow> group;

        /// <summary>
        /// Only the first key component, the source identity, is compared; the other three group
        /// key parts are ignored here.
        /// </summary>
        internal bool MatchesGroup(LegacyFormShowTable table) => table.SourceIdentity == group.Key.Item1;
    }

    private sealed class ShowTableScope
    {
        public LegacyFormShowTable source;

        internal bool MatchesSource(SourceDraftBinding item) => item.Identity == source.SourceIdentity;
    }

    private sealed class DraftBindingScope
    {
        public SourceDraftBinding binding;
        public long user;

        /// <summary>
        /// True when RetainedDraftOwner rejects the row's original values for this binding field
        /// and user, i.e. the row is not kept for this user.
        /// </summary>
        internal bool IsForeignRow(SourceStoredDraftRow row) => !RetainedDraftOwner(row.Original, binding.Field, user);
    }

    private sealed class UsersListScope
    {
        public FormSessions.Lease lease;
        public FormService service;
        public string module;
        public string key;
        public string id;
        public FormSessionScope scope;
        public XDocument current;
        public PascalExecutionContext context;
        public LicenseStatus license;
        public FormUsersListRequest request;
        public XElement table;

        /// <summary>
        /// A node with no idname attribute counts as the "default" variant, so it matches a form
        /// whose Variant is "default".
        /// </summary>
        internal bool MatchesFormTable(XElement node) =>
            (string?)node.Attribute("name") == lease.Plan.Form.Table &&
            ((string?)node.Attribute("idname") ?? "default") == lease.Plan.Form.Variant;

        /// <summary>
        /// Checks the form scope and stored version, resolves the layout, finds the users-list
        /// action and its definition, computes canEdit, then loads candidate users. A "read"
        /// returns the current state; any other action edits context.Values and returns the new
        /// value and revision.
        /// </summary>
        internal async Task<FormUsersListState> RunUsersListAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
        {
            await service._database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            // Id "0" is a new record with no stored row, so the version check and stored
            // owner/branch lookups are skipped.
            Dictionary<string, string>? stored = id == "0" ? null : await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, false, token);
            if (stored is not null && Version(stored) != lease.Version)
                throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz formularz ponownie.", null);
            LegacyFormLayout layout = LegacyFormLayoutCatalog.Parse(current, module, lease.Plan.Form.Table, lease.Plan.Form.Variant);
            // Field values are overridden with the live context values so layout conditions see
            // unsaved edits.
            NavigationPermissionContext navigation = await service._database.GetNavigationPermissionContextAsync(
                c, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout), lease.Plan.Form.Table) with { FieldValues = context.Values };
            LegacyFormLayout resolved = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(service._catalog), service._database, service._licenses)
                .Resolve(layout, license, navigation);
            // SingleOrDefault throws if two actions match, so exactly one visible, supported
            // userslist action with this identity is expected.
            LegacyFormLayoutAction source = resolved.Actions.SingleOrDefault(action =>
                action.SourceIdentity == request.SourceIdentity && action.Kind == "userslist" && !action.Hidden && action.Supported)
                ?? throw new ApiException(422, "userslist_unavailable", "Lista wykonawców jest niedostępna.", null);
            SourceUsersList.Definition definition = SourceUsersList.Read(table, source.Attributes)
                ?? throw new ApiException(422, "userslist_unavailable", "Nieobsługiwana definicja listy wykonawców.", null);
            FormField field = lease.Plan.Form.Fields.SingleOrDefault(field => field.Name == definition.Field && field.Persist)
                ?? throw new ApiException(422, "userslist_unavailable", "Brakuje pola listy wykonawców.", null);
            string value = context.Values.GetValueOrDefault(definition.Field, "");
            // The revision is derived from the action identity and the current value; a change
            // request must send it back as request.Version.
            string revision = SourceUsersList.Revision(source.SourceIdentity, value);
            List<SourceUserEntry> entries = SourceUsersList.Parse(value).ToList();
            string owner = stored is not null ? stored.GetValueOrDefault(definition.Owner) ?? "" : context.Values.GetValueOrDefault(definition.Owner, "");
            // "-5" is used when the definition has no branch field, so the branch comparison below
            // only matches if BranchId is also "-5".
            string branch = definition.Branch is null ? "-5" : stored is not null ? stored.GetValueOrDefault(definition.Branch) ?? "" : context.Values.GetValueOrDefault(definition.Branch, "");
            // && binds tighter than ||: status 0 may edit any record, status below 9 only its own
            // (owner == UserId), and status 2 also records of its branch. Example: status 2 with
            // another owner but matching branch gives true; status 9 always gives false.
            bool canEdit = lease.Plan.Supported && lease.Plan.NativeHost && !IsReadOnlyForm(context) && license?.ReadOnly != true &&
                !field.ReadOnly && (navigation.UserStatus == 0 || navigation.UserStatus < 9 &&
                owner == scope.UserId || navigation.UserStatus == 2 && branch == scope.BranchId);
            // Host flags can still disable editing: "false"/"0" on Enabled or EditorEnabled,
            // "true"/"1" on ReadOnly, or a blocked policy unless the userslist storage flag is
            // "true".
            canEdit = canEdit && context.HostValues.GetValueOrDefault("field:$form:Enabled") is not ("false" or "0") &&
                    context.HostValues.GetValueOrDefault($"field:{definition.Field}:Enabled") is not ("false" or "0") &&
                    context.HostValues.GetValueOrDefault($"field:{definition.Field}:EditorEnabled") is not ("false" or "0") &&
                    (!context.HostValues.ContainsKey($"policy:blocked:{definition.Field}") ||
                        context.HostValues.GetValueOrDefault($"userslist:storage:{definition.Field}") == "true") &&
                    context.HostValues.GetValueOrDefault($"field:{definition.Field}:ReadOnly") is not ("true" or "1");
            await service._database.RequireTableAllowedAsync("dk_users", token, true);
            List<FormOption> users = [];
            await using DbCommand command = DatabaseSession.Command(c, tx,
                $"SELECT id,login,imie,nazwisko FROM {DatabaseSession.Identifier(info.Database)}.dk_users WHERE visdel=0 AND status>-1 AND status<10 ORDER BY login,nazwisko,imie LIMIT 501");
            await using (DbDataReader reader = await command.ExecuteReaderAsync(token))
                while (await reader.ReadAsync(token))
                {
                    // Checked before adding, so the request fails once a row arrives after
                    // CallCenterStepLimit users are already held.
                    if (users.Count == CallCenterStepLimit)
                        throw new ApiException(422, "userslist_limit", "Lista użytkowników przekracza limit 500 pozycji.", null);
                    string v = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!;
                    // Column 3 is nazwisko and 2 is imie: a non-empty surname gives "Surname
                    // Firstname" trimmed, otherwise the login is shown.
                    string caption = SqlTextValue.Read(reader, 3) is { Length: > 0 } first ? $"{first} {SqlTextValue.Read(reader, 2)}".Trim() : SqlTextValue.Read(reader, 1);
                    users.Add(new FormOption(v, caption));
                }
            // Every action other than "read" is a change; "add" adds, and any other value is
            // treated as a removal.
            if (request.Action != "read")
            {
                if (!canEdit) throw new ApiException(403, "userslist_readonly", "Brak prawa zmiany wykonawców tego rekordu.", null);
                // Rejects edits made against a stale list, e.g. when another change altered the
                // field after the client read it.
                if (request.Version != revision) throw new ApiException(409, "userslist_conflict", "Lista wykonawców zmieniła się. Odśwież ją.", null);
                if (!SourceUsersList.ValidId(request.UserId)) throw new ApiException(422, "userslist_user", "Wybierz poprawnego użytkownika.", null);
                // For removal, RemoveAll must remove exactly one entry; zero matches fail.
                if (request.Action == "add")
                {
                    // Only users returned by the query above can be added, so deleted or
                    // out-of-range status users are refused.
                    FormOption selected = users.SingleOrDefault(user => user.Value == request.UserId)
                        ?? throw new ApiException(422, "userslist_user", "Użytkownik nie jest dostępny na liście.", null);
                    SourceUsersList.Text(selected.Caption, 200);
                    SourceUsersList.Text(request.Position, 200);
                    // At most 100 entries, each user id at most once.
                    if (entries.Count >= 100 || entries.Any(entry => entry.Id == request.UserId))
                        throw new ApiException(422, "userslist_duplicate", "Ten użytkownik jest już na liście albo osiągnięto limit.", null);
                    entries.Add(new SourceUserEntry(request.UserId, selected.Caption, request.Position));
                }
                else if (entries.RemoveAll(entry => entry.Id == request.UserId) != 1)
                    throw new ApiException(422, "userslist_user", "Użytkownik nie należy do tej listy.", null);
                value = SourceUsersList.Encode(entries);
                XElement node = FormCatalog.PhysicalFields(table).Single(node => (string?)node.Attribute("name") == definition.Field);
                // A missing, non-numeric or non-positive size attribute falls back to 32000; e.g.
                // size="4000" with a 4100-character encoding fails.
                int size = int.TryParse((string?)node.Attribute("size"), out int parsed) && parsed > 0 ? parsed : 32000;
                if (value.Length > size)
                    throw new ApiException(422, "userslist_length", $"Lista wykonawców przekracza długość pola ({size}).", null);
                // Written back into the session values and revalidated; the revision is recomputed
                // so the client receives the version matching the new value.
                context.Values[definition.Field] = value;
                FormSessions.ValidateState(context);
                revision = SourceUsersList.Revision(source.SourceIdentity, value);
            }
            return new FormUsersListState(definition.Field, value, revision, entries, users, canEdit);
        }
    }

    private sealed class ProgramFilterScope
    {
        public IReadOnlyList<string> arguments;
        public FormService service;
        public LicenseStatus license;

        /// <summary>
        /// Missing arguments read as an empty string instead of throwing.
        /// </summary>
        internal string Argument(int i) => i < arguments.Count ? arguments[i] : "";
        internal bool AllowsForm(XmlForm f) => service.ProgramAllows(f.Module, f.Table, license);
        /// <summary>
        /// The first program argument is used as the table name for the module check.
        /// </summary>
        internal bool AllowsModule(string module) => service.ProgramAllows(module, Argument(0), license);
    }

    private sealed class VirtualDialogResultScope
    {
        public FormService service;
        public string dialogToken;
        public FormSessions.Lease lease;
        public SourceVirtualDialogs.Pending pending;
        public XmlForm form;
        public PascalExecutionContext context;
        public FormLifecyclePlan plan;
        public LicenseStatus license;
        public SourceRuntimeBuffers staged;
        public SaveFormRequest request;
        public List<HookRun> runs;

        /// <summary>
        /// Order matters: the dialog result and fingerprint are checked, the scope and view are
        /// verified, the native host is attached, the request values are applied, an optional list
        /// write is authorized and bound, then the save-before scripts run and must ask to close.
        /// </summary>
        internal async Task<bool> ApplyResultAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
        {
            service._virtualDialogs.ResultChild(dialogToken, lease.Id, lease.Scope);
            service.RequireVirtualDialogFingerprint(pending);
            await service._database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, "0", lease.Scope, token);
            await service.RequireSourceViewContextAsync(context, form, c, tx, info, token, false);
            // Hard cast: a host of any other type throws InvalidCastException.
            InvoiceFormPascalHost host = (InvoiceFormPascalHost)service.AttachNativeHost(plan, context, c, tx, info, "0", token, license, null, null, false, staged);
            FormLifecyclePlan.ApplyBulk(context, () =>
            {
                // Null request values are stored as empty strings.
                foreach (KeyValuePair<string, string> pair in request.Values)
                    context.Values[pair.Key] = pair.Value ?? "";
            });
            ListVirtualWrite? write = pending.Write;
            if (write is not null)
            {
                // Authorization happens before the contract owner is bound, so an unauthorized
                // write never touches the host database.
                await write.Authorize(c, tx, info, token);
                await FormService.BindContractOwnerWriteAsync(write, context, host.Database, c, tx, token);
            }
            // Resetting first ensures Requested reflects only the scripts run below, not an
            // earlier close request.
            SourceSaveClose.Reset(context);
            await FormLifecyclePlan.RunAsync(plan.Scripts, "fonsavebefore", context, runs);
            if (!SourceSaveClose.Requested(context))
                throw new ApiException(422, "list_dialog_virtual_result", "Skrypt formularza wirtualnego nie zwrócił wyniku zamykającego okno.", null);
            await SourceSaveClose.CloseAsync(plan, context, runs);
            // Fields and session state are validated after the scripts, since fonsavebefore and
            // close handling can change values.
            plan.ValidateFields(context);
            FormService.RequireCompletedNativeDatabase(context);
            FormSessions.ValidateState(context);
            return true;
        }
    }

    private sealed partial class DraftImportScope
    {
        public FormService service;
        public LicenseStatus license;
        public string code;
        public string eventName;
        public string table;
        public string relationField;
        public ConnectionInfo info;
        public CancellationToken ct;
        public bool correspondenceAttachments;
        public FormSessions.Lease lease;
        public PascalExecutionContext draftContext;
        public DbConnection c;
        public DbTransaction? tx;
        public HashSet<string> allowed;
        public string rollback;
        public string importDraftRelation;
        public Dictionary<string, Dictionary<string, string>> before;
        public NavigationPredicatePlan scopePredicate;
        public SourceFormDraft draft;
        public LegacyFormShowTable source;
        public Dictionary<string, string> parent;

        internal bool AllowsForm(XmlForm f) => service.ProgramAllows(f.Module, f.Table, license);
        /// <summary>
        /// The error code is code with "fields" appended, e.g. "x_" gives "x_fields".
        /// </summary>
        internal ApiException MissingFields() => new(422, code + "fields", "Nie znaleziono pól XML tabeli " + eventName + ": " + table, null);
        /// <summary>
        /// Only persisted fields are copied, excluding the id and the relation field, which
        /// identify the row and link it to the parent.
        /// </summary>
        internal bool IsCopiedField(FormField field) => field.Persist && field.Name is not "id" && field.Name != relationField;
    }
}
