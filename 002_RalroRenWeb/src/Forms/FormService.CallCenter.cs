/*
 * Provides guards and database steps for editing call-center scenario steps and for adding,
 * editing and deleting a contact's campaign history entries. Every method works on a connection
 * and transaction supplied by the caller, and failures are reported as ApiException with an HTTP
 * status and code. Deleting history takes two phases: PrepareCampaignHistoryDeletion checks the
 * entry and returns a token, the row version and the serialized source query.
 * DeleteCampaignHistory then repeats the checks with the row locked and compares the version and
 * source before it removes anything.
 */
namespace RalroRen.Web.Forms;

using System.Collections.Concurrent;
using System.Text.Json;
using System.Data.Common;
using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Mail;

public sealed partial class FormService
{
    /// <summary>
    /// Checks run in this order: scope check, child check, audit version capture, resolving the
    /// administration user, the DELETE, then the audit record. A step that still has any row
    /// pointing to it as parent gets 409. A DELETE that affects anything other than exactly one row
    /// gets 404.
    /// </summary>
    private async Task DeleteCallCenterStep(DbConnection c, DbTransaction tx, ConnectionInfo info, string table, string step, FormSessionScope scope, CancellationToken ct)
    {
        if (!PascalPermissionScope.Check(3, CallCenterSteps, step)) throw new ApiException(403, "scenario_step_delete_forbidden", "Bieżące konto nie ma prawa usuwać kroków scenariusza.");
        // LIMIT 1 is enough because only the existence of a child matters; FOR UPDATE locks the
        // child row it finds for the rest of the transaction.
        await using var children = DatabaseSession.Command(c, tx, $"SELECT id FROM {table} WHERE parent=@step LIMIT 1 FOR UPDATE");
        BusinessDb.AddWithValue(children.Parameters, "@step", step);
        if (await children.ExecuteScalarAsync(ct) != null) throw new ApiException(409, "scenario_step_has_children", "Krok ma odpowiedzi. Przenieś je lub usuń przed usunięciem kroku.");
        // The version is captured before the DELETE and handed to RecordAsync afterwards, together
        // with the deleted step id.
        var recordVersion = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
        var user = _database.AdministrationUser ?? throw CallCenterEditorDenied();
        await using var command = DatabaseSession.Command(c, tx, $"DELETE FROM {table} WHERE id=@step");
        BusinessDb.AddWithValue(command.Parameters, "@step", step);
        var deleted = await command.ExecuteNonQueryAsync(ct);
        if (deleted != 1) throw CallCenterStepMissing();
        await LegacyRecordAudit.RecordAsync(c, tx, info.Database, recordVersion, user, scope.BranchId, "dk_scenariusze_pr", step, "default", false, true, ct, 3);
    }
    /// <summary>
    /// Walks up from the proposed parent to the root marker "0". It rejects the parent if the chain
    /// reaches the step being changed, meets an id missing from steps, or runs past 32 ancestors.
    /// Example: with 5→7 and 7→0, moving 7 under 5 visits 5, then 7 equals selected and throws.
    /// Moving 9 under 5 visits 5 and 7, reaches "0" and is accepted. The counter also ends stored
    /// loops that never reach "0".
    /// </summary>
    private static void CheckCallCenterParent(IReadOnlyDictionary<string, CallCenterStep> steps, string selected, string parent)
    {
        var count = 0;
        while (parent != "0") {
            // count++ >= 32 lets 32 iterations pass; the 33rd throws.
            if (count++ >= 32 || parent == selected || !steps.TryGetValue(parent, out var item)) throw new ApiException(422, "scenario_step_parent", "Wybierz istniejącego rodzica w tym scenariuszu, poza gałęzią zmienianego kroku.");
            parent = item.Parent;
        }
    }
    /// <summary>
    /// Reads the step row, locking it when lockRow is set, and throws 404 when no row matches. The
    /// row version comes from all columns, while opis and uwagi are decoded separately as text.
    /// </summary>
    private static async Task<CallCenterStepText> ReadCallCenterStep(DbConnection c, DbTransaction tx, string table, string id, bool lockRow, CancellationToken ct)
    {
        await using var query = DatabaseSession.Command(c, tx, $"SELECT * FROM {table} WHERE id=@step{(lockRow ? " FOR UPDATE" : "")}");
        BusinessDb.AddWithValue(query.Parameters, "@step", id);
        await using var reader = await query.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw CallCenterStepMissing();
        var record = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Every column goes into the dictionary, so the version depends on the whole row and not
        // only on the two text fields.
        for (var i = 0; i < reader.FieldCount; i++) record[reader.GetName(i)] = StoredValue(reader, i);
        return new CallCenterStepText(Version(record), SqlTextValue.Value(reader["opis"], "wartość tekstowa SQL", "database_text_encoding"), SqlTextValue.Value(reader["uwagi"], "wartość tekstowa SQL", "database_text_encoding"));
    }
    /// <summary>
    /// Each step is serialized to JSON under its id with an ordinal comparer, so the tree version
    /// depends on every step's fields.
    /// </summary>
    private static string CallCenterTreeVersion(IReadOnlyDictionary<string, CallCenterStep> steps) => Version(steps.ToDictionary(pair => pair.Key, pair => JsonSerializer.Serialize(pair.Value), StringComparer.Ordinal));
    /// <summary>
    /// The numeric tie-break puts id "9" before "10" when Order is equal; long.Parse throws on a
    /// non-numeric id.
    /// </summary>
    private static CallCenterStep[] OrderedSteps(IEnumerable<CallCenterStep> steps) => steps.OrderBy(step => step.Order).ThenBy(step => long.Parse(step.Id, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    /// <summary>
    /// Returns a step's question text prepared for the editor, or throws 404 when the row is
    /// missing.
    /// </summary>
    private static async Task<string> ReadCallCenterQuestion(DbConnection c, DbTransaction tx, string table, string id, CancellationToken token)
    {
        // The SQL returns NULL in place of any opis longer than 240000 bytes, so oversized text is
        // not transferred, and it also returns the byte length.
        await using var question = DatabaseSession.Command(c, tx, $"SELECT CASE WHEN OCTET_LENGTH(opis)>240000 THEN NULL ELSE opis END, OCTET_LENGTH(opis) FROM {table} WHERE id=@id"); BusinessDb.AddWithValue(question.Parameters, "@id", id);
        await using var row = await question.ExecuteReaderAsync(token); if (!await row.ReadAsync(token)) throw CallCenterStepMissing();
        // Rejects text whose byte length is over 240000 or whose decoded length is over 60000
        // characters. The byte check still catches a value that the query replaced with NULL.
        var text = SqlTextValue.Value(row.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"); if ((!row.IsDBNull(1)&&row.GetInt64(1)>240_000L)||text.Length > 60_000) throw new ApiException(422, "scenario_question_size", "Treść pytania w scenariuszu przekracza 60 000 znaków."); return MailHtml.ForEditor(text);
    }
    private static ApiException CallCenterEditorDenied() => new(403, "scenario_editor_scope", "Otwórz edytor kroków z bieżącego formularza scenariusza.");
    private static ApiException CallCenterStepMissing() => new(404, "scenario_step_missing", "Krok nie należy do bieżącego scenariusza.");
    /// <summary>
    /// Finds the dk_history virtual form, its dk_history table, the showtable named CampaignHistory
    /// and that showtable's query. SingleOrDefault throws if a name is duplicated. The query must
    /// target CampaignHistory and filter exactly on d_id=$:a_id:, which ties the list to one
    /// contact; any other shape gets 409.
    /// </summary>
    private XElement CampaignHistoryQuery(string module)
    {
        var form = _catalog.FindVirtualForm(module, "dk_history:default");
        var query = form is null ? null : _catalog.ReadFormConfig(form).Descendants("table").SingleOrDefault(table => (string?)table.Attribute("name") == "dk_history")?.Elements("showtable").SingleOrDefault(table => (string?)table.Attribute("name") == CampaignHistory)?.Element("query");
        if (query is null || (string?)query.Attribute("table") != CampaignHistory || (string?)query.Attribute("where") != $"{CampaignHistory}.d_id=$:a_id:") throw new ApiException(409, "campaign_history_source", "Definicja źródłowej historii kontaktów zmieniła się.");
        return query;
    }
    /// <summary>
    /// An action is allowed only when the query defines no custom handler for it (ondel for delete,
    /// onadd, onedit and so on otherwise) and the button policy read from add, edit, del and print
    /// permits it.
    /// </summary>
    private static bool CampaignHistoryAction(XElement query, string action) => string.IsNullOrWhiteSpace((string?)query.Attribute(action == "delete" ? "ondel" : $"on{action}")) && SourceButtonPolicy.Allows(SourceButtonPolicy.Read(query, ["add", "edit", "del", "print"]), action);
    /// <summary>
    /// A null entry means add with id "0"; otherwise it means edit. The source list must permit the
    /// action, and the target history form must be accessible, licensed and natively hosted. Its
    /// scope is checked before defaults are built.
    /// </summary>
    private async Task<(FormOpenCommand Command, IReadOnlyDictionary<string, string> Values)> PrepareCampaignHistoryForm(DbConnection c, DbTransaction tx, ConnectionInfo info, Licensing.LicenseStatus license, string module, string contact, IReadOnlyDictionary<string, string> contactValues, string? entry, CancellationToken ct)
    {
        var query = CampaignHistoryQuery(module);
        var action = entry is null ? "add" : "edit";
        if (!CampaignHistoryAction(query, action)) throw new ApiException(403, "campaign_history_action", "Źródłowa lista historii nie udostępnia tej akcji.");
        var id = entry ?? "0";
        var target = _catalog.Get("07_historia", $"{CampaignHistory}:default"); RequireProgramAccess(target, license);
        if (!Prepare(target, null, null, null, false).Plan.NativeHost) throw new ApiException(422, "campaign_history_form", "Formularz historii wymaga dostępnego mechanizmu zapisu XML.");
        await _database.RequireFormScopeAsync(c, tx, info, target.Module, target.Key, id, null, ct);
        await RequireCampaignHistoryFormAsync(c, tx, info, target, id, contact, ct, true);
        var defaults = new Dictionary<string, string>();
        if (entry is null) {
            // a_id is set after the copy, so it overrides any contact field named id.
            var values = contactValues.ToDictionary(pair => $"a_{pair.Key}", pair => pair.Value, StringComparer.OrdinalIgnoreCase); values["a_id"] = contact;
            defaults = new(SourceContextRelation.Defaults((string?)query.Attribute("default")??"","0",values,true));
            // New entries are accepted only if the source defaults bind d_id to this contact.
            if (defaults.GetValueOrDefault("d_id") != contact) throw new ApiException(409, "campaign_history_source", "Źródłowe wartości nowej historii nie wiążą jej z klientem.");
        }
        return (new(target.Module,target.Key,id,target.Caption), defaults);
    }
    /// <summary>
    /// Checks access scope, adding a write check at a level chosen by whether the entry is new
    /// ("0") or existing. For existing ids it also confirms in SQL that the row belongs to the
    /// contact and has no negative row_status.
    /// </summary>
    private async Task RequireCampaignHistoryFormAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, XmlForm form, string id, string contact, CancellationToken ct, bool write)
    {
        if (form.Module != "07_historia" || form.Table != CampaignHistory || _database.IsBranchLimitedRead(tx) || !PascalPermissionScope.Check(6, CampaignContact, contact) || !PascalPermissionScope.Check(6, CampaignHistory, id) || write && !PascalPermissionScope.Check(id=="0" ? 1 : 2,CampaignHistory,id)) throw new ApiException(403, "campaign_history_scope", "Bieżące konto nie ma dostępu do formularza historii tego klienta.");
        if (id == "0") return;
        var database = DatabaseSession.Identifier(info.Database);
        await using var query = DatabaseSession.Command(c, tx, $"SELECT id FROM {database}.{CampaignHistory} WHERE id=@id AND d_id=@contact AND COALESCE(row_status,0)>=0");
        BusinessDb.AddWithValue(query.Parameters, "@id", id); BusinessDb.AddWithValue(query.Parameters, "@contact", contact);
        if (await query.ExecuteScalarAsync(ct) is null) throw CampaignHistoryChanged();
    }
    /// <summary>
    /// In-memory counterpart of the SQL filter: d_id must equal the contact, and a row_status
    /// starting with '-' counts as removed, while a null row_status passes.
    /// </summary>
    private static void RequireCampaignHistoryRelation(IReadOnlyDictionary<string,string?> row, string contact)
    {
        if (row.GetValueOrDefault("d_id") != contact || row.GetValueOrDefault("row_status")?.StartsWith('-') == true) throw CampaignHistoryChanged();
    }
    private static ApiException CampaignHistoryChanged() => new(409, "campaign_history_relation", "Wpis został usunięty lub zmienił klienta. Odśwież historię kontaktu.");
    /// <summary>
    /// Allows delete or print only when nothing custom would run for it. For delete, no query
    /// attribute may start with ondelete; for print, every print element must use #SYSTEM#. Every
    /// script on this form and on sibling forms must be external, supported and report no hook
    /// signature for the listed event names.
    /// </summary>
    private XElement RequireOrdinaryCampaignHistoryAction(string module, string action)
    {
        var query = CampaignHistoryQuery(module);
        var form = query.Parent!;
        var ordinaryEvents = action == "delete" ? new[]{"fondeletebefore","fondelete","fondeleteafter","fondeleteend","fdk_historia_Del","fondeletebefore_dk_historia","fondelete_dk_historia"} : new[]{"fonprintbefore","fonprint","fonprinted"};
        if (!CampaignHistoryAction(query, action) || action == "delete" && query.Attributes().Any(attribute => attribute.Name.LocalName.StartsWith("ondelete", StringComparison.OrdinalIgnoreCase)) || action == "print" && form.Elements("print").Any(print => (string?)print.Attribute("file") != "#SYSTEM#")) throw new ApiException(422, "campaign_history_action", "Źródłowa akcja historii wymaga obsługi własnego polecenia.");
        foreach (var script in form.Elements("script").Concat(form.Parent!.Elements("form").Elements("script"))) {
            var source = (string?)script.Attribute("src");
            // An inline script (no src) cannot be analysed, so it blocks the action.
            if (string.IsNullOrEmpty(source)) throw new ApiException(422, "campaign_history_action", "Źródłowa akcja historii wymaga obsługi skryptu inline.");
            var prepared = _pascal.Prepare(_catalog.ResolveScript(module, source), ordinaryEvents);
            if (!prepared.Analysis.IsSupported || prepared.HookSignatures.Count > 0) throw new ApiException(422, "campaign_history_action", "Źródłowa akcja historii wymaga obsługi własnego zdarzenia Pascala.");
        }
        return query;
    }
    /// <summary>
    /// Phase one checks the action, reads the row without a lock and verifies it has no links. It
    /// then returns a random 32-hex-digit token, the row version, the compact source XML and an
    /// expiry three minutes ahead in UTC, plus the token with the entry title ("Kontakt" if there
    /// is none).
    /// </summary>
    private async Task<(CampaignHistoryDeletion Deletion, CallCenterHistoryDelete Print)> PrepareCampaignHistoryDeletion(DbConnection c, DbTransaction tx, ConnectionInfo info, string module, string contact, string id, CancellationToken ct)
    {
        var query = RequireOrdinaryCampaignHistoryAction(module, "delete");
        var row = await ReadCampaignHistoryDeletionRow(c, tx, info, contact, id, false, ct); await RequireUnlinkedCampaignHistory(c, tx, info, id, ct);
        var token = Guid.NewGuid().ToString("N");
        return (new(id, Version(row), token, query.ToString(SaveOptions.DisableFormatting), DateTimeOffset.UtcNow.AddMinutes(3)), new(token, row.GetValueOrDefault("tytul") ?? "Kontakt"));
    }
    /// <summary>
    /// Phase two repeats the phase-one checks with the row locked and throws 409 if the row version
    /// or the compact source XML differs from what phase one saw.
    /// </summary>
    private async Task DeleteCampaignHistory(DbConnection c, DbTransaction tx, ConnectionInfo info, FormSessionScope scope, string module, string contact, CampaignHistoryDeletion deletion, CancellationToken ct)
    {
        var query = RequireOrdinaryCampaignHistoryAction(module, "delete");
        var row = await ReadCampaignHistoryDeletionRow(c, tx, info, contact, deletion.Entry, true, ct);
        if (Version(row) != deletion.Version || query.ToString(SaveOptions.DisableFormatting) != deletion.Source) throw CampaignHistoryChanged();
        await RequireUnlinkedCampaignHistory(c, tx, info, deletion.Entry, ct);
        var schema = DatabaseSession.Identifier(info.Database);
        await using var config = DatabaseSession.Command(c, tx, $"SELECT wartosc FROM {schema}.dk_variables WHERE nazwa='opc_kosz' LIMIT 1");
        var trash = SqlTextValue.Value(await config.ExecuteScalarAsync(ct), "wartość tekstowa SQL", "database_text_encoding");
        // Soft delete applies when the query says softdelete="true" or the opc_kosz variable lists
        // the table. The list is split on commas with entries trimmed and empties dropped, so "a,
        // b" gives "a" and "b".
        var soft = (string?)query.Attribute("softdelete") == "true" || trash.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(CampaignHistory, StringComparer.OrdinalIgnoreCase);
        var recordVersion = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
        var sql = soft ? $"UPDATE {schema}.{CampaignHistory} SET row_status=-2" : $"DELETE FROM {schema}.dk_historia";
        await using var remove = DatabaseSession.Command(c, tx, $"{sql} WHERE id=@id AND d_id=@contact AND COALESCE(row_status,0)>=0");
        BusinessDb.AddWithValue(remove.Parameters, "@id", deletion.Entry); BusinessDb.AddWithValue(remove.Parameters, "@contact", contact);
        // Exactly one row must change. For soft delete the row is read again to confirm row_status
        // is now "-2".
        if (await remove.ExecuteNonQueryAsync(ct) != 1 || soft && (await ReadRecord(c, tx, info.Database, CampaignHistory, deletion.Entry, false, ct)).GetValueOrDefault("row_status") != "-2") throw CampaignHistoryChanged();
        await LegacyRecordAudit.RecordAsync(c, tx, info.Database, recordVersion, _database.AdministrationUser, scope.BranchId, CampaignHistory, deletion.Entry, "default", false, true, ct, 3);
    }
    /// <summary>
    /// write is passed on to ReadRecord: the prepare phase passes false, the delete phase true.
    /// Entries recorded as campaign calls (tabela dk_kampanie with a positive numeric idr) cannot
    /// be deleted.
    /// </summary>
    private async Task<Dictionary<string, string?>> ReadCampaignHistoryDeletionRow(DbConnection c, DbTransaction tx, ConnectionInfo info, string contact, string id, bool write, CancellationToken ct)
    {
        if (_database.IsBranchLimitedRead(tx) || !PascalPermissionScope.Check(6, CampaignContact, contact) || !PascalPermissionScope.Check(3, CampaignHistory, id)) throw new ApiException(403, "campaign_history_scope", "Bieżące konto nie może usunąć wpisu historii kontaktu.");
        var row = await ReadRecord(c, tx, info.Database, CampaignHistory, id, write, ct);
        RequireCampaignHistoryRelation(row, contact);
        if (row.GetValueOrDefault("tabela") == "dk_kampanie" && long.TryParse(row.GetValueOrDefault("idr"), out var campaignId) && campaignId > 0) throw new ApiException(409, "campaign_history_linked", "Wpis jest zapisem rozmowy kampanii i pozostaje w jej historii.");
        return row;
    }
    /// <summary>
    /// Looks only in those of the four link tables that exist in the schema, and throws 409 if any
    /// of them references the entry. Each table needs its own scope check and must pass
    /// RequireTableAllowedAsync before it is queried. For dk_planner_pr, the tabela value
    /// dk_historia# also counts as a link.
    /// </summary>
    private async Task RequireUnlinkedCampaignHistory(DbConnection c, DbTransaction tx, ConnectionInfo info, string id, CancellationToken ct)
    {
        var schema = DatabaseSession.Identifier(info.Database);
        var links = new[]{("dk_faktury","tabela='dk_historia' AND id_dokumentu=@id"),("dk_finance","tabela='dk_historia' AND idr=@id"),("dk_planner_pr","tabela IN ('dk_historia','dk_historia#') AND idr=@id"),("dk_attachments","rel_type='dk_historia' AND id_rel=@id")};
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var lookup = DatabaseSession.Command(c, tx, "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME IN ('dk_faktury','dk_finance','dk_planner_pr','dk_attachments')"))
        {
            // The set ignores case, so table names returned by the server in a different case
            // still match.
            BusinessDb.AddWithValue(lookup.Parameters, "@db", info.Database); await using var reader = await lookup.ExecuteReaderAsync(ct); while (await reader.ReadAsync(ct)) available.Add(reader.GetString(0));
        }
        foreach (var link in links.Where(link => available.Contains(link.Item1))) {
            if (!PascalPermissionScope.Check(6, link.Item1, "0")) throw new ApiException(403, "campaign_history_link_scope", "Brak uprawnień do sprawdzenia powiązań wpisu.");
            await _database.RequireTableAllowedAsync(link.Item1, ct, true);
            await using var query = DatabaseSession.Command(c, tx, $"SELECT 1 FROM {schema}.{link.Item1} WHERE {link.Item2} LIMIT 1"); BusinessDb.AddWithValue(query.Parameters, "@id", id);
            if (await query.ExecuteScalarAsync(ct) is not null) throw new ApiException(409, "campaign_history_linked", "Wpis ma powiązane dokumenty lub załączniki. Najpierw usuń powiązanie.");
        }
    }
}
