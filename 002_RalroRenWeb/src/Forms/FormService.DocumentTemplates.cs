/*
 * Serves one form's document-template panel, covering listing, download, ODT generation for the
 * current record, save and delete against the dk_templates table, all on the caller's connection
 * and transaction. Each request first checks form scope, table access and that the form exposes a
 * matching visible, supported "templates" action, then confirms the current record exists and
 * dk_templates has its required columns. Reads of one template compare a revision expression with
 * the client's revision. Writes also need a transactional table engine, and an audit entry follows
 * the change.
 */
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns an anonymous object whose shape depends on the operation: a page of templates, a
    /// file payload, or a deleted or saved flag. Any rejected check ends in an ApiException with an
    /// HTTP status.
    /// </summary>
    private async Task<object> DocumentTemplatesAsync(MySqlConnection connection, MySqlTransaction transaction,
        DatabaseInfo info, FormSessionScope scope, FormRequest request, CancellationToken token)
    {
        var operation = DocumentRequest(request);
        // Only save and delete count as writes; they need the edit right computed below and lock
        // the template row.
        var write = operation is "save" or "delete";
        await access.RequireFormScopeAsync(connection, transaction, info, scope.Module, scope.Key, scope.Id,
            scope.Scope, token);
        await access.RequireTableAllowedAsync(scope.Plan.Form.Table, token);
        var layout = new LegacyFormLayoutCatalog(layouts).Get(scope.Module, scope.Key);
        // The permission context is copied with the lease's current field values, so layout
        // conditions are judged against the values the user is editing.
        var permissions = await access.GetNavigationPermissionContextAsync(connection, transaction,
            info, token, LegacyFormLayoutService.RequiredConditions(layout), scope.Plan.Form.Table) with
            { FieldValues = scope.Lease.Context.Values };
        var resolvedLayout = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(layouts),
            access, publications).Resolve(layout, scope.License, permissions);
        // SingleOrDefault throws if two visible, supported template actions share the same source
        // identity; none gives a 404.
        var template = resolvedLayout.Actions.SingleOrDefault(a => a.SourceIdentity == request.SourceIdentity
            && a.Kind == "templates" && !a.Hidden && a.Supported)
            ?? throw new ApiException(404, "document_template_object",
                "Formularz nie udostępnia tego obiektu Szablony.");
        // The form's own record must exist even for list, because generation and the layout checks
        // refer to it.
        var record = await ReadRecord(connection, transaction, info.Database, scope.Plan.Form.Table,
            scope.Id, false, token) ?? throw new ApiException(404, "record_missing", "Rekord nie istnieje.");
        await access.RequireTableAllowedAsync("dk_templates", token);
        var columns = await Columns(connection, transaction, info.Database, "dk_templates", token);
        var names = columns.Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Checked case-insensitively. Optional columns such as row_status, tresc_html and the
        // stamp columns are used only when present.
        if (!new[] { "id", "nazwa", "kategoria", "identyfikator", "tabela", "status", "tresc" }.All(names.Contains))
            throw new ApiException(422, "document_template_schema",
                "Brakuje tabeli dk_templates lub jej wymaganych pól. Nie zmieniono struktury bazy.");
        var db = DatabaseSession.Identifier(info.Database) + ".`dk_templates`";
        // Revision is a SQL expression over the listed content columns. Reads select it and
        // compare it with request.Revision to detect concurrent edits.
        var revision = BusinessDb.RevisionExpression(connection, TemplateRevision, "id", "nazwa", "identyfikator",
            "kategoria", "status", "tabela", "tresc");
        // When row_status exists, rows with a non-zero value are treated as removed by every read
        // below; a NULL counts as 0.
        var rowStatus = names.Contains("row_status") ? " AND IFNULL(row_status,0)=0" : "";
        // Despite its name, this flag is the edit right, also returned as can_edit. A missing
        // Enabled host value counts as enabled, because only "false" or "0" block editing.
        var deleted = WriteAllowed(info)
            && permissions.UserStatus == 0
            && scope.Lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is not ("false" or "0");
        if (write && !deleted)
            throw new ApiException(403, "document_template_readonly",
                "Nie masz prawa zmiany szablonów w tym formularzu.");
        if (operation == "list")
        {
            // Form fields marked as data sources are added first. Legend entries from template
            // queries then replace labels with the same name in any letter case, e.g. legend
            // "numer" overrides field "Numer".
            var variableLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in scope.Plan.Form.Fields.Where(field => field.DataSource))
                variableLabels[field.Name] = field.Caption;
            foreach (var query in ReadTemplateQueries(template.Attributes))
                foreach (var field in query.Legend)
                    variableLabels[field.Key] = field.Value;
            var variables = variableLabels
                .Select(field => new { name = field.Key, label = field.Value, value = $"{{{field.Key}}}" })
                .ToArray();
            var rows = new List<dynamic>();
            // Matching on tabela uses BINARY, so it is case- and byte-exact. An empty search skips
            // the LIKE filter. One row more than the page size is fetched to learn whether another
            // page exists.
            await using (var command = DatabaseSession.Command(connection, transaction,
                $"""
                SELECT CAST(id AS CHAR),COALESCE(nazwa,''),COALESCE(kategoria,''),COALESCE(identyfikator,''),{revision}
                FROM {db} WHERE BINARY tabela=BINARY @table{rowStatus}
                AND (@search='' OR nazwa LIKE @pattern OR identyfikator LIKE @pattern)
                ORDER BY id DESC LIMIT 51 OFFSET @offset
                """))
            {
                BusinessDb.AddWithValue(command.Parameters, "@table", scope.Plan.Form.Table);
                BusinessDb.AddWithValue(command.Parameters, "@search", request.Search);
                BusinessDb.AddWithValue(command.Parameters, "@pattern", "%" + request.Search + "%");
                BusinessDb.AddWithValue(command.Parameters, "@offset", request.Offset);
                await using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                    rows.Add(new
                    {
                        id = reader.GetString(0), name = SqlTextValue.Read(reader, 1),
                        category = SqlTextValue.Read(reader, 2),
                        identifier = SqlTextValue.Read(reader, 3),
                        revision = BusinessDb.ReadRevision(connection, reader, 4)
                    });
            }
            // If 51 rows come back, more is true and the 51st row is dropped, so at most 50 are
            // ever returned.
            var more = rows.Count > 50;
            if (more) rows.RemoveAt(50);
            return new { templates = rows, more, can_edit = deleted, variables };
        }
        if (request.TemplateId is not null) ValidateId(request.TemplateId, false);
        string? name = null, category = null, fileName = null;
        byte[]? original = null;
        var status = 0;
        // Loading an existing template applies to download, generate, save and delete. For writes,
        // FOR UPDATE locks the row until the transaction ends.
        if (request.TemplateId is not null)
        {
            await using var command = DatabaseSession.Command(connection, transaction, $"""
                SELECT nazwa,kategoria,identyfikator,status,CASE WHEN OCTET_LENGTH(tresc)<=12000000 THEN tresc ELSE NULL END,{revision}
                FROM {db} WHERE id=@id AND BINARY tabela=BINARY @table{rowStatus}
                """ + (write ? " FOR UPDATE" : ""));
            BusinessDb.AddWithValue(command.Parameters, "@id", request.TemplateId);
            BusinessDb.AddWithValue(command.Parameters, "@table", scope.Plan.Form.Table);
            await using var reader = await command.ExecuteReaderAsync(token);
            if (!await reader.ReadAsync(token))
                throw new ApiException(404, "document_template_missing", "Nie znaleziono szablonu tego modułu.");
            name = reader.IsDBNull(0) ? "" : SqlTextValue.Read(reader, 0);
            category = reader.IsDBNull(1) ? "" : SqlTextValue.Read(reader, 1);
            fileName = reader.IsDBNull(2) ? "" : SqlTextValue.Read(reader, 2);
            status = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3));
            if (reader.IsDBNull(4))
                throw new ApiException(422, "document_template_file",
                    "Szablon nie zawiera pliku ODT lub przekracza limit 8 MiB.");
            // The content column may arrive as bytes or as text; text is turned into its UTF-8
            // bytes.
            original = reader.GetValue(4) is byte[] existing ? existing : Encoding.UTF8.GetBytes(reader.GetString(4));
            var actualRevision = BusinessDb.ReadRevision(connection, reader, 5);
            // A stale client revision gives 409, so the client must reload the list before
            // retrying.
            if (actualRevision != request.Revision)
                throw new ApiException(409, "document_template_changed",
                    "Szablon zmienił się. Odśwież listę przed wykonaniem operacji.");
        }
        else if (operation != "save")
            throw new ApiException(400, "document_template_id", "Wybierz szablon dokumentu.");
        if (operation is "download" or "generate")
        {
            await access.RequireApplicationPrintAsync(connection, transaction, info, token);
            // The file is read again through the applied-template path using the same id and
            // revision expression, then checked as a valid ODT before use.
            var source = await ReadAppliedTemplateAsync(connection, transaction, info.Database, scope.Plan.Form.Table,
                scope.Id, request.TemplateId!, revision, token);
            RecordOdtTemplate.Validate(source);
            if (operation == "generate")
            {
                // Scripts run against the cloned context rather than the lease context itself.
                var context = FormSessions.Clone(scope.Lease.Context);
                var database = new PascalDatabaseHost(connection, transaction, info, context, token: token);
                InvoiceFormPascalHost? host = null;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Default data source is the current record of the form's table; a fontemplate
                // hook may replace it.
                var select = $"SELECT * FROM `{scope.Plan.Form.Table}` WHERE id={scope.Id}";
                // Every script that declares fontemplate is run in order. A non-blank result
                // replaces the SELECT, so the last non-blank one wins.
                foreach (var variable in scope.Lease.Plan.ReloadSources().Scripts)
                {
                    var prepared = variable.Script.ForHooks("fontemplate");
                    if (!prepared.HookSignatures.TryGetValue("fontemplate", out var hook)) continue;
                    // The hook must take exactly two string parameters passed by value; they
                    // receive the table name and the record id.
                    if (hook.ArgumentCount != 2 || hook.Parameters.Any(p => p.ByReference
                        || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
                        throw new ApiException(422, "document_template_hook",
                            "fontemplate wymaga dwóch tekstowych argumentów: tabela, id.");
                    if (!prepared.Analysis.IsSupported)
                        throw new PascalRuntimeException(prepared.Analysis.Diagnostics);
                    // The Pascal host is created once and reused for later scripts. Setup plans
                    // are rejected, and native-record plans attach by source while others attach
                    // normally.
                    host ??= (scope.Lease.Plan.NativeSetup
                        ? throw new ApiException(422, "document_template_hook",
                            "fontemplate ustawień systemowych wymaga osobnego adaptera odczytu.")
                        : scope.Lease.Plan.NativeRecord
                            ? InvoiceFormPascalHost.AttachSource(context, connection, transaction, info, scope.Plan.Form,
                                scope.Lease.Plan.Source, token: token, license: scope.License, publication: pascalPublications)
                            : InvoiceFormPascalHost.Attach(context, connection, transaction, info, scope.Plan.Form,
                                scope.Lease.Plan.Source, token: token, license: scope.License, publication: pascalPublications));
                    host.Buffers = access.SourceBuffers;
                    // After a host exists, queries run through its database rather than the plain
                    // host created above.
                    database = host.Database;
                    var select2 = prepared.Execute("fontemplate", context, scope.Plan.Form.Table, scope.Id).Result;
                    if (!string.IsNullOrWhiteSpace(select2)) select = select2;
                }
                ReadTemplateValues(database.Query(select, maximum: 2), values);
                foreach (var query in ReadTemplateQueries(template.Attributes))
                {
                    // The :id: token becomes a bound parameter set to the current record id. Any
                    // other placeholder the pattern still finds is rejected, because only :id: is
                    // supported.
                    var sql = query.Sql.Replace(":id:", "@template_record", StringComparison.OrdinalIgnoreCase);
                    if (TemplateQueryVariable.IsMatch(sql))
                        throw new ApiException(422, "document_template_query",
                            $"{query.Attribute} obsługuje parametr :id: bieżącego rekordu.");
                    database.ValidateReadDependencies(sql);
                    ReadTemplateValues(database.QueryParameters(sql,
                        2, parameters: ("@template_record", scope.Id)), values, query);
                }
                // Values gathered from the main query and every template query are merged into the
                // ODT; the current local time is passed along for generation.
                source = RecordOdtTemplate.Generate(source, values, DateTime.Now);
            }
            return new
            {
                file_name = SafeDocumentName(name ?? fileName ?? "Dokument"),
                content_base64 = Convert.ToBase64String(source),
                mime_type = "application/vnd.oasis.opendocument.text"
            };
        }
        // Saves and deletes need a transactional engine for dk_templates, so a failing write can
        // roll back together with its audit record.
        await using (var engine = DatabaseSession.Command(connection, transaction,
            "SELECT ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_templates'"))
        {
            BusinessDb.AddWithValue(engine.Parameters, "@db", info.Database);
            if (!BusinessDb.IsTransactionalTable(Convert.ToString(await engine.ExecuteScalarAsync(token))))
                throw new ApiException(422, "document_template_engine",
                    "Zapis szablonów wymaga dk_templates z silnikiem InnoDB. Nie zmieniono tabeli ani danych.");
        }
        // Audit capability is captured before the change and passed to the audit call after it.
        var auditCapabilityMismatch = await LegacyRecordAudit.CaptureAsync(connection, transaction,
            info.Database, false, token);
        if (operation == "delete")
        {
            // With row_status the template is soft-deleted by setting it to 1, which the reads
            // above then hide; without it the row is removed.
            await using var command = DatabaseSession.Command(connection, transaction, names.Contains("row_status")
                ? $"UPDATE {db} SET row_status=1 WHERE id=@id AND BINARY tabela=BINARY @table"
                : $"DELETE FROM {db} WHERE id=@id AND BINARY tabela=BINARY @table");
            BusinessDb.AddWithValue(command.Parameters, "@id", request.TemplateId);
            BusinessDb.AddWithValue(command.Parameters, "@table", scope.Plan.Form.Table);
            await command.ExecuteNonQueryAsync(token);
            await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, auditCapabilityMismatch,
                access.AdministrationUser, scope.Scope.BranchId, "dk_templates", request.TemplateId, "szablon1", token: token);
            return new { deleted = true };
        }
        // Request values take priority over stored ones. A new template without a name trims to ""
        // and fails the length check.
        var normalizedName = (request.Name ?? name ?? "").Trim();
        var normalizedCategory = (request.Category ?? category ?? "").Trim();
        if (normalizedName.Length is < 1 or > 255 || normalizedCategory.Length > 150)
            throw new ApiException(422, "document_template_name",
                "Podaj nazwę szablonu do 255 znaków i kategorię do 150 znaków.");
        byte[]? content = null;
        string? fileNameValue = fileName;
        if (request.ContentBase64 is not null)
        {
            // The encoded length is capped before decoding, so an oversized upload is rejected
            // without being decoded.
            if (request.ContentBase64.Length > 12_000_000)
                throw new ApiException(413, "document_template_file", "Plik ODT może mieć najwyżej 8 MiB.");
            try { content = Convert.FromBase64String(request.ContentBase64); }
            catch (FormatException) { throw new ApiException(422, "document_template_file", "Niepoprawny plik ODT."); }
            RecordOdtTemplate.Validate(content);
            fileNameValue = request.FileName;
            // The file name must be a bare name with no directory part or control characters, at
            // most 150 characters, and end in .odt in any letter case.
            if (fileNameValue is null || fileNameValue.Length > 150 || fileNameValue.Any(char.IsControl)
                || Path.GetFileName(fileNameValue) != fileNameValue
                || !fileNameValue.EndsWith(".odt", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "document_template_file", "Wybierz nazwę pliku z rozszerzeniem .odt.");
        }
        // A new template needs a file; an update may change only its name or category and keep the
        // stored file.
        if (request.TemplateId is null && content is null)
            throw new ApiException(422, "document_template_file", "Wybierz plik ODT dla nowego szablonu.");
        var values2 = new Dictionary<string, object?>
        {
            ["nazwa"] = normalizedName,
            ["kategoria"] = normalizedCategory,
            ["identyfikator"] = fileNameValue,
            ["tabela"] = scope.Plan.Form.Table
        };
        if (content is not null)
        {
            // Content is stored base64-encoded, and status is set to 1 whenever a new file is
            // uploaded.
            values2["tresc"] = Convert.ToBase64String(content);
            values2["status"] = 1;
        }
        if (request.TemplateId is null && names.Contains("tresc_html")) values2["tresc_html"] = "";
        // Inserts stamp both creation and modification columns, updates only modification columns,
        // and each is set only if the column exists. The user columns get the user id. Integer
        // time columns get Unix seconds and other time columns get a DateTime.
        foreach (var stamp in (request.TemplateId is null
            ? new[] { "modyf_time", "modyf_id_users", "add_time", "add_id_users" }
            : new[] { "modyf_time", "modyf_id_users" }))
            if (names.Contains(stamp))
                values2[stamp] = stamp.EndsWith("users", StringComparison.Ordinal)
                    ? scope.Scope.UserId
                    : columns.Single(col => col.Name == stamp).Type.Contains("int", StringComparison.OrdinalIgnoreCase)
                        ? DateTimeOffset.Now.ToUnixTimeSeconds() : DateTime.Now;
        // Column names and @vN parameters both come from enumerating values2 in the same order
        // with no change in between, so @v0 always binds the first key.
        await using var save = DatabaseSession.Command(connection, transaction, request.TemplateId is null
            ? $"INSERT INTO {db} ({string.Join(',', values2.Keys.Select(DatabaseSession.Identifier))}) VALUES ({string.Join(',', values2.Keys.Select((_, i) => "@v" + i))})"
            : $"UPDATE {db} SET {string.Join(',', values2.Keys.Select((field, i) => $"{DatabaseSession.Identifier(field)}=@v{i}"))} WHERE id=@id AND BINARY tabela=BINARY @table");
        var index = 0;
        foreach (var item in values2) BusinessDb.AddWithValue(save.Parameters, "@v" + index++, item.Value ?? DBNull.Value);
        // @id and @table are always added; the INSERT text does not refer to them.
        BusinessDb.AddWithValue(save.Parameters, "@id", request.TemplateId);
        BusinessDb.AddWithValue(save.Parameters, "@table", scope.Plan.Form.Table);
        await save.ExecuteNonQueryAsync(token);
        // For inserts, the id is the value the database generated, written in invariant culture so
        // the digits carry no locale formatting.
        var id = request.TemplateId ?? BusinessDb.InsertedId(save).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The audit call receives a flag telling it whether this save inserted a new template.
        await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, auditCapabilityMismatch,
            access.AdministrationUser, scope.Scope.BranchId, "dk_templates", id, "szablon1",
            request.TemplateId is null, token: token);
        return new { template_id = id, saved = true };
    }
}
