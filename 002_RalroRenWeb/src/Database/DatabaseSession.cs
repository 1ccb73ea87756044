/*
 * Holds one database session's state for the web application: connection settings, the pooled data
 * source, caches, the signed-in application user and the services passed to the primary
 * constructor. The add-on list preview and the integration inspection both run inside a ReadAsync
 * callback, which supplies the connection, transaction, connection info and token. Each one
 * requires a signed-in application user and a current utility Administrator. It then checks that
 * the table is listed in the catalogue and allowed, and that the required columns have the
 * expected types, before it runs SQL built only from quoted identifiers. Login options are read
 * through an external source when the external protocol is MSSQL, and through ReadAsync otherwise.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Net.Pop3;
using MailKit.Security;
using RalroRen.Web;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Modules;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using RalroRen.Web.Schema;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Attachments;
using RalroRen.Web.Navigation;
using RalroRen.Web.Database.Providers;
using MimeKit;
using MySqlConnector;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Aztec;
using ZXing.Maxicode;
using ZXing.Datamatrix;
using ZXing.PDF417;
using AngleSharp;
using AngleSharp.Html.Parser;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession(RememberedCredentials? rememberedCredentials = null, ApplicationLoginSelection? applicationLoginSelection = null, Microsoft.Extensions.Configuration.IConfiguration? schemaConfiguration = null, ProgramSelection? programs = null, LicenseService? licenses = null, ErrorJournal? errors = null, ModuleStartupRuntime? startup = null, SqlLiveTrace? sqlTrace = null, ThumbnailCache? thumbnails = null, TimeProvider? clock = null, ModuleAccessCatalog? moduleAccessCatalog = null, Func<Tools.ReferenceCurrencyImport>? referenceCurrencies = null) : IAsyncDisposable
{
    private const int MaximumLoginChoices = 10_000;
    /// <summary>
    /// Polish diagnostic saying this version accepts only Administrator logins (group 0) and
    /// read-only accounts (group 9), and that other groups need their permissions handled first.
    /// </summary>
    private const string LoginScopeDiagnostic =
        "Ta wersja obsługuje logowanie Administratora (grupa 0) i konta tylko do odczytu (grupa 9). " +
        "Logowanie pozostałych grup wymaga obsługi ich uprawnień.";
    /// <summary>
    /// Stays null until an application login succeeds. The add-on methods copy it into a local
    /// once, so a concurrent logout cannot change it between the null check and the later use of
    /// User.Id.
    /// </summary>
    private ApplicationLoginResult? _applicationSession;

    /// <summary>Currently implemented native document-attachment rebuild threshold.</summary>
    private const int AttachmentRebuildLimit = 2_000;

    /// <summary>Accepted Legacy document attachment size in bytes.</summary>
    public const long AttachmentMaximumBytes = 20L * 1024 * 1024;

    /// <summary>The attachment settings stored in the Legacy configuration table (as SaveAttachmentSettingsAsync writes them).</summary>
    private static readonly string[] AttachmentConfigNames = ["zalaczniki", "zalaczniki_ftp", "zalaczniki_port", "zalaczniki_uzytkownik",
        "zalaczniki_haslo", "zalaczniki_katalogzdalny", "zalaczniki_katalogzdalny_zal", "zalaczniki_katalog", "weryfikuj_zalaczniki", "g5_zalaczniki_ftps"];

    private MySqlDataSource? _sessionDataSource;

    /// <summary>Session-scoped variable cache. Keys include account, separate source, and version signature.</summary>
    private SourceVariableCache? _sourceVariables;
    /// <summary>Process-wide source and table graph; Admin and ordinary users share the same complementary base.</summary>
    private readonly SourceExistenceCache _sourceExistence = new(schemaConfiguration);
    /// <summary>
    /// Falls back to the system clock when no TimeProvider is injected, so tests can control cache
    /// expiry while production uses real time.
    /// </summary>
    private readonly TimeProvider _variableCacheClock = clock ?? TimeProvider.System;
    /// <summary>Modules, menus and main tables that the access profiles hide; absent, no profile hides anything.</summary>
    private readonly ModuleAccessCatalog? _moduleAccessCatalog = moduleAccessCatalog;
    /// <summary>The host's currency import, resolved on each call: the import is itself built over this session.</summary>
    private readonly Func<Tools.ReferenceCurrencyImport>? _referenceCurrencies = referenceCurrencies;
    private DbConnectionRequest? _sqlServerSettings;
    private const int CommandTimeoutSeconds = 30;

    /// <summary>Schema inspection may read many catalogues on a large installation. The API wall-clock
    /// request timeout still applies; this does not wait indefinitely for the database engine.</summary>
    internal const int SchemaCommandTimeoutSeconds = 120;
    private const int MaximumTextLength = 16_384;

    /// <summary>Raw password is retained only long enough to detect database-engine version.
    /// Connections use MySqlDataSource; credentials are not exposed through a public session object.</summary>
    private string? _connectionString;
    private ConnectionInfo? _connectionInfo;
    private readonly RememberedCredentials? _rememberedCredentials = rememberedCredentials;
    private readonly ApplicationLoginSelection? _applicationLoginSelection = applicationLoginSelection;
    /// <summary>
    /// Gets an empty configuration when none is supplied, so synchronization always has a non-null
    /// IConfiguration. _schemaConfiguration below keeps the original value, which may be null.
    /// </summary>
    private readonly ModuleSchemaSynchronization _moduleSchemaSynchronization =
        new(schemaConfiguration ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _schemaConfiguration = schemaConfiguration;
    private readonly ProgramSelection? _programs = programs;
    private readonly LicenseService? _licenses = licenses;
    private readonly ErrorJournal? _errors = errors;
    private readonly ModuleStartupRuntime? _startup = startup;
    private readonly SqlLiveTrace? _sqlTrace = sqlTrace;
    private readonly ThumbnailCache? _thumbnails = thumbnails;
    private LegacyApplicationLease? _applicationLease;
    private string? _licenseSessionNotice;
    private bool _deferApplicationLeaseWriteLock;
    /// <summary>
    /// Read through Interlocked.Read so the 64-bit value is never torn on platforms without atomic
    /// 64-bit loads.
    /// </summary>
    private long _catalogRevision;

    /// <summary>Monotonic catalogue revision. Module selection and source rows move the client together.</summary>
    public long CatalogRevision => Interlocked.Read(ref _catalogRevision);

    /// <summary>
    /// Attaches one TransactionCatalog to each DbTransaction without keeping the transaction alive.
    /// An entry becomes collectable together with its transaction, so nothing needs to be removed
    /// by hand.
    /// </summary>
    private static readonly ConditionalWeakTable<DbTransaction, TransactionCatalog> Catalogs = new();
    private const int DuplicateRowLimit = 50_000;
    private const int DuplicateGroupLimit = 200;
    private DbConnectionRequest? _externalSettings;
    private const string FiscalSaleJournal = "dk_meteoryt_fiscal_sale";
    /// <summary>
    /// Values formatted with this culture use Polish conventions, such as a comma as the decimal
    /// separator, whatever the server's culture is.
    /// </summary>
    private static readonly CultureInfo FiscalCulture = CultureInfo.GetCultureInfo("pl-PL");

    private const int GlobalSearchPerTable = 20;
    private const string GooglePlanner = "dk_planner";

    /// <summary>The task columns that the Google calendar import reads and writes.</summary>
    private static readonly string[] GooglePlannerFields =
    [
        "id", "gid", "gcid", "tytul", "opis", "caly_dzien", "termin_start", "termin_koniec", "add_time", "add_id_users",
        "modyf_time", "modyf_id_users", "id_oddzial", "id_opiekun"
    ];

    private const string GoogleDeleteQueue = "g5_google_delete";

    /// <summary>Legacy offline queue, shared by bi_google.cron_offline.</summary>
    private const string GoogleDeleteTable = "dk_offlinebuf";

    private const string LegacyDesignOwner = "(add_id_users=@owner OR own_public=1)";

    /// <summary>DK_DESIGN fields used by bi_export document rendering.</summary>
    private static readonly string[] LegacyDesignColumns = ["id", "add_id_users", "own_public", "opis", "wersja"];

    /// <summary>DK_DESIGN_FIELDS collection, range and sheet fields used by the Legacy renderer.</summary>
    private static readonly string[] LegacyFieldColumns =
    [
        "id_design", "id", "typ", "rok", "miesiac", "rozmiar_c", "rozmiar_v",
        "sheet_width", "sheet_margin_top", "sheet_margin_right",
        "sheet_margin_bottom", "sheet_margin_left", "extra1"
    ];

    private const string GsJournal = "gs_pliki";
    private SourceNoModalRefreshCommand? _lifecycleListRefresh;

    /// <summary>Previews one add-on table of the database for the current Administrator.</summary>
    public async Task<RowPreview> PreviewAddonsAsync(string kind, int limit = 50, int offset = 0, CancellationToken ct = default)
    {
        // Resolved first, so an unknown kind fails with 400 before the range checks and before any
        // database work.
        var definition = AddonsDefinition(kind);
        // Accepted ranges are 1–200 rows and offsets 0–5000. Anything outside is rejected rather
        // than clamped.
        if (limit is < 1 or > 200)
            throw new ApiException(400, "invalid_limit", "Liczba wierszy musi wynosić od 1 do 200.");
        if (offset is < 0 or > 5_000)
            throw new ApiException(400, "invalid_offset", "Przesunięcie musi wynosić od 0 do 5000.");
        // The try/catch around the whole read turns generic tools schema and administrator errors
        // into the add-on specific 422 and 403 errors. Any other exception passes through
        // unchanged.
        try { return await ReadAsync(async (connection, transaction, info, token) =>
        {
            var application = _applicationSession;
            if (application is null) throw AddonsLoginRequired();
            // Order matters. The catalogue is read once, then used to verify the Administrator,
            // then to confirm the table exists, before the table allow-list and column schema are
            // consulted.
            var catalog = await ReadCatalogAsync(connection, transaction, info.Database, token);
            await RequireCurrentUtilityAdministratorAsync(connection, transaction, info.Database, catalog, application.User.Id, token);
            RequireUtilityTable(catalog, definition.Table);
            await RequireTableAllowedAsync(definition.Table, token, verified: true);
            var schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, definition.Table, token);
            ValidateAddonsSchema(definition, schema);
            // Keeps the definition's columns that exist in this database, spelled with the
            // schema's own casing. Absent optional columns are silently dropped. Required ones
            // were already enforced by ValidateAddonsSchema, which also guarantees the id column
            // used for ORDER BY.
            var available = definition.Columns.Where(schema.ContainsKey).Select(name => schema[name].Name).ToArray();
            var columns = string.Join(",", available.Select(QuoteIdentifier));
            // Table and column names come from the schema and pass through QuoteIdentifier. Only
            // limit and offset are bound as parameters.
            var sql = $"SELECT {columns} FROM {Qualified(info.Database, definition.Table)} " +
                $"ORDER BY {QuoteIdentifier(schema["id"].Name)} DESC LIMIT @limit OFFSET @offset";
            await using var command = CreateCommand(connection, transaction, sql);
            // Asks for one extra row to learn whether more exist. With limit 50 the query returns
            // up to 51 rows; the 51st sets hasMore and is discarded.
            BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1);
            BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
            await using var reader = await command.ExecuteReaderAsync(token);
            var visibleColumns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var rows = new List<IReadOnlyList<object?>>(limit);
            var hasMore = false;
            while (await reader.ReadAsync(token))
            {
                // Stops at the extra row without adding it, so rows never holds more than limit
                // entries.
                if (rows.Count == limit) { hasMore = true; break; }
                var row = new object?[reader.FieldCount];
                for (var index = 0; index < row.Length; index++)
                    if (reader.IsDBNull(index)) row[index] = null;
                    else if (reader.GetFieldType(index) == typeof(byte[]))
                    {
                        // With a null buffer GetBytes returns the field's total length, so binary
                        // cells appear only as their size, for example "[dane binarne: 1024 B]",
                        // and their content is never copied.
                        var bytes = reader.GetBytes(index, 0, null, 0, 0);
                        row[index] = "[dane binarne: " + bytes.ToString(CultureInfo.InvariantCulture) + " B]";
                    }
                    else if (reader.GetFieldType(index) == typeof(decimal))
                    {
                        // Decimals are turned into text by BusinessDb.DecimalText instead of
                        // FormatCell, so their rendering follows that helper.
                        row[index] = BusinessDb.DecimalText(reader, index);
                    }
                    else row[index] = FormatCell(reader.GetValue(index));
                rows.Add(row);
            }
            // Echoes the requested limit and offset so the client can page on from them.
            return new RowPreview(definition.Table, visibleColumns, rows, limit, offset, hasMore);
        }, ct); }
        catch (ApiException exception) when (exception.Code == "tools_schema_unsupported")
        { throw AddonsSchemaUnsupported(); }
        catch (ApiException exception) when (exception.Code == "tools_admin_required")
        { throw AddonsAdministratorRequired(); }
    }

    /// <summary>Reads only the local integration-profile list; remote endpoints remain untouched.</summary>
    public async Task<AddonSyncInspection> InspectAddonSyncAsync(CancellationToken ct = default)
    {
        try { return await ReadAsync(async (connection, transaction, info, token) =>
        {
            var application = _applicationSession;
            if (application is null) throw AddonsLoginRequired();
            var catalog = await ReadCatalogAsync(connection, transaction, info.Database, token);
            await RequireCurrentUtilityAdministratorAsync(connection, transaction, info.Database, catalog, application.User.Id, token);
            // Plain string equality, so the table name must match "dk_extdb" exactly, including
            // case.
            var present = catalog.Any(table => table.Name == "dk_extdb");
            if (!present)
                return AddonsSyncResult(info, false, null,
                    "W tej bazie nie ma tabeli integracji dk_extdb. G5 nie tworzy jej podczas sprawdzania i nie wykonuje synchronizacji.");
            RequireUtilityTable(catalog, "dk_extdb");
            await RequireTableAllowedAsync("dk_extdb", token, verified: true);
            var schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_extdb", token);
            ValidateAddonsSchema(AddonsDefinition("integrations"), schema);
            // Counts only profiles whose status column equals 1, using the column name spelled as
            // the schema reports it.
            var countSql = $"SELECT COUNT(*) FROM {Qualified(info.Database, "dk_extdb")} WHERE {QuoteIdentifier(schema["status"].Name)}=1";
            await using var count = CreateCommand(connection, transaction, countSql);
            // Convert.ToInt64 accepts whichever numeric type the provider returns for COUNT(*).
            var enabled = Convert.ToInt64(await count.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
            var result = AddonsSyncResult(info, true, enabled, "Sprawdzono lokalną konfigurację integracji.");
            // Passes on whether dk_extdb has a row_status column, so the Presta order step can
            // adapt to that schema variant.
            return await WithPrestaOrdersAsync(result, connection, transaction, info,
                schema.ContainsKey("row_status"), token);
        }, ct); }
        catch (ApiException exception) when (exception.Code == "tools_schema_unsupported")
        { throw AddonsSchemaUnsupported(); }
        catch (ApiException exception) when (exception.Code == "tools_admin_required")
        { throw AddonsAdministratorRequired(); }
    }

    /// <summary>
    /// The fifth constructor argument is always false here. Every result carries the same three
    /// Polish notes about the Pascal synchronization adapters, permission and licence rules with
    /// warehouse and branch mapping, and handling of service connections and writes.
    /// </summary>
    private static AddonSyncInspection AddonsSyncResult(
        ConnectionInfo info, bool present, long? count, string diagnostic) => new(
        ConnectionId(info), info.Database, present, count, false, diagnostic,
        [
            "Adaptery Pascal Synchronizuj_KQS i Synchronizuj_pos oraz ich API hosta.",
            "Reguły uprawnień i licencji oraz mapowanie magazynów i oddziałów.",
            "Osobna obsługa połączeń z usługami i zapisów wykonywanych przez synchronizację."
        ]);

    /// <summary>
    /// Each entry gives the table, the columns to show, the columns that must be integers and the
    /// columns that must be text. For example, "mail-blacklist" reads id and email from
    /// dk_blacklist and requires id to be an integer and email to be text. An unknown kind throws
    /// 400.
    /// </summary>
    private static AddonsPreviewDefinition AddonsDefinition(string kind) => kind switch
    {
        "sms-history" => new("dk_sms", ["id", "nadawca", "telefon", "status", "tresc", "data_w", "data_s", "typ",
            "nazwa", "przeczytane", "add_time", "modyf_time"], ["id"], ["telefon", "status", "tresc"]),
        "integrations" => new("dk_extdb", ["id", "ftyp", "ftytul", "status", "fprotocol", "id_magazynu", "id_oddzial"],
            ["id", "status", "ftyp"], ["ftytul"]),
        "mailboxes" => new("dk_mailbox", ["id", "nazwa", "email", "podpis", "aktywne", "domyslne", "id_opiekun",
            "typ", "add_time", "modyf_time"], ["id", "aktywne", "id_opiekun"], ["nazwa", "email"]),
        "mail-blacklist" => new("dk_blacklist", ["id", "email"], ["id"], ["email"]),
        "mailing" => new("dk_mailing", ["id", "temat", "status", "idm", "od_email", "data_start", "add_time", "modyf_time"],
            ["id", "status"], ["temat"]),
        "mass-sms" => new("dk_massms", ["id", "nazwa", "status", "nadawca", "typ", "data_start", "add_time", "modyf_time"],
            ["id", "status"], ["nazwa"]),
        "mail-history" => new("dk_mails", ["id", "idm", "temat", "od_nazwa", "od_email", "do_nazwa", "do_email",
            "data_o", "data_w", "id_folder", "przeczytane", "zalaczniki", "wielkosc", "add_time"], ["id", "idm"], ["temat"]),
        _ => throw new ApiException(400, "addons_kind_invalid", "Nieznana lista dodatków.")
    };

    /// <summary>
    /// A required column that is missing or has the wrong type fails the whole read with 422. There
    /// is no partial preview.
    /// </summary>
    private static void ValidateAddonsSchema(AddonsPreviewDefinition definition,
        IReadOnlyDictionary<string, UtilityColumn> schema)
    {
        foreach (var required in definition.RequiredIntegers)
            if (!schema.TryGetValue(required, out var column) || !IntegerType(column.Type)) throw AddonsSchemaUnsupported();
        foreach (var required in definition.RequiredTexts)
            if (!schema.TryGetValue(required, out var column) || !TextType(column.Type)) throw AddonsSchemaUnsupported();
    }

    private static ApiException AddonsLoginRequired() => new(401, "addons_login_required",
        "Zaloguj się jako użytkownik aplikacji, aby otworzyć dodatki bazy.");

    private static ApiException AddonsAdministratorRequired() => new(403, "addons_admin_required",
        "Dodatki bazy wymagają aktualnego konta Administratora. Zaloguj się ponownie.");

    private static ApiException AddonsSchemaUnsupported() => new(422, "addons_schema_unsupported",
        "Ta baza nie zawiera zgodnej tabeli lub wymaganych pól tej listy dodatków. Odczyt został przerwany.");

    public async Task<ApplicationLoginOptions> GetLoginOptionsAsync(CancellationToken ct = default)
    {
        try
        {
        // The MSSQL path relies on _connectionInfo already being set. The null-forgiving operator
        // only silences the compiler, so a missing value surfaces as a NullReferenceException,
        // which the catch below turns into login_options_failed.
        if (_externalSettings?.Protocol == "MSSQL")
            return await ReadExternalAsync(
                (source, token) => ReadLoginOptionsAsync(source.ApplicationSql(_connectionInfo!.Database), _connectionInfo!, token),
                ct);
        // Otherwise the options are read over the session's own connection and transaction, with
        // the standard 30-second command timeout.
        return await ReadAsync((connection, transaction, info, token) =>
            ReadLoginOptionsAsync(
                new ApplicationSql(connection, transaction, info.Database, CommandTimeoutSeconds),
                info,
                token), ct);
        }
        catch (Exception exception) when (exception is not ApiException
            and not PascalRuntimeException and not OperationCanceledException)
        {
            throw new ApiException(500, "login_options_failed",
                "Nie udało się wczytać listy użytkowników i oddziałów w oknie logowania. Administrator powinien sprawdzić tabele dk_users i dk_oddzialy oraz dostęp konta SQL.", exception);
        }
    }
}
