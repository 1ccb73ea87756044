/*
 * Validates and performs resource-planner writes and Galveno attachment sends against a MySQL
 * business database. WriteResourcePlannerAsync checks the request's shape, hashes it without its
 * operation token, and hands the work to a write scope run by MutateAsync in a serializable
 * transaction. The private helpers re-check that a chosen resource or event still belongs to the
 * planner source, lock and snapshot an event row, check the target table's engine and key, and
 * turn a description into a bindable value. The Galveno path reads the integration key from
 * dk_configs and picks attachments whose galveno_id is empty or "0". It claims each one by writing
 * a random "sending:" marker, then later swaps that marker for the provider's id, or for the
 * previous value when there is none.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Throws 409 unless the resource query for the start–end range still returns this resource id.
    /// The query's first result column is treated as the resource identity.
    /// </summary>
    private async Task RequireResourceChoice(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        AuthorizedResourcePlanner access,
        string resource,
        long start,
        long end,
        CancellationToken ct)
    {
        // Called only for the checks it makes on the id; any return value is discarded.
        ResourceIdentity(resource);
        SourceResourcePlannerQuery query = access.Origin.Definition.Resources.Query;
        // The first projection check runs with no columns because the identity column's name is
        // known only after reading the result columns; the check is repeated with that column once
        // it is known.
        await RequireResourceProjection(c, tx, info, query, [], ct);
        SourceSqlBoundCommand bound = new(query.Source.Sql, query.Bind(start, end));
        string identity = (await ResourceResultColumns(c, tx, bound, ct))[0];
        await RequireResourceProjection(c, tx, info, query, [identity], ct);
        // Fetches at most one row (offset 0, count 1), filtered by the chosen id bound as a
        // parameter rather than spliced into the SQL.
        List<Dictionary<string, string>> rows = await ResourcePageRows(
            c, tx, bound, [identity], 0, 1,
            "rp_data." + ResourceOutput(identity) + "=@rpChosen",
            [("@rpChosen", resource)], ct);
        // The C# comparison is ordinal, so a row that the database's collation matched but whose
        // id differs in case or spelling is still rejected.
        if (rows.Count != 1 || rows[0][identity] != resource)
            throw new ApiException(409, "resource_planner_resource_changed",
                "Wybrany zasób nie istnieje lub nie należy już do źródła planera.");
    }
    /// <summary>
    /// Same check as RequireResourceChoice, but for events. The events query is wrapped by
    /// ResourcePlannerRows for this access before counting, so an event outside that wrapped result
    /// counts as changed and gives 409.
    /// </summary>
    private async Task RequireResourceEvent(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        AuthorizedResourcePlanner access,
        string id,
        long start,
        long end,
        CancellationToken ct)
    {
        SourceResourcePlannerDefinition source = access.Origin.Definition;
        SourceResourcePlannerQuery query = source.Events;
        await RequireResourceProjection(c, tx, info, query, [source.IdField], ct);
        SourceSqlBoundCommand bound = ResourcePlannerRows(
            access, new SourceSqlBoundCommand(query.Source.Sql, query.Bind(start, end)));
        string[] columns = await ResourceResultColumns(c, tx, bound, ct);
        // The id field must appear among the result columns, compared case-insensitively;
        // otherwise the planner definition itself is rejected.
        if (!columns.Contains(source.IdField, StringComparer.OrdinalIgnoreCase))
            throw SourceResourcePlannerDefinition.Bad(
                "Zapytanie zdarzeń nie zwraca fizycznego klucza id.");
        List<Dictionary<string, string>> rows = await ResourcePageRows(
            c, tx, bound, [source.IdField], 0, 1,
            "rp_data." + ResourceOutput(source.IdField) + "=@rpEvent",
            [("@rpEvent", id)], ct);
        if (rows.Count != 1 || rows[0][source.IdField] != id)
            throw new ApiException(409, "resource_planner_event_changed",
                "Zdarzenie nie istnieje lub nie należy już do bieżącego planera.");
    }
    /// <summary>
    /// Reads id, start, end, parent, a version expression and the description's byte length for one
    /// event. By default it appends FOR UPDATE, so the row stays locked until the surrounding
    /// transaction ends; pass locked false (and a null tx) for a plain read.
    /// </summary>
    private static async Task<ResourceSnapshot> ResourceSnapshotAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        AuthorizedResourcePlanner access,
        string id,
        CancellationToken ct,
        bool locked = true)
    {
        SourceResourcePlannerDefinition source = access.Origin.Definition;
        string[] fields = [source.IdField, source.StartField, source.EndField, source.ParentField];
        DbCommand command = CreateCommand(c, tx,
            "SELECT " + string.Join(',', fields.Select(field =>
                Identifier("rp_current") + "." + Identifier(field))) +
            "," + ResourceVersionSql(access, "rp_current") +
            "," + (source.DescriptionField.Length == 0 ? "0" :
                "COALESCE(OCTET_LENGTH(" + Identifier("rp_current") + "." +
                Identifier(source.DescriptionField) + "),0)") +
            " FROM " + Qualified(info.Database, source.Table) + " rp_current" +
            " WHERE " + Identifier("rp_current") + "." + Identifier(source.IdField) + "=@id" +
            (locked ? " FOR UPDATE" : ""));
        try
        {
            BusinessDb.AddWithValue(command.Parameters, "@id", id);
            await using MySqlReadLease lease = await MySqlReadLease.OpenAsync(command, ct);
            DbDataReader reader = lease.Reader;
            bool found = await reader.ReadAsync(ct);
            if (!found)
                throw new ApiException(409, "resource_planner_event_changed",
                    "Zdarzenie zostało usunięte. Odśwież planer.");
            // Column 5 is the description's stored size in bytes. Anything above 64000 bytes is
            // refused before the event is edited.
            if (Convert.ToInt64(reader.GetValue(5), CultureInfo.InvariantCulture) > 64000)
                throw SourceResourcePlannerDefinition.Bad(
                    "Pole " + source.Table + "." + source.DescriptionField +
                    " przekracza 64000 bajtów. Skróć opis przed edycją w planerze.");
            // The snapshot keeps id, start, end, parent and version in that order. The description
            // size is only checked and is not kept.
            return new ResourceSnapshot(SqlTextValue.Read(reader, 0),
                SqlTextValue.Read(reader, 1), SqlTextValue.Read(reader, 2),
                SqlTextValue.Read(reader, 3), SqlTextValue.Read(reader, 4));
        }
        finally
        {
            if (command is not null)
                await command.DisposeAsync();
        }
    }
    /// <summary>
    /// Rejects writes unless the table is transactional, its PRIMARY KEY is exactly the single
    /// column id and, when inserting, id is AUTO_INCREMENT. The join on column_name='id' means a
    /// table with no id column returns no row and fails with the transactional-table error.
    /// </summary>
    private static async Task ResourceEngine(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        string table,
        bool insert,
        CancellationToken ct)
    {
        DbCommand command = CreateCommand(c, tx,
            "SELECT t.ENGINE,c.EXTRA," +
            "(SELECT COUNT(*) FROM information_schema.statistics s WHERE s.table_schema=t.table_schema AND s.table_name=t.table_name AND s.index_name='PRIMARY')," +
            "(SELECT MIN(s.column_name) FROM information_schema.statistics s WHERE s.table_schema=t.table_schema AND s.table_name=t.table_name AND s.index_name='PRIMARY') " +
            "FROM information_schema.tables t JOIN information_schema.columns c " +
            "ON c.table_schema=t.table_schema AND c.table_name=t.table_name AND c.column_name='id' " +
            "WHERE t.table_schema=@db AND t.table_name=@table");
        try
        {
            BusinessDb.AddWithValue(command.Parameters, "@db", info.Database);
            BusinessDb.AddWithValue(command.Parameters, "@table", table);
            await using MySqlReadLease lease = await MySqlReadLease.OpenAsync(command, ct);
            DbDataReader reader = lease.Reader;
            bool found = await reader.ReadAsync(ct);
            if (!found || !BusinessDb.IsTransactionalTable(SqlTextValue.Read(reader, 0)))
                throw new ApiException(422, "resource_planner_transaction",
                    "Zapis planera wymaga transakcyjnej tabeli InnoDB: " + table + ".");
            // Column 2 counts the PRIMARY index's column rows: a composite key such as (id, kind)
            // gives 2 and fails. Because the count must be 1, MIN(column_name) in column 3 is that
            // single column's name.
            if (Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture) != 1 ||
                !SqlTextValue.Read(reader, 3).Equals("id", StringComparison.OrdinalIgnoreCase))
                throw SourceResourcePlannerDefinition.Bad(
                    "Zapis wymaga pojedynczego fizycznego klucza PRIMARY KEY(id) w tabeli " + table + ".");
            // For an add, the id column's EXTRA text must contain auto_increment, since the new
            // row's key comes from the database.
            if (insert && !SqlTextValue.Read(reader, 1).Contains(
                    "auto_increment", StringComparison.OrdinalIgnoreCase))
                throw SourceResourcePlannerDefinition.Bad(
                    "Dodawanie wymaga fizycznego klucza " + table + ".id z AUTO_INCREMENT.");
        }
        finally
        {
            if (command is not null)
                await command.DisposeAsync();
        }
    }
    /// <summary>
    /// Returns the value to bind for the description column: UTF-8 bytes for binary and blob types,
    /// the string itself for text types. When the planner has no description field, only an empty
    /// description is accepted, and it is returned unchanged. At most 16000 UTF-16 characters
    /// encode to at most 48000 UTF-8 bytes.
    /// </summary>
    private static object? ResourceDescription(AuthorizedResourcePlanner access, string description)
    {
        if (description.Length > 16_000 || description.Contains('\0'))
            throw SourceResourcePlannerDefinition.Bad("Opis planera przekracza 16000 znaków lub zawiera niedozwolony znak.");
        string field = access.Origin.Definition.DescriptionField;
        if (field.Length == 0)
        {
            if (description.Length > 0)
                throw SourceResourcePlannerDefinition.Bad("Planer nie definiuje pola opisu.");
            return description;
        }
        // The schema type is lowercased, so for example "VARBINARY" matches the binary branch.
        string type = access.Schema[field].Type.ToLowerInvariant();
        if (type is "blob" or "tinyblob" or "mediumblob" or "longblob" or "binary" or "varbinary")
            return Encoding.UTF8.GetBytes(description);
        if (type is "varchar" or "char" or "text" or "tinytext" or "mediumtext" or "longtext")
            return description;
        throw SourceResourcePlannerDefinition.Bad(
            "Pole opisu " + access.Origin.Definition.Table + "." + field + " wymaga tekstu lub BLOB.");
    }
    /// <summary>
    /// Builds the form-opening intent for an add by expanding #start#, #end# and #parentid#
    /// case-insensitively in the source's default values. Each time becomes a 19-character
    /// "yyyy-MM-dd HH:mm:ss" string.
    /// </summary>
    private static SourceResourcePlannerFormIntent ResourceFormIntent(
        SourceResourcePlannerDefinition source, SourceResourcePlannerSelection selection)
    {
        string? start = selection.Start.ToString("yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture);
        string? end = selection.End.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        string defaults = source.Defaults
            .Replace("#start#", start, StringComparison.OrdinalIgnoreCase)
            .Replace("#end#", end, StringComparison.OrdinalIgnoreCase)
            .Replace("#parentid#", selection.Resource, StringComparison.OrdinalIgnoreCase);
        // The limit is checked after expansion because each substitution can lengthen the text.
        if (defaults.Length > 64_000)
            throw SourceResourcePlannerDefinition.Bad(
                "Wartości domyślne formularza przekraczają 64000 znaków po rozwinięciu terminów.");
        return new SourceResourcePlannerFormIntent(
            source.Module, source.Table, source.Variant, defaults, selection);
    }

    internal async Task<SourceResourcePlannerWriteResult> WriteResourcePlannerAsync(
        IConfiguration configuration,
        Func<SourceResourcePlannerOrigin?> current,
        SourceResourcePlannerWrite request,
        ResourcePlannerAddCallback callback,
        CancellationToken ct)
    {
        // The operation token must be exactly 32 hex digits with no hyphens, which is the "N" Guid
        // format. Scope and fingerprint must both be non-empty.
        if (request.Action is not ("add" or "move" or "resize" or "text" or "delete") ||
            string.IsNullOrEmpty(request.Scope) || string.IsNullOrEmpty(request.Fingerprint) ||
            request.OperationToken is null ||
            !Guid.TryParseExact(request.OperationToken, "N", out _))
            throw SourceResourcePlannerDefinition.Bad("Niepoprawna operacja, kontekst lub token zapisu planera.");
        // A 64-hex-digit fingerprint matches the length of a SHA-256 hash written in hex.
        // Description limits repeat those in ResourceDescription so a bad request fails before any
        // database work.
        if (request.Scope.Length > 512 || request.Fingerprint.Length != 64 ||
            !request.Fingerprint.All(Uri.IsHexDigit) ||
            request.Description?.Length > 16_000 || (request.Description?.Contains('\0') ?? false))
            throw SourceResourcePlannerDefinition.Bad("Przekroczono limit kontekstu lub opisu zapisu planera.");
        bool adding = request.Action == "add";
        // "0" marks a new event. An add must send exactly "0", and every other action must send a
        // real id.
        if (adding ? request.Id != "0" : request.Id == "0")
            throw SourceResourcePlannerDefinition.Bad("Niepoprawny klucz zdarzenia planera.");
        if (adding && request.ExpectedVersion is not null)
            throw SourceResourcePlannerDefinition.Bad("Nowe zdarzenie nie ma poprzedniej wersji rekordu.");
        // Only null means "no description". An empty string is a valid text action that clears the
        // description.
        if (request.Action == "text" && request.Description is null)
            throw SourceResourcePlannerDefinition.Bad("Przekaż jawną nową treść opisu; pusty tekst oznacza jego wyczyszczenie.");
        if (!adding)
            ResourceIdentity(request.Id);
        // Every non-add action carries the 64-hex-digit version it was based on, which the write
        // compares against the row's current version.
        if (!adding && (request.ExpectedVersion is null || request.ExpectedVersion.Length != 64 ||
                        !request.ExpectedVersion.All(Uri.IsHexDigit)))
            throw SourceResourcePlannerDefinition.Bad("Brakuje poprawnej wersji zdarzenia.");
        var day = ResourceDay(request.Day);
        SourceResourcePlannerSelection? selection = null;
        // Actions that change time or resource must bring both times, and the start must fall on
        // the planner's open day. A missing time reaches CalendarFormDate as "" and is rejected
        // there.
        if (request.Action is "add" or "move" or "resize")
        {
            DateTime start = CalendarFormDate(request.Start ?? "");
            DateTime end = CalendarFormDate(request.End ?? "");
            SourceResourcePlannerHook.Arguments(start, end, request.Resource ?? "");
            if (DateOnly.FromDateTime(start) != request.Day)
                throw SourceResourcePlannerDefinition.Bad(
                    "Wybrany przedział nie należy do dnia otwartego planera.");
            selection = new SourceResourcePlannerSelection(start, end, request.Resource);
        }
        else if (request.Start is not null || request.End is not null || request.Resource is not null)
        {
            throw SourceResourcePlannerDefinition.Bad("Ta operacja nie zmienia przedziału ani zasobu.");
        }
        // Only add and text may carry a description. move, resize and delete must not.
        if (request.Action is not "add" and not "text" && request.Description is not null)
            throw SourceResourcePlannerDefinition.Bad(
                "Przesunięcie, rozmiar lub usunięcie nie może nadpisać opisu.");
        // Hashes the request with OperationToken blanked, so two requests that differ only in
        // token give the same 64-character uppercase hex payload.
        string payload = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(request with { OperationToken = "" })));
        // The write runs in ResourcePlannerWriteScope (DatabaseSession.PlannerResources). The scope
        // records whether the transaction delegate began and whether Complete was reached, so
        // Failed can tell a failure before the operation began from one during its completion.
        var scope = new ResourcePlannerWriteScope
        {
            session = this, current = current!, request = request, payload = payload, adding = adding,
            selection = selection, day = day, callback = callback, configuration = configuration
        };
        try
        {
            // The change commits only when scope.ChangedData reports that data changed.
            // CompleteOperation runs after that commit.
            return await MutateAsync(configuration, scope.ExecuteResourcePlannerWriteAsync, true, ct,
                IsolationLevel.Serializable, commitWhen: scope.ChangedData, afterCommit: scope.CompleteOperation);
        }
        catch
        {
            // Failed is reported only when the transaction delegate had begun. Earlier failures
            // leave the operation record untouched. The exception is always rethrown.
            if (scope.began) _resourcePlannerOperations.Failed(request.OperationToken, scope.handedOffForCommit);
            throw;
        }
    }

    /// <summary>
    /// Builds the set of attachments to send for the given documents. It checks export access and
    /// dk_configs access, reads the key, loads up to 200 attachment items, and then reads each
    /// item's galveno_id state.
    /// </summary>
    internal async Task<GalvenoBatch> ReadGalvenoBatchAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, IReadOnlyList<string> ids,
        DatabaseStatus expected, CancellationToken ct)
    {
        await RequireApplicationExportAsync(c, tx, info, expected, ct);
        await RequireTableAllowedAsync("dk_configs", ct);
        string key = await ReadGalvenoKeyAsync(c, tx, info, ct);
        (List<AttachmentItem> items, _) = await ReadAttachmentArchiveItemsAsync(
            c, tx, info, GalvenoTable, ids, 200, false, ct);
        // No attachments yields a batch with the key, no files and a count of 0, without querying
        // states.
        if (items.Count == 0)
            return new GalvenoBatch(key, [], 0);
        if (items.Count > 200)
            throw new ApiException(413, "galveno_files_limit",
                "Zaznacz dokumenty z łącznie maksymalnie 200 załącznikami.");
        // One named parameter per item (@file0, @file1, …) keeps ids out of the SQL text.
        string[] parameters = items.Select((_, index) => "@file" + index).ToArray();
        // Maps attachment id to its galveno_id, with NULL read as "". Add throws if the same id
        // comes back twice.
        Dictionary<string, string> states = new(StringComparer.Ordinal);
        DbCommand query = Command(c, tx,
            "SELECT id,IFNULL(galveno_id,'') FROM " + Qualified(info.Database, GalvenoAttachmentTable) +
            " WHERE id IN (" + string.Join(',', parameters) + ")");
        try
        {
            for (int i = 0; i < items.Count; i++)
                BusinessDb.AddWithValue(query.Parameters, parameters[i], items[i].Id);
            await using DbDataReader reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                states.Add(AttachmentTextValue(reader, 0), AttachmentTextValue(reader, 1));
        }
        finally
        {
            if (query is not null) await query.DisposeAsync();
        }
        AttachmentItem[] sendable = items.Where(item =>
        {
            string? state = states.GetValueOrDefault(item.Id);
            // Only attachments with no galveno_id, or with 0, are sendable. Ids missing from states
            // give null and are skipped.
            return state is "" or "0";
        }).ToArray();
        // Each sendable file must be between 1 byte and AttachmentMaximumBytes, and the total must
        // not exceed 41,943,040 bytes, which is 40 × 1,048,576.
        if (sendable.Any(item => item.Size <= 0 || item.Size > AttachmentMaximumBytes) ||
            sendable.Sum(item => item.Size) > 41_943_040)
            throw new ApiException(413, "galveno_bytes_limit",
                "Wybierz pliki do 20 MB każdy i do 40 MB łącznie.");
        // The third value counts fetched rows whose state is "-1" or starts with the claim marker,
        // over all read states and not only the sendable ones.
        return new GalvenoBatch(key, sendable,
            states.Values.Count(state => state == "-1" || state.StartsWith(GalvenoMarkerPrefix, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Start of the galveno_id value that marks an attachment claimed by a running send, before the
    /// provider's id replaces it (a random suffix tells the claims apart).
    /// </summary>
    private const string GalvenoMarkerPrefix = "sending:";

    /// <summary>
    /// Returns the apiKey string from the single dk_configs row named galveno. Any other outcome
    /// throws the same 422 configuration error.
    /// </summary>
    private static async Task<string> ReadGalvenoKeyAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        // LIMIT 2 is enough to tell one row from several; a second row makes the key unusable.
        DbCommand query = Command(c, tx,
            "SELECT LEFT(wartosc,16385) FROM " + Qualified(info.Database, "dk_configs") +
            " WHERE nazwa='galveno' LIMIT 2");
        try
        {
            await using DbDataReader reader = await query.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                string data = AttachmentTextValue(reader, 0, 16385);
                if (data.Length > MaximumTextLength)
                    throw new ApiException(422, "galveno_configuration",
                        "Skonfiguruj klucz integracji Galveno dla tej bazy.");
                // The JSON is parsed only when no second row follows.
                if (!await reader.ReadAsync(ct))
                {
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(data);
                        // The key must be a JSON string property of a JSON object, 1 to 4096
                        // characters, all printable ASCII from 33 to 126. This excludes spaces and
                        // control characters.
                        if (document.RootElement.ValueKind == JsonValueKind.Object &&
                            document.RootElement.TryGetProperty("apiKey", out JsonElement value) &&
                            value.ValueKind == JsonValueKind.String &&
                            value.GetString() is { Length: > 0 and <= 4096 } key &&
                            key.All(ch => ch >= 33 && ch <= 126))
                            return key;
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
            // Reached for a missing row, a duplicate row, invalid JSON or an unacceptable key.
            throw new ApiException(422, "galveno_configuration",
                "Skonfiguruj klucz integracji Galveno dla tej bazy.");
        }
        finally
        {
            if (query is not null) await query.DisposeAsync();
        }
    }

    /// <summary>
    /// Claims one attachment for sending inside the caller's transaction. It confirms that the key
    /// is unchanged since the batch was approved, checks permission and the table engine, and
    /// confirms that the attachment row still equals the expected item. It then reads the file and
    /// writes a fresh marker over the empty or "0" galveno_id.
    /// </summary>
    internal async Task<GalvenoClaim?> ClaimGalvenoAttachmentAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, AttachmentItem expected,
        AttachmentFtp ftp, string key, CancellationToken ct)
    {
        await RequireTableAllowedAsync(GalvenoAttachmentTable, ct);
        await RequireTableAllowedAsync("dk_configs", ct);
        string? current = await ReadGalvenoKeyAsync(c, tx, info, ct);
        if (current != key)
            throw new ApiException(409, "galveno_configuration_changed",
                "Klucz Galveno zmienił się od zatwierdzenia wysyłki.");
        if (!PascalPermissionScope.Check(2, GalvenoAttachmentTable, expected.Id))
            throw new ApiException(403, "galveno_attachment_access", "Brak prawa zmiany metadanych załącznika.");
        await FormService.RequireTransactionalTable(c, tx, info.Database, GalvenoAttachmentTable, ct);
        DbCommand read = AttachmentQuery(c, tx, info, null, null, expected.Id, true, null, false, false, true);
        try
        {
            await using DbDataReader reader = await read.ExecuteReaderAsync(ct);
            // AttachmentRow must equal expected exactly; any difference since the batch was built
            // throws instead of sending stale data.
            if (!await reader.ReadAsync(ct) || AttachmentRow(reader) != expected)
                throw GalvenoAttachmentChanged(expected.Id);
        }
        finally
        {
            if (read is not null) await read.DisposeAsync();
        }
        string table = Qualified(info.Database, GalvenoAttachmentTable);
        DbCommand check = Command(c, tx, "SELECT IFNULL(galveno_id,'') FROM " + table + " WHERE id=@id");
        try
        {
            BusinessDb.AddWithValue(check.Parameters, "@id", expected.Id);
            string? previous = SqlTextValue.Value(await check.ExecuteScalarAsync(ct));
            // null tells the caller the attachment already has another galveno_id, such as a
            // provider id or another claim's marker, so it is skipped without error.
            if (previous is not ("" or "0")) return null;
            // The file is read before the marker is written, so a storage or download failure
            // leaves galveno_id as it was.
            AttachmentSettings settings = AttachmentConfiguration(
                await AttachmentConfigs(c, tx, info, false, ct), info);
            AttachmentSupportedStorage(settings);
            AttachmentDownload file = await ReadAttachmentFileAsync(
                c, tx, info, ftp, expected, settings, ct, true);
            // Six random bytes give 8 Base64 characters with no padding, made URL-safe by swapping
            // + and /, so a marker is "sending:" plus 8 characters.
            string marker = GalvenoMarkerPrefix + Convert.ToBase64String(
                RandomNumberGenerator.GetBytes(6)).Replace('+', '-').Replace('/', '_');
            // previous is "" or "0" here, as checked above. It is passed as the value the row is
            // expected to hold before the marker replaces it.
            await ChangeGalvenoMarkerAsync(c, tx, info, expected, previous!, marker, ct);
            return new GalvenoClaim(marker, previous, file);
        }
        finally
        {
            if (check is not null) await check.DisposeAsync();
        }
    }

    /// <summary>
    /// Finishes a claim in its own ReadCommitted transaction. It re-checks the form scope and table
    /// access, then replaces the claim's marker with the provider id, or restores the pre-claim
    /// value when provider is null. It returns true once the delegate completes.
    /// </summary>
    internal Task<bool> CompleteGalvenoAttachmentAsync(
        IConfiguration config, FormSessionScope scope, AttachmentItem item, GalvenoClaim claim,
        string? provider, CancellationToken ct) =>
        MutateAsync(config, async (c, tx, info, token) =>
        {
            await RequireFormScopeAsync(c, tx, info, scope.Module, scope.FormKey,
                scope.RecordId, scope, token);
            await RequireTableAllowedAsync(GalvenoAttachmentTable, token);
            await ChangeGalvenoMarkerAsync(
                c, tx, info, item, claim.Marker, provider ?? claim.Previous, token);
            return true;
        }, true, ct, IsolationLevel.ReadCommitted);
}
