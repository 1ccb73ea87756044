/*
 * Authorizes and reads data for form helpers on one database session: the currency rate-history
 * view, dictionary options drawn from a form's source query, script permission checks, and
 * source-driven photo collectors for galleries and attachments. Each internal entry point runs its
 * work inside the session's ReadAsync, QueryAsync or MutateAsync callback, so checks and reads
 * share one connection and transaction. ReadSavedPhotoCollector hashes the resolved collector
 * settings into an HMAC token that is handed to the client. The upload calls resolve the collector
 * again inside their write transaction and refuse the batch with a 409 when the fresh token
 * differs from the one sent back.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns the range built from the submitted values and today, plus a flag that is true only
    /// when the user's status is 0 and the user option opc_zdruk_listy is not "1". Failures map to
    /// 422 (wrong form or parent link), 404 (record gone), 409 (version changed) and 403
    /// (navigation conditions reject).
    /// </summary>
    internal Task<NbpHistoryAuthorization> AuthorizeNbpHistoryAsync(
        FormSessionScope scope,
        string? expectedVersion,
        IReadOnlyDictionary<string, string> values,
        LegacyFormShowTable source,
        IReadOnlyList<NavigationCondition> conditions,
        LicenseStatus license,
        DateOnly today,
        bool printing,
        CancellationToken ct,
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task>? authorizeParent = null)
        // Historia NBP działa tylko dla definicji walut; każdy parametr przeglądarki jest powtórnie walidowany i podporządkowany zwykłym filtrom tabeli.
        => ReadAsync(async (connection, transaction, info, token) =>
        {
            // The form key must be exactly dk_waluty:default, and the link recomputed from the
            // source's query attributes and columns must equal the link the source declares;
            // either mismatch is a 422 before any access check runs.
            if (scope.FormKey != "dk_waluty:default" ||
                NbpCurrencyHistory.TryLink("dk_waluty", source.QueryAttributes, source.Columns)
                    != source.ParentLink)
                throw new ApiException(422, "nbp_source",
                    "Historia NBP wymaga właściwego formularza waluty.");
            // Scope checks come first, then the optional caller-supplied parent check, then the
            // table read and allow-list checks, all on the same connection and transaction.
            await RequireFormScopeAsync(connection, transaction, info,
                scope.Module, scope.FormKey, scope.RecordId, scope, token);
            if (authorizeParent is not null)
                await authorizeParent(connection, transaction, info, token);
            RequireTableReadAccess("dk_waluty");
            await RequireTableAllowedAsync("dk_waluty", token, verified: true);
            // A RecordId of "0" skips the row load and version check; any other id is parsed as a
            // long with the invariant culture before it is bound.
            if (scope.RecordId != "0")
            {
                await using var row = Command(connection, transaction,
                    $"SELECT * FROM {Qualified(info.Database, "dk_waluty")} WHERE id=@id LIMIT 1");
                BusinessDb.AddWithValue(row.Parameters, "@id",
                    long.Parse(scope.RecordId, CultureInfo.InvariantCulture));
                await using var reader = await row.ExecuteReaderAsync(token);
                if (!await reader.ReadAsync(token))
                    throw new ApiException(404, "child_parent_missing",
                        "Rekord waluty już nie istnieje.");
                // Every column is copied as stored text so FormService.StoredVersion can derive
                // the version from the whole row; a null expectedVersion skips the comparison.
                var stored = new Dictionary<string, string>();
                for (var i = 0; i < reader.FieldCount; i++)
                    stored[reader.GetName(i)] = FormService.StoredValue(reader, i);
                if (expectedVersion is not null
                    && FormService.StoredVersion(stored) != expectedVersion)
                    throw new ApiException(409, "child_parent_changed",
                        "Waluta zmieniła się od otwarcia. Wczytaj formularz ponownie.");
            }
            // The permission context is built for dk_waluty and then given the values the browser
            // sent, so the navigation conditions below are judged with those field values.
            var permissions = await GetNavigationPermissionContextAsync(
                connection, transaction, info, token, conditions, "dk_waluty") with
            {
                CurrentTable = "dk_waluty",
                FieldValues = values
            };
            // Kolejność diagnostyczna musi odpowiadać Galveno: najpierw capability kierowane przez odczytane schema_info.
            LegacyChildTableService.ValidateSchemaConditions(conditions,
                permissions.ExistingTables?.ToArray() ?? []);
            // A non-null rejection text is returned to the client as the 403 message.
            string? rejection = NavigationConditions.Rejection(
                conditions, license, permissions);
            if (rejection != null)
                throw new ApiException(403, "child_table_hidden", rejection);
            // Printing adds an application-level print right on top of the view checks.
            if (printing)
                await RequireApplicationPrintAsync(connection, transaction, info, token);
            return new NbpHistoryAuthorization(
                NbpHistoryRange.From(values, today),
                permissions.UserStatus == 0
                && permissions.UserOptions?.GetValueOrDefault("opc_zdruk_listy") != "1");
        }, ct);

    /// <summary>
    /// Runs a field's published source query and turns its rows into choices, reading at most limit
    /// plus one rows so truncation can be reported. Example: limit 50 sends LIMIT 51; when a 51st
    /// row arrives, choices already holds 50, so more becomes true and the loop stops. With
    /// validateOnly the limit is 0, so no rows come back, but the column checks still run on the
    /// result's metadata. requestedValues restricts the result to those ids.
    /// </summary>
    private async Task<LegacyFieldOptionSnapshot> ReadSourceFieldOptionsAsync(
        DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        LegacyFieldOptionsDefinition definition, LegacyFieldOptionSource source,
        int limit, bool validateOnly, CancellationToken ct,
        PascalExecutionContext? parent, IReadOnlyList<string>? requestedValues = null)
    {
        // SourceReadTableQuery zawiera aliasy i JOIN-y każdej analizowanej
        // technologii, więc ocena uprawnień musi obejmować cały graf odczytu.
        foreach (var table in source.ReadQuery.Tables)
            await RequireTableAllowedAsync(table, ct,
                source.ReadQuery.PrimaryTables.Contains(table));
        // Options need a signed-in application session, because the user's role and branch feed
        // the query context.
        var login = _applicationSession
            ?? throw new ApiException(401, "field_options_login_required",
                "Zaloguj się do aplikacji, aby odczytać słownik formularza.");
        // Without a parent form context, a source that depends on other field values cannot be
        // bound, so it is refused.
        if (parent is null && source.Dependencies.Count > 0)
            throw new ApiException(422, "field_options_context",
                "Opcje tego pola wymagają bieżącej sesji formularza.");
        // Keys are compared ignoring case; login_status is written after the copy, so it replaces
        // any form value of the same name, and a missing role becomes -1.
        var values = parent is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(parent.Values, StringComparer.OrdinalIgnoreCase);
        values["login_status"] = ((int)(login.User.Role ?? -1))
            .ToString(CultureInfo.InvariantCulture);
        // The part of the form key before the first colon is passed as the form name, e.g.
        // dk_waluty:default gives dk_waluty.
        var context = new PascalExecutionContext(values, parent?.RecordId ?? "0",
            definition.FormKey.Split(':', 2)[0], "options")
        { LoginIdentity = new PascalLoginIdentity(login.User.Id, login.Branch?.Id) };
        var bound = SourceFieldOptionQuery.Bind(source, context);
        // Appending a second LIMIT to SQL that already has a top-level one would be invalid, so
        // such a query is wrapped in a subquery instead.
        var sql = SourceReadTableQuery.TopLevel(bound.Sql).Any(part => part.Text == "LIMIT")
            // Podzapytanie pozwala obsłużyć opublikowane UNION/INTERSECT bez
            // przepisywania składni. Dodatkowy wiersz wykrywa ucięcie słownika.
            ? $"SELECT * FROM ({bound.Sql}) AS g5_options LIMIT @g5_options_limit"
            : bound.Sql + " LIMIT @g5_options_limit";
        // A lookup of specific ids replaces the SQL chosen above with a subquery filtered on the
        // id column, with one numbered parameter per requested value; the row limit still applies.
        if (requestedValues is not null)
            sql = $"SELECT * FROM ({bound.Sql}) AS g5_options WHERE {QuoteIdentifier(source.IdAs)} IN ("
                + string.Join(',', requestedValues.Select((_, i) => "@g5_lookup" + i)) + ") LIMIT @g5_options_limit";
        await using var command = Command(connection, transaction, sql);
        foreach (var (name, value) in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        if (requestedValues is not null)
            for (var i = 0; i < requestedValues.Count; i++)
                BusinessDb.AddWithValue(command.Parameters, "@g5_lookup" + i, requestedValues[i]);
        BusinessDb.AddWithValue(command.Parameters, "@g5_options_limit",
            validateOnly ? 0 : limit + 1);
        // The id column plus every field the label template uses must be present; names are
        // de-duplicated ignoring case because the column lookup below is also case-insensitive.
        var fields = new[] { source.IdAs }.Concat(LegacyFieldOptionsService.TemplateFields(source.Template));
        var fieldNames = fields.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var choices = new List<LegacyFieldChoice>();
        var more = false;
        await using var lease = await MySqlReadLease.OpenAsync(
            command, ct, "MariaDB/MySQL", CommandBehavior.Default);
        var reader = lease.Reader;
        // Column names are matched ignoring case, so two columns differing only in case count as a
        // repeat and are refused, since a field name could not tell them apart.
        var ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            if (!ordinals.TryAdd(name, i))
                throw new ApiException(422, "field_options_schema",
                    "Zapytanie opcji zwraca powtórzoną nazwę kolumny.");
        }
        if (fieldNames.Any(field => !ordinals.ContainsKey(field)))
            throw new ApiException(422, "field_options_schema",
                "Zapytanie opcji nie zwraca kolumny ID lub etykiety.");
        while (await reader.ReadAsync(ct))
        {
            // The check runs after ReadAsync has returned a row, so more is set only when a row
            // past the limit really exists.
            if (choices.Count == limit) { more = true; break; }
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in fieldNames)
            {
                var ordinal = ordinals[field];
                // Binary columns are refused rather than converted to text.
                if (reader.GetFieldType(ordinal) == typeof(byte[]))
                    throw new ApiException(422, "field_options_schema",
                        "Binarna kolumna nie może być wartością opcji.");
                // SQL NULL becomes an empty string; decimals from MySqlConnector go through
                // DecimalText, and every other type is formatted with the invariant culture.
                var value = reader.IsDBNull(ordinal) ? ""
                    // Edytor kwot renderuje liczbę dokładnie przez Galveno FormatFloat, nie kulturę serwera.
                    : reader.GetFieldType(ordinal) == typeof(decimal)
                        && reader is MySqlConnector.MySqlDataReader mySql
                        ? BusinessDb.DecimalText(mySql, ordinal)
                        : Convert.ToString(reader.GetValue(ordinal),
                            CultureInfo.InvariantCulture) ?? "";
                // Each value is capped at AttachmentRebuildLimit characters and each rendered
                // label at 4000; exceeding either is a 422 that fails the whole list.
                if (value.Length > AttachmentRebuildLimit)
                    throw new ApiException(422, "field_options_value_limit",
                        "Wartość słownika przekracza obsługiwany rozmiar.");
                row[field] = value;
            }
            var label = LegacyFieldOptionsService.RenderTemplate(source.Template, row);
            if (label.Length > 4000)
                throw new ApiException(422, "field_options_value_limit",
                    "Etykieta słownika przekracza obsługiwany rozmiar.");
            // Galveno Value="" jest odrzucanym kodem źródłowym; etykieta jest jedyną identyfikowalną wartością.
            choices.Add(new(definition.Editor == "selectedit"
                ? label : row[source.IdAs] ?? "", label, false));
        }
        // more tells the caller that rows beyond limit were left unread.
        return new(choices, more);
    }

    /// <summary>
    /// The permission check that scripts and writes ask for (1 add, 2 edit, 3 delete, 4 import,
    /// 5 export, 6 read) on one table, for the signed-in user: the user's role and the
    /// dk_permisions rows of the table decide, as LegacyPermissionPolicy says. Without a session
    /// nothing is allowed; an unknown operation is refused.
    /// </summary>
    private async Task<bool> CheckPascalPermissionsAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        int operation, string? table, IReadOnlyList<string> ids, CancellationToken ct)
    {
        // A missing session or an empty id list refuses before any database work. Operation 4
        // (import) is checked as Add; any code outside 1 to 6 maps to null and is refused.
        if (_applicationSession is not { } session || ids.Count == 0) return false;
        LegacyPermissionOperation? kind = operation switch
        {
            1 or 4 => LegacyPermissionOperation.Add,
            2 => LegacyPermissionOperation.Edit,
            3 => LegacyPermissionOperation.Delete,
            5 => LegacyPermissionOperation.Export,
            6 => LegacyPermissionOperation.Read,
            _ => null
        };
        if (kind is null) return false;
        // The role is read from the business database for the session user on each call.
        var role = await RequireBusinessReadIdentityAsync(c, tx, info.Database, session.User.Id, ct);
        // With no table the policy is asked with an empty table name, the table-specific flag off
        // and no rows.
        if (table is null) return LegacyPermissionPolicy.Allows(role, "", kind.Value, false, []);
        // A name that is not a valid identifier is refused without querying.
        if (!FormCatalog.ValidIdentifier(table)) return false;
        var rows = new List<LegacyTablePermission>();
        var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_permisions", ct);
        string[] rights = ["tabela", "zapisywanie", "modyfikowane", "usuwanie", "drukowanie", "eksportowanie", "czytanie", "widok"];
        // Without a complete permission table there are no rows, and the role alone decides.
        if (!rights.All(columns.ContainsKey) || !columns.ContainsKey("idu") || !columns.ContainsKey("id"))
            return LegacyPermissionPolicy.Allows(role, table, kind.Value, true, rows);
        // When podglad or oddzial is absent, the constants '1' and '0' take the place of both, so
        // the reader always sees ten columns: tabela, the seven right flags, then those two.
        var optional = columns.ContainsKey("podglad") && columns.ContainsKey("oddzial") ? ",podglad,oddzial" : ",'1','0'";
        // Rows for this user and table are read in id order, at most 1001 of them.
        await using (var command = Command(c, tx, $"SELECT {string.Join(',', rights)}{optional} FROM {Qualified(info.Database, "dk_permisions")} " +
            "WHERE idu=@uid AND tabela=@table ORDER BY id LIMIT 1001"))
        {
            BusinessDb.AddWithValue(command.Parameters, "@uid", session.User.Id);
            BusinessDb.AddWithValue(command.Parameters, "@table", table);
            await using var reader = await command.ExecuteReaderAsync(ct);
            // A flag is set only for a non-null value whose text is "1" or "true"; anything else,
            // NULL included, counts as not granted.
            static bool Flag(DbDataReader reader, int index) => !reader.IsDBNull(index) && LoginText(reader.GetValue(index)) is "1" or "true";
            // Column 0 is the table name; columns 1 to 9 become the nine flags in select order.
            while (await reader.ReadAsync(ct))
                rows.Add(new(LoginText(reader.GetValue(0)), Flag(reader, 1), Flag(reader, 2), Flag(reader, 3), Flag(reader, 4),
                    Flag(reader, 5), Flag(reader, 6), Flag(reader, 7), Flag(reader, 8), Flag(reader, 9)));
        }
        return LegacyPermissionPolicy.Allows(role, table, kind.Value, true, rows);
    }

    /// <summary>
    /// Single-id form of CheckPascalPermissionsAsync.
    /// </summary>
    private Task<bool> CheckPascalPermissionAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        int operation,
        string? table,
        string id,
        CancellationToken ct) =>
        CheckPascalPermissionsAsync(c, tx, info, operation, table, [id], ct);

    /// <summary>
    /// Resolves the form's source photo collector for one record and returns its size limit, camera
    /// setting and a token; whether a folder was given is passed to the resolver as a flag.
    /// </summary>
    private async Task<GalleryCollectorOptions?> ReadSavedPhotoCollector(PascalRuntime runtime,
        XmlForm form, AttachmentScope scope, AttachmentTarget target, CancellationToken ct,
        string? attachmentFolder = null)
    {
        var options = await SourcePhotoCollector.ResolveAsync(runtime, form, target.RecordId, ct,
            attachmentFolder is not null);
        // A null result means the form has no collector. Otherwise the token is an HMAC-SHA256
        // under _collectorKey over scope, target, table, folder, size limit, camera flag and
        // sources, so a change to any of them yields a different token. Sources are sorted by
        // ordinal key so the same settings always serialize to the same bytes. Convert.ToHexString
        // gives 64 uppercase hex characters, the exact shape the upload methods check.
        if (options is null) return null;
        // Token wiąże zakres i rekord z wynikiem wszystkich źródeł.
        var token = Convert.ToHexString(
            HMACSHA256.HashData(_collectorKey, JsonSerializer.SerializeToUtf8Bytes(new
            {
                scope, target, form.Table, attachmentFolder, options.MaximumSize,
                options.AutoCamera,
                sources = options.Sources.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            })));
        return new GalleryCollectorOptions(options.MaximumSize, options.AutoCamera, token);
    }

    /// Dodaje zdjęcia źródłowego kolektora dopiero po ponownym odczytaniu jego definicji w transakcji.
    internal Task<IReadOnlyList<GalleryItem>> AddSourceGalleryBatchAsync(
        Microsoft.Extensions.Configuration.IConfiguration configuration, FormCatalog forms,
        AttachmentFtp ftp, PascalRuntime runtime, GalleryCollectorUpload request,
        IReadOnlyList<GalleryUploadPart> parts, CancellationToken ct)
    {
        // The token's shape is checked before any database work, so a malformed token fails fast
        // with the same 409 as a changed collector.
        AttachmentExpected(request.Scope);
        if (request.Token is not { Length: 64 } || !request.Token.All(char.IsAsciiHexDigitUpper))
            throw CollectorChanged();
        // A target with no form is a 400.
        var form = AttachmentForm(forms, request.Target)
            ?? throw new ApiException(400, "gallery_target", "Wybierz zapisany rekord.");
        return MutateAsync(configuration,
            async (connection, transaction, info, token) =>
        {
            // Sesja i kolektor są odczytywane ponownie w tej samej transakcji,
            // zanim przesłane zdjęcia zostaną zapisane.
            var login = _applicationSession ?? throw CollectorChanged();
            // The scope is rebuilt from the connection time and the current login, so a reconnect
            // or a new sign-in after the collector was opened makes it differ from the request's
            // scope.
            var current = new AttachmentScope(info.ConnectedAt, login.User.Id, login.LoggedInAt);
            if (current != request.Scope) throw CollectorChanged();
            var collector = await ReadSavedPhotoCollector(runtime, form, current, request.Target, token)
                ?? throw CollectorChanged();
            // The maximum size from this fresh read, not any value from the client, limits the
            // stored batch.
            if (collector.Token != request.Token) throw CollectorChanged();
            return await AddGalleryBatchInTransactionAsync(connection,
                transaction, info, forms, ftp, current, request.Target, form, parts, token,
                collector.MaximumSize);
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Runs the full attachment collector checks and returns the scope and token-bearing options
    /// that the client later sends back with AddSourcePhotoAttachmentBatchAsync.
    /// </summary>
    internal Task<(AttachmentScope Scope, GalleryCollectorOptions Collector)>
        PrepareAttachmentPhotoCollectorAsync(
            FormCatalog forms, PascalRuntime runtime,
            AttachmentPhotoCollectorRequest request, CancellationToken ct)
        => QueryAsync(async (connection, transaction, info, token) =>
        {
            var (scope, collector, _) = await ReadAttachmentPhotoCollector(
                connection, transaction, info, forms, runtime, request.Scope,
                request.Target, token);
            return (scope, collector);
        }, ct);

    internal Task<IReadOnlyList<AttachmentItem>> AddSourcePhotoAttachmentBatchAsync(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        FormCatalog forms, AttachmentFtp ftp, PascalRuntime runtime,
        GalleryCollectorUpload request, IReadOnlyList<GalleryUploadPart> parts,
        CancellationToken ct)
    {
        // Same early scope and token-shape checks as the gallery path.
        AttachmentExpected(request.Scope);
        if (request.Token is not { Length: 64 } || !request.Token.All(char.IsAsciiHexDigitUpper))
            throw CollectorChanged();
        return MutateAsync(configuration, async (connection, transaction, info, token) =>
        {
            // All checks run again inside the write transaction, and the freshly computed token
            // must equal the client's.
            var (scope, collector, form) = await ReadAttachmentPhotoCollector(
                connection, transaction, info, forms, runtime,
                request.Scope, request.Target, token);
            if (request.Token != collector.Token) throw CollectorChanged();
            // Photos are converted to PDFs under the collector's maximum size before being stored
            // as attachments.
            var pdfs = PhotoAttachmentPdf.ConvertBatch(parts, collector.MaximumSize, token);
            return await AddPhotoAttachmentsInTransactionAsync(connection,
                transaction, info, forms, ftp, scope, request.Target,
                form, pdfs, token, false);
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Shared by prepare and upload so both apply the same checks in the same order: target
    /// identity, form, scope, media access, two permission checks, record owner, then collector
    /// resolution.
    /// </summary>
    private async Task<(AttachmentScope Scope, GalleryCollectorOptions Collector, XmlForm Form)>
        ReadAttachmentPhotoCollector(
            DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
            FormCatalog forms, PascalRuntime runtime, AttachmentScope expected,
            AttachmentTarget target, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(target?.SourceIdentity))
            throw new ApiException(400, "attachment_photo_target",
                "Wybierz obiekt załączników zapisanego formularza.");
        var form = AttachmentForm(forms, target);
        var scope = await AttachmentContext(connection, transaction, info, expected, ct, null, target);
        var media = await MediaObjectAccess(connection, transaction, info, forms, target,
            "attachment", true, ct);
        // The user needs Add on dk_attachments (checked with id "0") and Edit on the form's own
        // table for this record; either refusal is a 403.
        if (!await CheckPascalPermissionAsync(connection, transaction, info, 1, "dk_attachments", "0", ct)
            || !await CheckPascalPermissionAsync(connection, transaction, info, 2, form.Table,
                target.RecordId, ct))
            throw new ApiException(403, "attachment_add_forbidden",
                "Nie masz prawa dodawania zdjęć do załączników tego rekordu.");
        await AttachmentOwner(connection, transaction, info, form, target.RecordId, false, ct);
        // The media folder is passed on, so the token also covers the attachment folder; a form
        // with no source collector is a 422.
        var collector = await ReadSavedPhotoCollector(runtime, form, scope, target, ct, media.Folder)
            ?? throw new ApiException(422, "attachment_photo_source",
                "Formularz nie deklaruje źródłowej funkcji kolektora załączników.");
        return (scope, collector, form);
    }

    /// <summary>
    /// One 409 error for every collector mismatch: bad token shape, missing session, changed scope,
    /// missing collector or differing token.
    /// </summary>
    private static ApiException CollectorChanged() => new(409, "gallery_collector_changed",
        "Rekord, sesja lub ustawienia źródłowego kolektora zmieniły się. Otwórz kolektor ponownie.");
}
