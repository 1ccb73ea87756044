/*
 * Lets a licensed, signed-in user list, view and edit a category tree that dk_groups keeps for one
 * record table. Assignments are stored in dk_groups_pr and change stamps in dk_buffers. Each
 * public entry point first checks the license and the table and mode, then works inside a database
 * session callback. ReadAsync builds a snapshot of the editable fields, the nodes with their paths
 * and assignment counts, and a hash of the raw rows. MutateAsync compares the client's version
 * with a fresh snapshot and applies a save or a delete. RebuildAsync then rewrites buffers and
 * paths from a re-read snapshot and posts a new change stamp.
 */
namespace RalroRen.Web.Forms;

using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Database;
using Database.Providers;
using Licensing;
using Navigation;
using Programs;

/// <summary>
/// The program selection is optional. When it is null, ScopesAsync offers every eligible table and
/// RequireLicense skips the program check.
/// </summary>
public sealed class SourceCategoriesService(DatabaseSession database, IConfiguration configuration, LicenseService licenses, ProgramSelection? programs = null)
{
    private DatabaseSession _database = database;

    private IConfiguration _configuration = configuration;

    private LicenseService _licenses = licenses;

    private ProgramSelection? _programs = programs;

    // Field order and display metadata mirror the Delphi category edit dialog.
    private static readonly CategoryField[] Definitions =
    [
        new("nazwa", "Nazwa", "text", 150),
        new("kolejnosc", "Kolejność", "integer", 0),
        new("opis", "Opis", "textarea", 65535),
        new("url", "Adres URL", "text", 150),
        new("ukryj", "Ukryj", "checkbox", 0),
        new("topic", "Tytuł strony (SEO)", "text", 200),
        new("keywords", "Słowa kluczowe", "text", 250),
        new("description", "Opis strony (SEO)", "textarea", 65535),
        new("slogan", "Dodatkowy opis", "textarea", 65535),
        new("intnokaut", "Nokaut", "checkbox", 0),
        new("intceneo", "Ceneo", "checkbox", 0),
        new("intskapiec", "Skąpiec", "checkbox", 0)
    ];

    /// <summary>
    /// Lists the record tables that can carry a category tree, with each caption equal to the table
    /// name, sorted with the current culture.
    /// </summary>
    public async Task<IReadOnlyList<CategoryScope>> ScopesAsync(CancellationToken ct)
    {
        var license = await _licenses.StatusAsync(ct).ConfigureAwait(false); RequireLicense(license);
        DatabaseStatus status = await _database.GetStatusAsync(ct).ConfigureAwait(false);
        // Only the license is checked before this point, so an anonymous session gets a 401 before
        // any table listing is read.
        if (status.ApplicationSession is null) { throw new ApiException(401, "form_login_required", "Zaloguj się do aplikacji."); }
        IReadOnlyList<TableInfo> tables = await _database.GetTablesAsync(ct).ConfigureAwait(false);
        // Because && binds tighter than ||, the filter reads as: base table, valid identifier and
        // not one of the three category tables, AND either program gating is off (or absent) or
        // the selected program allows the table.
        return tables.Where(t => t.Kind == "BASE TABLE" && FormCatalog.ValidIdentifier(t.Name) && t.Name is not ("dk_groups" or "dk_groups_pr" or "dk_buffers") && _programs?.Enabled != true || (t.Kind == "BASE TABLE" && FormCatalog.ValidIdentifier(t.Name) && t.Name is not ("dk_groups" or "dk_groups_pr" or "dk_buffers") && _programs?.AllowsTable(t.Name, license) == true)).Select(t => new CategoryScope(t.Name, t.Name))
            .OrderBy(t => t.Caption, StringComparer.CurrentCulture).ToArray();
    }

    /// <summary>
    /// Returns the presentation state for one table and mode. CanWrite reflects both the user's
    /// navigation status and the session's write permission, without failing the read.
    /// </summary>
    public async Task<CategoryState> GetAsync(string table, string mode, CancellationToken ct, string? addons = null)
    {
        RequireLicense(await _licenses.StatusAsync(ct).ConfigureAwait(false)); ValidateScope(table, mode);
        return await _database.QueryAsync(async (c, tx, info, token) =>
        {
            await RequireScopeAsync(c, tx, info, table, token).ConfigureAwait(false);
            var permission = await _database.GetNavigationPermissionContextAsync(c, tx, info, token);
            // Only UserStatus 0 may write. A write-permission ApiException just downgrades
            // CanWrite to false instead of ending the read.
            var canWrite = permission.UserStatus == 0;
            try { _database.RequireWritePermission(_configuration, info); }
            catch (ApiException) { canWrite = false; }
            var state = await ReadAsync(c, tx, info, table, mode, token).ConfigureAwait(false);
            // Add-ons are applied after ReadAsync, so the snapshot's own fields and version come
            // only from dk_groups columns.
            return SourceCategoryPresentation.Apply(state, addons) with { CanWrite = canWrite };
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a save, delete or rebuild in a serializable transaction and returns the refreshed
    /// state. For "rebuild", neither branch below runs, so only the buffer and path rebuild after
    /// them takes place.
    /// </summary>
    public async Task<CategoryState> MutateAsync(string table, string mode, CategoryMutation request, CancellationToken ct, string? addons = null)
    {
        RequireLicense(await _licenses.StatusAsync(ct).ConfigureAwait(false)); ValidateScope(table, mode);
        // Cheap request checks run before any database work. Ids must be "0" (meaning none or new)
        // or pass SourceGroups.ValidId, and any other operation name is rejected with 400.
        if (request.Operation is not ("save" or "delete" or "rebuild") || (request.Id != "0" && !SourceGroups.ValidId(request.Id)) || (request.ParentId != "0" && !SourceGroups.ValidId(request.ParentId))) { throw Invalid(); }
        return await _database.MutateAsync(_configuration, async (c, tx, info, token) =>
        {
            await RequireScopeAsync(c, tx, info, table, token).ConfigureAwait(false);
            var permission = await _database.GetNavigationPermissionContextAsync(c, tx, info, token);
            if (permission.UserStatus != 0) throw new ApiException(403, "application_write_role", "Bieżące konto nie ma prawa zarządzania kategoriami.");
            var before = await ReadAsync(c, tx, info, table, mode, token).ConfigureAwait(false);
            // Optimistic lock: the version read inside this transaction must equal the one the
            // client rendered. Any change to the rows or assignment counts since then returns 409
            // rather than overwriting.
            if (before.Version != request.Version) throw new ApiException(409, "categories_changed", "Kategorie lub ich przypisania zmieniły się. Odśwież drzewo przed zapisem.");
            await SourceGroups.RequireTransactionalAsync(c, tx, info, "dk_buffers", token).ConfigureAwait(false);
            // The audit snapshot is captured before any write so that the RecordAsync calls below
            // can compare against it.
            var audit = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, token: token).ConfigureAwait(false);
            var id = request.Id;
            if (request.Operation == "save")
            {
                // An update target must already be a node of this tree. A parent must also belong
                // to it, so a save cannot move a node into another category's tree.
                if (id != "0" && before.Groups.All(g => g.Id != id)) throw Missing();
                if (request.ParentId != "0" && before.Groups.All(g => g.Id != request.ParentId)) throw new ApiException(422, "categories_parent", "Rodzic nie należy do tego drzewa kategorii.");
                if (id != "0")
                {
                    // Example: with A→B→C, saving A with parent C fails because C is a descendant
                    // of A. Saving C with parent A is allowed.
                    var descendants = Descendants(before.Groups, id);
                    if (id == request.ParentId || descendants.Contains(request.ParentId)) throw new ApiException(422, "categories_cycle", "Kategoria nie może być swoim rodzicem ani dzieckiem własnej podkategorii.");
                }

                // Resolve after optimistic locking and parent validation. Add-on fields must not bypass validation even if a
                // stale or manually submitted payload contains fields outside the version-rendered schema.
                var values = ValidateValues(SourceCategoryPresentation.Apply(before, addons).Fields, request.Values);
                // For a new row, every snapshot field starts at "0" for checkbox and integer
                // editors or "" otherwise, and the validated values overwrite them. The INSERT
                // therefore never leaves a known field unset.
                if (id == "0") { var defaults = before.Fields.ToDictionary(field => field.Name, field => field.Editor is "checkbox" or "integer" ? "0" : ""); foreach (var value in values) { defaults[value.Key] = value.Value; } values = defaults; }
                await using var cmd = DatabaseSession.Command(c, tx, "");
                // Parameters @v0, @v1… are bound in the dictionary's enumeration order. The INSERT
                // below enumerates the same dictionary for column names and placeholders, so each
                // column lines up with its value.
                var assignments = new List<string>(); foreach (var value in values) { var key = "@v" + assignments.Count; assignments.Add(DatabaseSession.Identifier(value.Key) + "=" + key); BusinessDb.AddWithValue(cmd.Parameters, key, value.Value); }
                BusinessDb.AddWithValue(cmd.Parameters, "@parent", request.ParentId);
                BusinessDb.AddWithValue(cmd.Parameters, "@category", before.Category);
                if (id == "0")
                {
                    // New rows get idr from the request parent, tabela from the category and
                    // id_rec 0, which is the filter ReadAsync uses to see them. The new id comes
                    // from BusinessDb.InsertedId on the same command.
                    cmd.CommandText = "INSERT INTO dk_groups (idr,tabela,id_rec," + string.Join(',', values.Keys.Select(DatabaseSession.Identifier)) + ") VALUES (@parent,@category,0," + string.Join(',', Enumerable.Range(0, values.Count).Select(i => "@v" + i)) + ")";
                    await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false); id = BusinessDb.InsertedId(cmd).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    BusinessDb.AddWithValue(cmd.Parameters, "@id", id);
                    // The WHERE clause repeats the tree filters, so an id belonging to another
                    // category or to a row with nonzero id_rec is not touched.
                    cmd.CommandText = "UPDATE dk_groups SET idr=@parent," + string.Join(',', assignments) + " WHERE id=@id AND tabela=@category AND COALESCE(id_rec,0)=0";
                    await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                }
                // The boolean after "default" is true exactly when the request created the row.
                await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, _database.AdministrationUser, _database.AdministrationBranchId, "dk_groups", id, "default", request.Id == "0", true, token).ConfigureAwait(false);
            }
            else if (request.Operation == "delete")
            {
                // Deleting needs an existing node and explicit confirmation, because the whole
                // subtree and all its assignments go with it.
                if (id == "0" || before.Groups.All(g => g.Id != id)) throw Missing();
                if (!request.DeleteDescendants) throw new ApiException(422, "categories_delete_confirmation", "Potwierdź usunięcie kategorii wraz z podkategoriami i ich przypisaniami.");
                // The selected id is placed first, followed by its descendants in breadth-first
                // order. Example: deleting A in A→B→C gives [A, B, C].
                var deleted = Descendants(before.Groups, id).Prepend(id).ToArray();
                await using var cmd = DatabaseSession.Command(c, tx, "");
                // Each id becomes its own parameter @id0, @id1…, and the same list text is reused
                // by all three statements below.
                var ids = new List<string>(); foreach (var value in deleted) { var key = "@id" + ids.Count; ids.Add(key); BusinessDb.AddWithValue(cmd.Parameters, key, value); }
                var list = string.Join(',', ids);
                // Refuse the whole operation if the tree contains a child outside the deleted subtree, rather than deleting
                // relationships and then failing the final group delete.
                cmd.CommandText = "SELECT COUNT(*) FROM dk_groups WHERE idr IN (" + list + ") AND id NOT IN (" + list + ")";
                // Any node whose parent is in the deleted set but which is not itself in the set
                // blocks the whole delete, before anything is removed.
                if (Convert.ToInt64(await cmd.ExecuteScalarAsync(token).ConfigureAwait(false)) != 0) throw new ApiException(422, "categories_foreign_child", "Kategoria ma powiązane węzły poza tym drzewem. Usunięcie zostało zablokowane.");
                // Assignments are removed before the groups they point to.
                cmd.CommandText = "DELETE FROM dk_groups_pr WHERE idg IN (" + list + ")";
                await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                cmd.CommandText = "DELETE FROM dk_groups WHERE id IN (" + list + ")";
                await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                // One audit entry is written per deleted id, with the trailing 3 passed to each
                // RecordAsync call.
                foreach (var groupId in deleted) { await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, _database.AdministrationUser, _database.AdministrationBranchId, "dk_groups", groupId, "default", false, true, token, 3).ConfigureAwait(false); }
                // A null id leaves SelectedId empty, since the selected node no longer exists.
                id = null;
            }
            // The state is read again after the write so that RebuildAsync sees the new shape. It
            // is read once more after the rebuild so the returned version includes the rewritten
            // bufor values.
            var current = await ReadAsync(c, tx, info, table, mode, token).ConfigureAwait(false);
            await RebuildAsync(c, tx, info, current, token).ConfigureAwait(false);
            var state = await ReadAsync(c, tx, info, table, mode, token).ConfigureAwait(false); return SourceCategoryPresentation.Apply(state, addons) with { CanWrite = true, SelectedId = id };
        }, true, ct, IsolationLevel.Serializable).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks submitted values against the field list. The input must have exactly the field names:
    /// the count must match and there can be no unknown key. A null value counts as "". Returns a
    /// new dictionary in field order.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ValidateValues(IReadOnlyList<CategoryField> fields, IReadOnlyDictionary<string, string>? input)
    {
        if (input is null || input.Count != fields.Count || input.Keys.Any(k => fields.All(f => f.Name != k))) throw Invalid();
        var result = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            var value = input[field.Name] ?? "";
            // A positive MaximumLength limits the length. Fields with 0 (checkbox, integer) are
            // not length-checked here.
            if (value.Contains('\0') || (field.MaximumLength > 0 && value.Length > field.MaximumLength)) throw new ApiException(422, "categories_value", "Pole „" + field.Caption + "” ma niepoprawną długość lub zawiera znak NUL.");
            // Integers must round-trip exactly: "-3" passes, while "07" or "+5" fail because 7 and
            // 5 print differently. Checkboxes accept only "0" or "1".
            if ((field.Editor == "checkbox" && value is not ("0" or "1")) || (field.Editor == "integer" && (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) || n.ToString(CultureInfo.InvariantCulture) != value))) throw Invalid();
            result.Add(field.Name, value);
        }
        // When no nazwa field is present, GetValueOrDefault yields null, so the name check also
        // fails.
        if (string.IsNullOrWhiteSpace(result.GetValueOrDefault("nazwa"))) throw new ApiException(422, "categories_name", "Nazwa kategorii nie może być pusta.");
        return result;
    }

    /// <summary>
    /// Breadth-first walk from id over ParentId links. It returns every descendant, excluding id
    /// itself. Example: A→B, A→C, B→D gives [B, C, D].
    /// </summary>
    public static IReadOnlyList<string> Descendants(IReadOnlyList<CategoryNode> groups, string id)
    {
        var result = new List<string>(); var queue = new Queue<string>(); queue.Enqueue(id); var seen = new HashSet<string> { id };
        while (queue.TryDequeue(out var parent))
        {
            foreach (var child in groups.Where(g => g.ParentId == parent))
            {
                // A cyclic stored tree must not allow a selected id to delete unrelated groups that happen to point back at it.
                if (!seen.Add(child.Id) || seen.Count > 1000) throw new ApiException(422, "groups_tree_cycle", "Drzewo kategorii zawiera cykl.");
                result.Add(child.Id); queue.Enqueue(child.Id);
            }
        }
        return result;
    }

    /// <summary>
    /// The record table and the three category tables must be allowed for the session. The record
    /// table must also exist as a BASE TABLE in the connection's database, so views or missing
    /// tables get 422.
    /// </summary>
    private async Task RequireScopeAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, string table, CancellationToken ct)
    {
        foreach (var name in new[] { table, "dk_groups", "dk_groups_pr", "dk_buffers" }) await _database.RequireTableAllowedAsync(name, ct).ConfigureAwait(false);
        await using var cmd = DatabaseSession.Command(c, tx, "SELECT TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table");
        BusinessDb.AddWithValue(cmd.Parameters, "@db", info.Database); BusinessDb.AddWithValue(cmd.Parameters, "@table", table);
        if (Convert.ToString(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) != "BASE TABLE") throw new ApiException(422, "categories_scope", "Kategorie wymagają istniejącej tabeli rekordów.");
    }

    /// <summary>
    /// Builds the snapshot for one category: the editable fields that dk_groups actually has, the
    /// nodes with paths and assignment counts, and a SHA-256 hex digest of the raw data.
    /// </summary>
    private async Task<CategoryState> ReadAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, string table, string mode, CancellationToken ct)
    {
        var category = await SourceGroups.CategoryAsync(c, tx, info, mode, table, ct).ConfigureAwait(false);

        await SourceGroups.RequireCategoryTableAsync(c, tx, info, _database, category, table, ct).ConfigureAwait(false);
        var schema = await ColumnsAsync(c, tx, info, "dk_groups", ct).ConfigureAwait(false);
        // These columns are required whether or not they are edited, because the queries below
        // filter, order and rebuild on them.
        if (new[] { "id", "idr", "tabela", "nazwa", "id_rec", "kolejnosc", "bufor" }.Any(k => !schema.ContainsKey(k))) throw Schema();
        // A text limit is the smaller of the defined length and the column's character length. A
        // column reporting 0 keeps the defined length. Example: nazwa 150 on a 100-character
        // column becomes 100. Fields with limit 0 stay 0.
        var fields = Definitions.Where(f => schema.ContainsKey(f.Name)).Select(f => f with { MaximumLength = f.MaximumLength > 0 ? (int)Math.Min(f.MaximumLength, schema[f.Name] > 0 ? schema[f.Name] : f.MaximumLength) : 0 }).ToArray();
        // LIMIT 1001 fetches one row past the cap, so an oversized tree is reported below instead
        // of being silently cut to 1000 rows.
        var rows = new List<Dictionary<string, string?>>(); await using var cmd = DatabaseSession.Command(c, tx, "SELECT id,idr,bufor," + string.Join(',', fields.Select(f => DatabaseSession.Identifier(f.Name))) + " FROM dk_groups WHERE tabela=@category AND COALESCE(id_rec,0)=0 ORDER BY kolejnosc,nazwa,id LIMIT 1001");
        BusinessDb.AddWithValue(cmd.Parameters, "@category", category);
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false)) while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            if (rows.Count >= 1000) throw new ApiException(422, "groups_limit", "Drzewo przekracza limit 1000 kategorii.");
            // Columns are stored by name as text, with NULL kept as null. Any value over 65535
            // characters is treated as an unsupported schema.
            var row = new Dictionary<string, string?>(); for (var i = 0; i < r.FieldCount; i++) { var value = r.IsDBNull(i) ? null : SqlTextValue.Value(r.GetValue(i), "pole " + r.GetName(i) + " podczas odczytu kategorii dk_groups", "database_text_encoding"); if (value?.Length > 65535) throw Schema(); row.Add(r.GetName(i), value); }
            rows.Add(row);
        }
        var paths = SourceGroups.Paths(rows.Select(r => (r["id"] ?? "", r["idr"] ?? "0", r["nazwa"] ?? "")).ToArray()).ToDictionary(g => g.Id);
        // The LEFT JOIN plus GROUP BY gives every node a row, so a group with no assignments
        // counts 0.
        var counts = new Dictionary<string, long>(); await using var count = DatabaseSession.Command(c, tx, "SELECT g.id,COUNT(p.id) FROM dk_groups g LEFT JOIN dk_groups_pr p ON p.idg=g.id WHERE g.tabela=@category AND COALESCE(g.id_rec,0)=0 GROUP BY g.id ORDER BY g.id");
        BusinessDb.AddWithValue(count.Parameters, "@category", category);
        await using (var r = await count.ExecuteReaderAsync(ct).ConfigureAwait(false)) while (await r.ReadAsync(ct).ConfigureAwait(false)) counts.Add(Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture)!, r.GetInt64(1));
        var tree = rows.Select(r => new CategoryNode(r["id"]!, r["idr"] ?? "0", r["nazwa"] ?? "", paths[r["id"]!].Path, fields.ToDictionary(f => f.Name, f => r[f.Name]), counts.GetValueOrDefault(r["id"]!))).ToArray();
        // The hash covers the category, the ordered rows (including bufor) and the counts.
        // Editing, reparenting, reassigning or rebuilding therefore changes it.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { category, rows, counts }))));
        return new CategoryState(table, mode, category, digest, false, fields, tree);
    }

    /// <summary>
    /// Rewrites each node's bufor and the sciezka of its assignments from the given snapshot only.
    /// It then replaces the category's type 5 and 6 dk_buffers entries with one fresh stamp and,
    /// for shop categories, queues a cache clear.
    /// </summary>
    private async Task RebuildAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CategoryState state, CancellationToken ct)
    {
        var bufferSchema = await ColumnsAsync(c, tx, info, "dk_buffers", ct).ConfigureAwait(false);
        if (new[] { "id", "typ", "param", "nazwa" }.Any(k => !bufferSchema.ContainsKey(k))) throw Schema();
        // Delphi's RekGrupyOtw mutates its owned snapshot in three steps: descendant buffers, then
        // descendant paths, and finally the exact drawer buffer and any category-specific scale/web
        // signal. The already re-read state is therefore our snapshot; do not sweep the entire table,
        // and do not touch relationships belonging to another category.
        string Buffer(string id) => id + ";" + string.Concat(state.Groups.Where(g => g.ParentId == id).Select(g => Buffer(g.Id)));
        foreach (var group in state.Groups)
        {
            // The leading ";" makes the stored value ";A;B;D;C;", so every id in it is enclosed by
            // semicolons.
            var buffer = ";" + Buffer(group.Id);
            await using var cmd = DatabaseSession.Command(c, tx, "UPDATE dk_groups SET bufor=@buffer WHERE id=@id AND tabela=@category");
            BusinessDb.AddWithValue(cmd.Parameters, "@buffer", buffer); BusinessDb.AddWithValue(cmd.Parameters, "@id", group.Id); BusinessDb.AddWithValue(cmd.Parameters, "@category", state.Category);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // The second statement on the same command reuses the @id already bound for this
            // group.
            cmd.CommandText = "UPDATE dk_groups_pr SET sciezka=@path WHERE idg=@id"; BusinessDb.AddWithValue(cmd.Parameters, "@path", group.Path); await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        await using var bufferCommand = DatabaseSession.Command(c, tx, "SELECT MAX(CAST(nazwa AS UNSIGNED)) FROM dk_buffers WHERE typ=6 AND param=@category");
        BusinessDb.AddWithValue(bufferCommand.Parameters, "@category", state.Category);
        var max = await bufferCommand.ExecuteScalarAsync(ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A monotonic fallback keeps a fast update distinct from the other legacy notification stamps.
        var stamp = Math.Max(now, max is null || max is DBNull ? 0 : checked(Convert.ToInt64(max) + 1));
        bufferCommand.CommandText = "DELETE FROM dk_buffers WHERE typ IN (5,6) AND param=@category";
        await bufferCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        var values = new Dictionary<string, object?> { ["typ"] = 6, ["param"] = state.Category, ["nazwa"] = stamp.ToString(CultureInfo.InvariantCulture) };
        if (bufferSchema.ContainsKey("add_id_users")) values["add_id_users"] = _database.AdministrationUser.Id;
        if (bufferSchema.ContainsKey("add_time")) values["add_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The old @category binding is dropped so that only the @v parameters match the INSERT
        // built next.
        bufferCommand.Parameters.Clear();
        var bufferNames = new List<string>();
        foreach (var value in values.Values) { var p = "@v" + bufferNames.Count; bufferNames.Add(p); BusinessDb.AddWithValue(bufferCommand.Parameters, p, value); }
        // Column names and placeholders both follow the dictionary's insertion order, so optional
        // audit columns are added only when dk_buffers has them.
        bufferCommand.CommandText = "INSERT INTO dk_buffers (" + string.Join(',', values.Keys.Select(DatabaseSession.Identifier)) + ") VALUES (" + string.Join(',', bufferNames) + ")";
        await bufferCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        if (state.Category is "dk_sklepy_cms" or "dk_sklepy_pr" or "dk_magazyn")
        {
            var queue = await ColumnsAsync(c, tx, info, "dk_sklepy_crn", ct).ConfigureAwait(false);
            // An empty column map means dk_sklepy_crn does not exist in this database, and the
            // queue step is skipped. If the table exists, it must have the three columns used.
            if (queue.Count > 0)
            {
                if (new[] { "dt", "cmd", "p1" }.Any(k => !queue.ContainsKey(k))) throw Schema();
                await _database.RequireTableAllowedAsync("dk_sklepy_crn", ct).ConfigureAwait(false);
                await SourceGroups.RequireTransactionalAsync(c, tx, info, "dk_sklepy_crn", ct).ConfigureAwait(false);
                await using var cmd = DatabaseSession.Command(c, tx, "INSERT INTO dk_sklepy_crn(dt,cmd,p1) VALUES(0,'deletebuffer',@p)");
                // dk_sklepy_cms gets "topmenu". The other two categories get "kategorie".
                BusinessDb.AddWithValue(cmd.Parameters, "@p", state.Category == "dk_sklepy_cms" ? "topmenu" : "kategorie");
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Maps each column of a table in the connection's database to its character length, with 0 for
    /// non-character types. Returns an empty map when the table is absent.
    /// </summary>
    private static async Task<Dictionary<string, long>> ColumnsAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, string table, CancellationToken ct)
    {
        var result = new Dictionary<string, long>();
        await using var cmd = DatabaseSession.Command(c, tx, "SELECT COLUMN_NAME,COALESCE(CHARACTER_MAXIMUM_LENGTH,0) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table");
        BusinessDb.AddWithValue(cmd.Parameters, "@db", info.Database); BusinessDb.AddWithValue(cmd.Parameters, "@table", table);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) result.Add(r.GetString(0), Convert.ToInt64(r.GetValue(1)));
        return result;
    }

    /// <summary>
    /// The program selection, if any, is checked before the license flag.
    /// </summary>
    private void RequireLicense(LicenseStatus license)
    {
        _programs?.RequireSelected();
        if (!license.CanUse) throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
    }

    /// <summary>
    /// The table must be a valid identifier with a mode that SourceGroups supports. It may not be
    /// one of the category tables themselves.
    /// </summary>
    private static void ValidateScope(string table, string mode)
    { if (!FormCatalog.ValidIdentifier(table) || !SourceGroups.SupportedMode(mode, table) || table is "dk_groups" or "dk_groups_pr" or "dk_buffers") throw Invalid(); }

    private static ApiException Missing() =>
        new(404, "category_missing", "Kategoria nie istnieje w tym drzewie.");

    private static ApiException Invalid() => new(400, "categories_invalid", "Niepoprawna operacja lub wartości kategorii.");
    /// <summary>
    /// Raised for unsupported category or buffer structures. Callers throw it before writing when
    /// required columns are missing.
    /// </summary>
    private static ApiException Schema() => new(422, "categories_schema", "Baza nie zawiera obsługiwanej struktury kategorii lub buforów. Nie zmieniono jej struktury.");
}
