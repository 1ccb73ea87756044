/*
 * Checks settings-list records and runs the outbound mail and SMS queues of a business database.
 * SettingsDefinition gives each settings kind a table and required columns;
 * SettingsRecordTableAsync checks rights and column types against it, and for a non-zero id it
 * checks that the row passes the kind's SettingsPredicate. Each queue follows the same order. A
 * view method counts rows per state, a due-ids method returns up to ten due ids, a claim method
 * moves one row into the sending state, and a complete method moves it out only while it is still
 * there. Due times are bound as Unix seconds or local time, depending on the column's type.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Builds the category settings of a settings list from the "list_" + table form definition. It
    /// returns null when there is no form catalog, when the kind is current-user, when the module
    /// is unknown, when the query belongs to another table, or when the grouping mode is
    /// unsupported.
    /// </summary>
    private static SettingsListCategories? SettingsCategories(
        FormCatalog forms, string kind, string table)
    {
        if (forms == null || kind == "current-user")
        {
            return null;
        }

        XElement? definition;
        try
        {
            // An unknown_module error becomes null through the filter below; any other
            // ApiException still propagates.
            definition = forms.ReadNamedList(PrestaModule, "list_" + table);
        }
        catch (ApiException ex) when (ex.Code == "unknown_module")
        {
            return null;
        }
        // The query of the first tab wins over a query placed directly under the definition.
        var tab = definition?.Elements("tab").FirstOrDefault()?.Element("query");
        var query = tab ?? definition?.Element("query");
        // A missing table attribute casts to null, which never equals table, so such a definition
        // also yields null.
        if ((string?)query?.Attribute("table") != table)
        {
            return null;
        }
        var mode = SourceGroups.ReadMode(query, table);
        if (!SourceGroups.SupportedMode(mode, table))
        {
            return null;
        }
        return new SettingsListCategories(
            kind, table, mode,
            SourceCategoryPresentation.Normalize((string?)query?.Attribute("groupsshowaddons")));
    }

    /// <summary>
    /// Returns the table behind a settings kind after checking that the user may read it and that a
    /// given record belongs to the list. An id of "0" stands for a new record. NumberStyles.None
    /// rejects signs, spaces and separators, so "-1", " 5" and "1,000" all end in the 400 error.
    /// </summary>
    public async Task<string> SettingsRecordTableAsync(
        string kind, string id, CancellationToken ct)
    {
        // Runs before the id check, so an unknown kind reports settings_kind_invalid even when the
        // id is also bad.
        var definition = SettingsDefinition(kind);
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var rowId)
            || rowId < 0)
        {
            throw new ApiException(400, "settings_record_invalid",
                "Wybierz istniejący rekord ustawień.");
        }

        // The method returns definition.Table itself. The read is there to run the checks inside
        // it, each of which throws on failure.
        await ReadAsync(async (connection, transaction, info, token) =>
        {
            // Without a signed-in application session, every kind fails with 401 before the
            // catalog is read.
            var application = _applicationSession ?? throw new ApiException(401,
                "settings_login_required", "Zaloguj się do aplikacji.");
            var catalog = await ReadCatalogAsync(connection, transaction, info.Database, token);
            // Order is administrator check, then table in the catalog, then table allowed. Each
            // throws on its own, so a failure stops the later ones.
            await RequireCurrentUtilityAdministratorAsync(
                connection, transaction, info.Database, catalog, application.User.Id, token);
            RequireUtilityTable(catalog, definition.Table);
            await RequireTableAllowedAsync(definition.Table, token, verified: true);
            var schema = await ReadUtilityColumnsAsync(
                connection, transaction, info.Database, definition.Table, token);
            // Every listed column must exist and fall into its type group. A missing column and a
            // wrong type both give the same 422 error.
            foreach (var field in definition.RequiredIntegers)
            {
                if (!schema.TryGetValue(field, out var column)
                    || !IntegerType(column.Type))
                {
                    throw SettingsSchemaUnsupported();
                }
            }
            foreach (var field in definition.RequiredTexts)
            {
                if (!schema.TryGetValue(field, out var column)
                    || !TextType(column.Type))
                {
                    throw SettingsSchemaUnsupported();
                }
            }
            // Number columns accept integer types as well as decimal, float and double, through
            // SettingsNumberType.
            foreach (var field in definition.RequiredNumbers)
            {
                if (!schema.TryGetValue(field, out var column)
                    || !SettingsNumberType(column.Type))
                {
                    throw SettingsSchemaUnsupported();
                }
            }
            // Id 0 skips the row lookup, but only kinds for which AllowsCreate returns true may
            // use it; the rest get 422.
            if (rowId == 0)
            {
                if (!SourceSettingsEditors.AllowsCreate(kind))
                {
                    throw new ApiException(422, "settings_create_unavailable",
                        "Ta lista nie pozwala dodawać zwykłego rekordu.");
                }
                return definition.Table;
            }
            // Passed into SettingsPredicate so that the predicate's column names are quoted the
            // same way as the ones in this query.
            string Field(string name) => Identifier(name);
            var command = CreateCommand(connection, transaction, $"""
                SELECT {Field("id")}
                FROM {Qualified(info.Database, definition.Table)}
                WHERE {Field("id")}=@id AND ({SettingsPredicate(kind, Field)})
                LIMIT 1
                """);
            await using (command)
            {
                BusinessDb.AddWithValue(command.Parameters, "@id", rowId);
                // Only these three predicates use @uid, so the parameter is bound for them alone.
                if (kind is "current-user" or "message-choices" or "reminders")
                {
                    BusinessDb.AddWithValue(command.Parameters, "@uid", application.User.Id);
                }
                // A null scalar means no row has this id and also passes the kind's predicate, for
                // example a user row whose status is 11. That gives 404.
                if (await command.ExecuteScalarAsync(token) is null)
                {
                    throw new ApiException(404, "settings_record_missing",
                        "Rekord nie należy do bieżącej listy ustawień. Odśwież listę.");
                }
            }
            return definition.Table;
        }, ct);
        return definition.Table;
    }

    /// <summary>
    /// Gives the row filter of each kind. Kinds not listed get 1=1, so any row with the id passes.
    /// For users, a null visdel counts as 0, status must lie in 0..10, and the id must not be
    /// negative. Reminders match type 2 rows that belong to nobody (idu 0) or to the user, either
    /// as idu or as the user who added them.
    /// </summary>
    private static string SettingsPredicate(string kind, Func<string, string> Field) => kind switch
    {
        "users" => $"IFNULL({Field("visdel")},0)<=0 AND {Field("status")}>=0 AND {Field("status")}<=10 AND {Field("id")}>=0",
        "current-user" => $"{Field("id")}=@uid",
        "numbering" => $"({Field("row_status")}=0 OR {Field("row_status")} IS NULL)",
        "defaults" => $"IFNULL({Field("row_status")},0)=0",
        "message-choices" => $"{Field("nm_o")}='msgconfig' AND {Field("id_u")}=@uid",
        "branches" => $"{Field("visdel")}<=0",
        "reminders" => $"{Field("typ")}=2 AND ({Field("idu")}=0 OR {Field("idu")}=@uid OR {Field("add_id_users")}=@uid)",
        _ => "1=1",
    };

    /// <summary>
    /// Columns lists what the list shows. The three Required arrays name the columns that
    /// SettingsRecordTableAsync checks as integer, text and number types.
    /// </summary>
    private sealed record SettingsPreviewDefinition(
        string Table, string[] Columns, string[] RequiredIntegers,
        string[] RequiredTexts, string[] RequiredNumbers);

    /// <summary>The dk_users columns the users settings show.</summary>
    private static readonly string[] SettingsUserColumns = ["id", "login", "imie", "nazwisko", "email", "telefon", "status"];

    /// <summary>
    /// Maps each settings kind to its table and columns; an unknown kind fails with 400. Required
    /// arrays may be empty. The registered kind, for example, checks no text column, and only
    /// currencies checks a number column (kurs).
    /// </summary>
    private static SettingsPreviewDefinition SettingsDefinition(string kind) => kind switch
    {
        "users" => new(
            "dk_users", SettingsUserColumns, ["id", "status", "visdel"], ["login"], []),
        "current-user" => new(
            "dk_users", SettingsUserColumns, ["id", "status"], ["login"], []),
        "company" => new(
            "dk_company",
            ["id", "nazwa", "imie", "nazwisko", "nip", "regon", "ulica", "numer_budynku", "numer_lokalu", "kod_pocztowy", "miejscowosc", "kraj", "telefon", "email", "www", "numer_konta"],
            ["id"], ["nazwa"], []),
        "numbering" => new(
            "dk_symbols",
            ["id", "nazwa", "caption", "format", "ostatni", "typ", "idm", "row_status", "modyf_time"],
            ["id", "row_status"], ["nazwa", "format"], []),
        "defaults" => new(
            "dk_variables", ["id", "nazwa", "opis", "modul", "var", "row_status", "add_time", "modyf_time"],
            ["id", "row_status"], ["nazwa"], []),
        "message-choices" => new(
            "dk_permopt", ["id", "nm_o", "id_u", "columns", "px"], ["id", "id_u", "px"],
            ["nm_o", "columns"], []),
        "notifications" => new(
            "dk_powiadomienia", ["id", "tabela", "komunikat", "email", "informacja", "add_time", "modyf_time"],
            ["id"], ["tabela"], []),
        "notifications-recurring" => new(
            "dk_powiadomienia_si", ["id", "tabela", "dni", "przed", "pole", "email", "add_time", "modyf_time"],
            ["id", "dni", "przed"], ["tabela", "pole"], []),
        "document-locks" => new(
            "dk_blokada", ["id", "tabela", "rok", "miesiac", "status"],
            ["id", "rok", "miesiac", "status"], ["tabela"], []),
        "currencies" => new(
            "dk_waluty", ["id", "nazwa", "kurs", "z_dnia", "modyf_time"],
            ["id"], ["nazwa"], ["kurs"]),
        "branches" => new(
            "dk_oddzialy", ["id", "nazwa", "skrot", "miejscowosc", "kraj", "ulica", "numer_budynku", "kod_pocztowy", "telefon", "email", "visdel"],
            ["id", "visdel"], ["nazwa"], []),
        "positions" => new(
            "dk_etaty", ["id", "nazwa", "id_users", "wymiar", "czas_pracy", "czas_od", "czas_do"],
            ["id"], ["nazwa"], []),
        "reminders" => new(
            "dk_cron", ["id", "nazwa", "dotyczy", "typ", "typ_cyklu", "idu", "add_id_users", "data_zadania", "status_email", "status_sms", "row_status", "postep", "zalegle", "data_odlozenia"],
            ["id", "typ", "idu", "add_id_users"], ["nazwa"], []),
        "registered" => new(
            "dk_registered", ["id", "id_programu", "seria", "status", "add_time", "modyf_time"],
            ["id", "id_programu"], [], []),
        _ => throw new ApiException(400, "settings_kind_invalid", "Nieznana lista ustawień."),
    };

    /// <summary>
    /// Type names are matched exactly, so a type spelled differently from these names is rejected
    /// unless IntegerType accepts it.
    /// </summary>
    private static bool SettingsNumberType(string type) =>
        IntegerType(type) || type is "decimal" or "float" or "double";

    /// <summary>
    /// Shared 422 error for a table that is missing or that lacks the columns a list needs.
    /// </summary>
    private static ApiException SettingsSchemaUnsupported() =>
        new(422, "settings_schema_unsupported",
            "Ta baza nie zawiera zgodnej tabeli lub wymaganych pól tej listy ustawień. Odczyt został przerwany.");

    /// <summary>
    /// Gates every mail-queue action. It first resolves the workspace identity, then requires write
    /// permission, then checks three table permissions. Only an explicit false denies, with 403.
    /// Because of the is false pattern, a null result from a permission check does not block
    /// sending.
    /// </summary>
    private async Task RequireSourceMailDeliveryAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        IConfiguration configuration, string? scope, CancellationToken ct,
        bool discover = false)
    {
        await WorkspaceIdentity(c, tx, info, scope, ct, discover);
        RequireWritePermission(configuration, info, true);
        if (await CheckPascalPermissionAsync(c, tx, info, 2, "dk_mails", "0", ct) is false
            || await CheckPascalPermissionAsync(c, tx, info, 6, "dk_maildata", "0", ct) is false
            || await CheckPascalPermissionAsync(c, tx, info, 6, "dk_mailbox", "0", ct) is false)
        {
            throw new ApiException(403, "source_mail_forbidden",
                "Brak prawa wysyłania z kolejki poczty.");
        }
    }

    /// <summary>The dk_mails columns that the outbound queue reads and writes.</summary>
    private static readonly string[] SourceMailFields =
        ["id", "id_folder", "add_id_users", "idm", "msgid", "od_email", "data_w"];

    /// <summary>Queue rows of the signed-in user (@uid).</summary>
    private const string SourceMailOwned = "add_id_users=@uid";

    /// <summary>Pending rows (@pending) whose send time (data_w) is empty or has come (@due).</summary>
    private const string SourceMailDue = "id_folder=@pending AND (data_w IS NULL OR data_w<=@due)";

    /// <summary>The dk_sms columns that the outbound queue reads and writes.</summary>
    private static readonly string[] SourceSmsFields = ["id", "status", "telefon", "tresc", "nadawca", "typ", "data_w", "data_s"];

    /// <summary>Rows whose send time (data_w, @due) and planned time (data_s, @planned) are empty or have come.</summary>
    private const string SmsDue = "(data_w IS NULL OR data_w<=@due) AND (data_s IS NULL OR data_s<=@planned)";

    private void BindSourceMailQueue(
        DbCommand command, IReadOnlyDictionary<string, UtilityColumn> schema)
    {
        var now = DateTimeOffset.Now;
        object due = schema["data_w"].Type.Contains("int", StringComparison.OrdinalIgnoreCase)
            ? now.ToUnixTimeSeconds() : now.LocalDateTime;
        BusinessDb.AddWithValue(command.Parameters, "@due", due);
        BusinessDb.AddWithValue(command.Parameters, "@pending", -95);
        BusinessDb.AddWithValue(command.Parameters, "@uid", _applicationSession!.User.Id);
    }

    /// <summary>
    /// Summarises the signed-in user's queue in one aggregate row over the pending, sending,
    /// uncertain and rejected folders. Column 0 is the highest due id, or 0. Then come the due
    /// count, the pending count, the sending-plus-uncertain count and the rejected count. With 5
    /// pending rows of which 3 are due, the view gets 3 due and 5 - 3 = 2 waiting.
    /// </summary>
    internal Task<SourceMailQueueView> SourceMailQueueViewAsync(
        IConfiguration configuration, CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        await RequireSourceMailDeliveryAsync(c, tx, info, configuration, null, token, discover: true);
        var schema = await WorkspaceSchema(
            c, tx, info, "dk_mails", SourceMailFields, token, false);
        await using var command = Command(c, tx, $"""
            SELECT COALESCE(MAX(CASE WHEN {SourceMailDue} THEN id END),0),
                COUNT(CASE WHEN {SourceMailDue} THEN 1 END),
                COUNT(CASE WHEN id_folder=@pending THEN 1 END),
                COUNT(CASE WHEN id_folder IN (@sending,@uncertain) THEN 1 END),
                COUNT(CASE WHEN id_folder=@rejected THEN 1 END)
            FROM {Qualified(info.Database, "dk_mails")}
            WHERE {SourceMailOwned} AND id_folder IN (@pending,@sending,@uncertain,@rejected)
            """);
        BindSourceMailQueue(command, schema);
        BusinessDb.AddWithValue(command.Parameters, "@sending", -96);
        BusinessDb.AddWithValue(command.Parameters, "@uncertain", -97);
        BusinessDb.AddWithValue(command.Parameters, "@rejected", -98);
        await using var row = await command.ExecuteReaderAsync(token);
        // An aggregate without GROUP BY always returns exactly one row, so on an empty queue the
        // counts read 0 and COALESCE turns the missing maximum into 0.
        await row.ReadAsync(token);
        var due = row.GetInt64(1);
        return new SourceMailQueueView(WorkspaceScope(info), row.GetInt64(0).ToString(CultureInfo.InvariantCulture),
            due, row.GetInt64(2) - due, row.GetInt64(3), row.GetInt64(4));
    }, ct);

    /// <summary>
    /// Returns at most ten of the user's due mail ids, in ascending order, and never one above
    /// through. With plannerOnly, only rows whose msgid ends with the fixed suffix bound below are
    /// kept; the leading % makes LIKE match any prefix.
    /// </summary>
    internal Task<long[]> SourceMailDueIdsAsync(
        IConfiguration configuration, string? scope, long through, CancellationToken ct,
        bool plannerOnly = false) => QueryAsync(async (c, tx, info, token) =>
    {
        await RequireSourceMailDeliveryAsync(c, tx, info, configuration, scope, token);
        var schema = await WorkspaceSchema(
            c, tx, info, "dk_mails", SourceMailFields, token, false);
        var providerReminder = plannerOnly ? " AND msgid LIKE @reminder" : "";
        await using var command = Command(c, tx, $"""
            SELECT id FROM {Qualified(info.Database, "dk_mails")}
            WHERE {SourceMailOwned} AND {SourceMailDue} AND id<=@through{providerReminder}
            ORDER BY id LIMIT 10
            """);
        BindSourceMailQueue(command, schema);
        BusinessDb.AddWithValue(command.Parameters, "@through", through);
        if (plannerOnly)
        {
            BusinessDb.AddWithValue(command.Parameters, "@reminder",
                "%@planner-reminder.desktop.selsalin.invalid");
        }
        // An empty array means nothing is due up to through.
        await using var rows = await command.ExecuteReaderAsync(token);
        var ids = new List<long>();
        while (await rows.ReadAsync(token)) ids.Add(rows.GetInt64(0));
        return ids.ToArray();
    }, ct);

    /// <summary>
    /// Claims one due queue row of the signed-in user for sending: its MIME body and sending account
    /// are read and the row moves to the sending folder, or null when another sender was first.
    /// </summary>
    internal Task<SourceMailClaim?> ClaimSourceMailAsync(
        IConfiguration configuration, string scope, long id, CancellationToken ct,
        bool plannerOnly = false) => MutateAsync(configuration,
        new SourceMailClaimer { session = this, configuration = configuration, scope = scope, id = id, plannerOnly = plannerOnly }.ClaimSourceMailAsync,
        true, ct);

    /// <summary>
    /// Turns a MIME parse failure into the 422 queue error; other exceptions, cancellation among
    /// them, pass through unchanged.
    /// </summary>
    internal static MimeKit.MimeMessage LoadSourceMime(Stream stream, CancellationToken ct)
    {
        try { return MimeKit.MimeMessage.Load(stream, ct); }
        catch (FormatException) { throw InvalidSourceMime(); }
    }

    /// <summary>
    /// Also covers a sender mismatch, as its message says, so callers can reuse it for that case.
    /// </summary>
    private static ApiException InvalidSourceMime() => new(
        422, "source_mail_mime", "Wiadomość w kolejce ma niekompletną treść MIME lub niezgodnego nadawcę.");

    /// <summary>
    /// Moves a claimed mail from the sending folder to the given status. The update succeeds only
    /// if the row still belongs to the user and is still in the sending folder. Any affected count
    /// other than 1, such as 0 after another process moved it, gives 409.
    /// </summary>
    internal Task CompleteSourceMailAsync(
        IConfiguration configuration, string scope, long id, int status, CancellationToken ct)
        => MutateAsync(configuration, async (c, tx, info, token) =>
    {
        await RequireSourceMailDeliveryAsync(c, tx, info, configuration, scope, token);
        await WorkspaceSchema(c, tx, info, "dk_mails", ["id", "id_folder", "add_id_users"], token, true);
        await using var update = Command(c, tx, $"UPDATE {Qualified(info.Database, "dk_mails")} SET id_folder=@status WHERE id=@id AND {SourceMailOwned} AND id_folder=@sending");
        BusinessDb.AddWithValue(update.Parameters, "@id", id);
        BusinessDb.AddWithValue(update.Parameters, "@uid", _applicationSession!.User.Id);
        BusinessDb.AddWithValue(update.Parameters, "@sending", -96);
        BusinessDb.AddWithValue(update.Parameters, "@status", status);
        if (await update.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409,
            "source_mail_queue_changed", "Wpis kolejki zmienił się podczas wysyłania.");
        return true;
    }, true, ct);

    /// <summary>
    /// Converts now separately for data_w and data_s, since the two columns may differ. An
    /// int-typed data_w gets Unix seconds while a datetime data_s gets the local time.
    /// </summary>
    private static void SourceSmsClock(DbCommand command, IReadOnlyDictionary<string, UtilityColumn> schema)
    {
        var now = DateTimeOffset.Now;
        object Value(string name) => schema[name].Type.Contains("int", StringComparison.OrdinalIgnoreCase)
            ? now.ToUnixTimeSeconds() : now.LocalDateTime;
        BusinessDb.AddWithValue(command.Parameters, "@due", Value("data_w"));
        BusinessDb.AddWithValue(command.Parameters, "@planned", Value("data_s"));
    }

    /// <summary>
    /// Counts the SMS queue like the mail view, with md: status strings in place of folder numbers
    /// and no owner filter, so every queued SMS is counted. It also reports whether SMS sending is
    /// configured.
    /// </summary>
    internal Task<SourceSmsQueueView> SourceSmsQueueViewAsync(
        IConfiguration configuration, CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        await RequireOutbound(c, tx, info, configuration, null, token, true);
        var schema = await WorkspaceSchema(
            c, tx, info, "dk_sms", SourceSmsFields, token, false);
        var configured = true;
        try
        {
            // Only the three listed codes turn into configured = false; any other error from the
            // settings read aborts the whole view.
            await OutboundSmsSettings(c, tx, info, token);
        }
        catch (ApiException ex) when (ex.Code is "sms_configuration" or "sms_device_unsupported" or "workspace_schema")
        {
            configured = false;
        }
        await using var command = Command(c, tx, $"""
            SELECT COALESCE(MAX(CASE WHEN status=@queued AND {SmsDue} THEN id END),0),
                COUNT(CASE WHEN status=@queued AND {SmsDue} THEN 1 END),
                COUNT(CASE WHEN status=@queued THEN 1 END),
                COUNT(CASE WHEN status IN (@inFlight,@uncertain) THEN 1 END),
                COUNT(CASE WHEN status=@rejected THEN 1 END)
            FROM {Qualified(info.Database, "dk_sms")}
            WHERE status IN (@queued,@inFlight,@uncertain,@rejected)
            """);
        SourceSmsClock(command, schema);
        BusinessDb.AddWithValue(command.Parameters, "@queued", "md:queued");
        BusinessDb.AddWithValue(command.Parameters, "@inFlight", "md:sending");
        BusinessDb.AddWithValue(command.Parameters, "@uncertain", "md:uncertain");
        BusinessDb.AddWithValue(command.Parameters, "@rejected", "md:rejected");
        await using var row = await command.ExecuteReaderAsync(token);
        await row.ReadAsync(token);
        var due = row.GetInt64(1);
        return new SourceSmsQueueView(WorkspaceScope(info), row.GetInt64(0).ToString(CultureInfo.InvariantCulture),
            due, row.GetInt64(2) - due, row.GetInt64(3), row.GetInt64(4), configured);
    }, ct);

    /// <summary>
    /// Returns at most ten queued, due SMS ids at or below through, in ascending order. Unlike the
    /// mail queue it does not filter by owner.
    /// </summary>
    internal Task<long[]> SourceSmsDueIdsAsync(
        IConfiguration configuration, string? scope, long through, CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
    {
        await RequireOutbound(c, tx, info, configuration, scope, token);
        var schema = await WorkspaceSchema(
            c, tx, info, "dk_sms", SourceSmsFields, token, false);
        await using var command = Command(c, tx, $"""
            SELECT id FROM {Qualified(info.Database, "dk_sms")}
            WHERE status=@queued AND id<=@through AND {SmsDue}
            ORDER BY id LIMIT 10
            """);
        SourceSmsClock(command, schema);
        BusinessDb.AddWithValue(command.Parameters, "@queued", "md:queued");
        BusinessDb.AddWithValue(command.Parameters, "@through", through);
        await using var reader = await command.ExecuteReaderAsync(token);
        var ids = new List<long>();
        while (await reader.ReadAsync(token)) ids.Add(reader.GetInt64(0));
        return ids.ToArray();
    }, ct);

    /// <summary>Claims one due SMS of the queue for sending, or null when another sender was first.</summary>
    internal Task<SourceSmsClaim?> ClaimSourceSmsAsync(
        IConfiguration configuration, string scope, long id, CancellationToken ct)
        => MutateAsync(configuration, (c, tx, info, token) => ClaimSourceSmsAsync(c, tx, info, configuration, scope, id, token), true, ct);

    /// <summary>
    /// Stores the final status and the provider's id in uid, but only while the row is still
    /// md:sending. Any affected count other than 1 gives 409.
    /// </summary>
    internal Task CompleteSourceSmsAsync(
        IConfiguration configuration, string scope, long id, string status, string providerId,
        CancellationToken ct) => MutateAsync(configuration, async (c, tx, info, token) =>
    {
        await RequireOutbound(c, tx, info, configuration, scope, token);
        // Unlike the due-ids query, this schema check covers only the three columns the update
        // writes or matches on: id, status and uid.
        await WorkspaceSchema(c, tx, info, "dk_sms", ["id", "status", "uid"], token, true);
        await using var command = Command(c, tx, $"UPDATE {Qualified(info.Database, "dk_sms")} SET status=@status,uid=@uid WHERE id=@id AND status=@sending");
        BusinessDb.AddWithValue(command.Parameters, "@status", status);
        BusinessDb.AddWithValue(command.Parameters, "@uid", providerId);
        BusinessDb.AddWithValue(command.Parameters, "@id", id);
        BusinessDb.AddWithValue(command.Parameters, "@sending", "md:sending");
        if (await command.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409, "sms_queue_changed", "Wpis kolejki zmienił się podczas przekazywania SMS.");
        return true;
    }, true, ct);
}
