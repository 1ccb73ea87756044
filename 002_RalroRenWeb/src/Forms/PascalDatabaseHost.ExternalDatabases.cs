/*
 * Opens external source databases for Pascal scripts by matching each connection request against
 * approved profiles in configuration, or against saved rows in dk_extdb when no configured entry
 * fits. Each path checks for a logged-in administrator, counts the attempt against a shared
 * per-operation limit and opens the connection through SourceExternalDatabase inside a transport
 * boundary. The MySQL/MSSQL path also derives PrestaShop order, product and stock scopes and a
 * KSeF gateway from the caller's module, the call site and the host state. The rest of the partial
 * class looks up saved press paths and sends some schema calls to settable async repair delegates.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
	/// <summary>
	/// Dispatches on request.Protocol. Access and DBF return early, Firebird and SQLite need a
	/// configured table allowlist, and every other protocol takes the MySQL/MSSQL profile path.
	/// When prepareProbe is given, the MySQL path passes it the final request instead of opening a
	/// connection.
	/// </summary>
	private async ValueTask<object> OpenSourceExternalDatabaseAsync(DbConnectionRequest request, Action<DbConnectionRequest>? prepareProbe = null)
	{
		if (request.Protocol == "Access")
			return await OpenSourceAccessAsync(request.Database, request.Database);
		if (request.Protocol == "DBF")
			return OpenSourceDbfDatabase(request.Database);
		if (request.Protocol is "Firebird" or "SQLite")
		{
			var sqlite = request.Protocol == "SQLite";
			// A configured entry must match host, port, database, username, role and the password
			// exactly. Username and role compare case-insensitively, with a missing value treated
			// as empty, and the password compares case-sensitively. The first matching entry wins.
			var configured = _sourceConfiguration?.GetSection(sqlite ? "SourceSqliteDatabases" : "SourceFirebirdDatabases").GetChildren().FirstOrDefault(entry => string.Equals(entry["Host"], request.Host, StringComparison.OrdinalIgnoreCase)
				&& int.TryParse(entry["Port"], out var port) && port == request.Port && string.Equals(entry["Database"], request.Database, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(entry["Username"] ?? "", request.Username, StringComparison.OrdinalIgnoreCase) && string.Equals(entry["Password"] ?? "", request.Password, StringComparison.Ordinal)
				&& string.Equals(entry["Role"] ?? "", request.Role ?? "", StringComparison.OrdinalIgnoreCase));
			var approvedTables = configured?.GetSection("Tables").GetChildren().Select(entry => entry.Value).OfType<string>().Where(FormCatalog.ValidIdentifier).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// A missing entry and an entry whose Tables list has no valid identifiers both end
			// here, so these engines never fall back to saved profiles.
			if (approvedTables is not { Count: > 0 })
				throw ExternalDatabaseNotApproved();
			// Approval is checked before the administrator and before the attempt counter, so an
			// unapproved request fails without using up one of the eight attempts.
			RequireExternalDatabaseAdministrator();
			CountExternalDatabaseAttempt();
			return await SourceExternalDatabase.WithTransportBoundaryAsync(async () => await (sqlite
				? SourceExternalDatabase.OpenSqliteAsync(request, approvedTables, cancellationToken)
				: SourceExternalDatabase.OpenFirebirdAsync(request, approvedTables, _sourceConfiguration!, cancellationToken)).ConfigureAwait(false), request.Protocol);
		}
		var isSqlServer = request.Protocol == "MSSQL";
		// For a named MSSQL instance requested with port 0, the port comes from configuration. Any
		// entry with a port in the 1–65535 range is a candidate at first, and the exact port
		// comparison is skipped.
		var resolveInstancePort = isSqlServer && request.SqlServerInstance is not null && request.Port == 0;
		var providerSection = isSqlServer ? "SourceSqlServerDatabases" : "SourceExternalDatabases";
		// This first filter uses only engine, host, port and database. Credentials are matched
		// later, so that "no profile for this endpoint" can be told apart from "wrong
		// credentials".
		var providers = (_sourceConfiguration?.GetSection(providerSection).GetChildren()
			.Where(entry => (string.Equals(entry["Engine"], "mysql", StringComparison.OrdinalIgnoreCase) || string.Equals(entry["Engine"], "mssql", StringComparison.OrdinalIgnoreCase)) && string.Equals(entry["Host"], request.Host, StringComparison.OrdinalIgnoreCase)
			&& (resolveInstancePort ? int.TryParse(entry["Port"], out var instancePort) && instancePort > 0 && instancePort <= 65535 : int.TryParse(entry["Port"], out var port) && port == request.Port)
			&& string.Equals(entry["Database"], request.Database, StringComparison.OrdinalIgnoreCase)).ToArray()) ?? [];
		RequireExternalDatabaseAdministrator();
		// With no configured endpoint the request falls back to a saved dk_extdb profile, which
		// may also replace the port and SslMode.
		var saved = providers.Length == 0;
		var ksefProfile = false;
		if (saved)
			request = UseSavedExternalDatabase(request, out ksefProfile);
		else if (resolveInstancePort)
		{
			var ports = providers.Select(entry => entry.GetValue<int>("Port")).Distinct().ToArray();
			// All candidates must agree on one port. For example, entries on 1433 and 1434
			// collapse to two distinct ports and fail, so the caller has to pass an explicit port.
			if (ports.Length != 1 || ports[0] is < 1 or > 65535)
				throw new ApiException(422, "source_extdb_mssql_port", "Profil nazwanej instancji MSSQL wymaga jednego poprawnego portu TCP. Przy kilku portach podaj port w wywołaniu.") { IsValidation = true };
			request = request with { Port = ports[0] };
		}
		// Credentials and role compare exactly here. MSSQL entries must also match the instance
		// name. MySQL entries must match the protocol and the TLS settings, where an absent
		// request TLS block means every TLS field must be empty in the entry.
		var entries = providers.Where(entry => entry["Username"] == request.Username && (entry["Password"] ?? "") == request.Password && entry["Role"] == request.Role
			&& (isSqlServer ? string.Equals(entry["Instance"] ?? "", request.SqlServerInstance ?? "", StringComparison.OrdinalIgnoreCase)
				: entry["Protocol"] == request.Protocol && (entry["SslMode"] ?? "") == (request.MySqlTls is null ? "" : request.SslMode) && (entry["Ca"] ?? "") == (request.MySqlTls?.CaFile ?? "")
					&& (entry["Cert"] ?? "") == (request.MySqlTls?.CertificateFile ?? "") && (entry["Key"] ?? "") == (request.MySqlTls?.KeyFile ?? ""))).ToArray();
		var provider = entries.FirstOrDefault();
		var orderShop = default(long?);
		// Order import applies only when the caller is extdb_scripts.import_presta in module
		// 00_system and a PrestaShop profile is active.
		var prestaOrders = !isSqlServer && IsPrestaSource("import_presta") && _prestaProfile.HasValue;
		if (prestaOrders)
		{
			var orderProviders = entries.Where(entry => entry.GetSection("PrestaOrders").Exists()).ToArray();
			if (orderProviders.Length != 0)
			{
				var orderProvider = orderProviders.Where(entry => entry["Username"] == request.Username && (entry["Password"] ?? "") == request.Password && entry["Role"] == request.Role
					&& entry["Protocol"] == request.Protocol && (entry["SslMode"] ?? "") == (request.MySqlTls is null ? "" : request.SslMode) && (entry["Ca"] ?? "") == (request.MySqlTls?.CaFile ?? "")
					&& (entry["Cert"] ?? "") == (request.MySqlTls?.CertificateFile ?? "") && (entry["Key"] ?? "") == (request.MySqlTls?.KeyFile ?? "")).ToArray();
				// Exactly one credential-matching entry may carry PrestaOrders, and its ShopId
				// must be a plain positive integer with no sign or spaces. That entry then
				// replaces the default provider.
				if (orderProvider.Length != 1 || !long.TryParse(orderProvider[0]["PrestaOrders:ShopId"], NumberStyles.None, CultureInfo.InvariantCulture, out var configuredOrderShop) || configuredOrderShop <= 0)
					throw SourceExternalDatabase.PrestaOrderShopError("Podaj jeden zakres PrestaOrders z dodatnim ShopId dla tego profilu.");
				provider = orderProvider[0];
				orderShop = configuredOrderShop;
			}
		}
		var prestaWriteProvider = default(IConfigurationSection);
		var productScope = default(SourceExternalDatabase.PrestaProductScope);
		if (!isSqlServer && IsPrestaSource("sync_products") && _prestaProfile is { } prestaProductsProfile)
		{
			var profile = prestaProductsProfile;
			// At most one credential-matching entry may define PrestaScope. When none does,
			// productScope stays (null, null).
			var productProviders = entries.Where(entry => HasSection(entry, "PrestaScope")).ToArray();
			if (productProviders.Length > 1)
				throw new ApiException(422, "source_extdb_presta_profile", "Profil PrestaShop ma kilka konfiguracji zakresu produktów dla tego połączenia.");
			productScope = new(null, null);
			if (productProviders.Length == 1)
			{
				provider = productProviders[0];
				var write = HasSection(provider, "PrestaStock") ? provider.GetSection("PrestaStock") : null;
				// The write shop comes from PrestaStock:ShopId, falling back to PriceShopId. The
				// catalog shop from PrestaProducts must agree with it when both exist. For
				// example, catalog 2 and stock 2 pass, while catalog 2 and stock 3 throw.
				var writeShopId = SourceExternalDatabase.ProductScopeId(write?["ShopId"]) ?? SourceExternalDatabase.ProductScopeId(write?["PriceShopId"]);
				var writeGroupId = SourceExternalDatabase.ProductScopeId(write?["ShopGroupId"]);
				var catalogShopId = HasSection(provider, "PrestaProducts") ? SourceExternalDatabase.ProductScopeId(provider["PrestaProducts:ShopId"]) : null;
				if (HasSection(provider, "PrestaProducts") && catalogShopId is null)
					throw SourceExternalDatabase.PrestaProductScopeError("Podaj dodatni PrestaProducts:ShopId dla tego profilu.");
				if (catalogShopId is not null && writeShopId is not null && catalogShopId != writeShopId)
					throw SourceExternalDatabase.PrestaProductScopeError("Sklep katalogu musi odpowiadać sklepowi zapisu PrestaStock.");
				productScope = new(catalogShopId ?? writeShopId, writeGroupId);
				// The stock section is kept as a write target only when the operation allows
				// writes and the transaction has a PrestaShop write operation.
				if (PrestaWriteOperation.For(transaction) is not null && allowWrite)
					prestaWriteProvider = write;
			}
		}
		// Configured endpoints with no credential match are rejected. When TLS material was sent,
		// the TLS-specific error is raised instead.
		if (provider is null && !saved)
			throw request.MySqlTls is null ? ExternalDatabaseNotApproved() : SourceExternalDatabase.InvalidTls();
		var tables = provider?.GetSection("Tables").GetChildren().Select(entry => entry.Value).OfType<string>().Where(FormCatalog.ValidIdentifier)
			.ToHashSet(StringComparer.Ordinal);
		// A provider without valid tables sends the request to a saved profile, if that has not
		// already happened, and tables is passed on as null.
		if (tables is not { Count: > 0 })
		{
			if (!saved)
				request = UseSavedExternalDatabase(request, out ksefProfile);
			tables = null;
		}
		// For MSSQL this is the last counted step, and the TLS validation and PrestaShop handling
		// below are skipped.
		CountExternalDatabaseAttempt();
		if (isSqlServer)
			return await SourceExternalDatabase.WithTransportBoundaryAsync(async () => await SourceExternalDatabase.OpenSqlServerAsync(request, tables, cancellationToken).ConfigureAwait(false), request.Protocol);
		request = SourceExternalDatabase.ValidateTls(request);
		// The probe runs after TLS validation and the attempt count, but before any PrestaShop
		// order lock is taken, and then returns nil.
		if (prepareProbe is not null)
		{
			prepareProbe(request);
			return PascalNil.Instance;
		}
		Action<string, PascalTableObject, bool>? orderCursor = null;
		PascalDatabaseHost.PrestaOrderPosition? orderResume = null;
		if (prestaOrders && _prestaProfile is { } prestaOrderProfile)
		{
			var profileId = prestaOrderProfile;
			// Takes the lock on the order profile for the configured shop and gets the resume
			// position, which is later passed to OpenAsync with CapturePrestaOrders as the cursor
			// callback.
			orderResume = LockPrestaOrderProfile(profileId, orderShop);
			orderCursor = CapturePrestaOrders;
		}
		RalroRen.Web.Database.PrestaWriteOperation.Target? stockTarget = null;
		// Exactly one of ShopId and ShopGroupId must be positive, and missing values count as 0.
		// For example, shop 3 with group 0 is accepted, while 3 and 2 together, or 0 and 0, leave
		// stockTarget null.
		if (prestaWriteProvider is not null && long.TryParse(prestaWriteProvider["ShopId"] ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out var stockShop)
			&& long.TryParse(prestaWriteProvider["ShopGroupId"] ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out var stockGroup) && ((stockShop > 0 && stockGroup == 0) || (stockGroup > 0 && stockShop == 0)))
		{
			long.TryParse(prestaWriteProvider["PriceShopId"], NumberStyles.None, CultureInfo.InvariantCulture, out var stockPriceShop);
			// A failed parse leaves the price shop at 0. The price shop is kept for group targets
			// and when it equals the stock shop. For example, shop 3 with price shop 3 gives 3,
			// shop 3 with price shop 5 gives 0, and group 2 with price shop 5 gives 5.
			stockTarget = new(request, stockShop, stockGroup, stockShop == 0 || stockShop == stockPriceShop ? stockPriceShop : 0);
		}
		var gateway = allowWrite && SourceModule == "04_faktury" && ksefProfile ? KsefGatewayOperation.For(transaction) : null;
		// The KSeF gateway needs exactly one active dk_extdb row of type 10. Zero or several such
		// rows both fail.
		if (gateway is not null && Scalar("SELECT COUNT(*) FROM dk_extdb WHERE status=1 AND ftyp=10", "0", 0) != "1")
			throw new ApiException(422, "ksef_gateway_profile_ambiguous", "Pozostaw jeden aktywny profil bramki KSeF, aby dane SQL i API trafiały do tej samej bramki.") { IsUserNotice = true };
		if (gateway is not null && request.Database.Equals(info!.Database, StringComparison.OrdinalIgnoreCase) && request.Port == info.Port
			&& (request.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase) || (IsGatewayLoopback(request.Host) && IsGatewayLoopback(info.Host))))
			throw new ApiException(422, "ksef_gateway_main_database", "Profil KSeF wskazuje bieżącą bazę programu. Wybierz osobną bazę bramki.") { IsUserNotice = true };
		// The stock write operation is resolved lazily through a delegate. That delegate yields an
		// operation only while the active caller is extdb_scripts.sync_stock.
		return await SourceExternalDatabase.WithTransportBoundaryAsync(async () => await (request.Protocol switch
		{
			"Firebird" => SourceExternalDatabase.OpenFirebirdAsync(request, tables!, _sourceConfiguration!, cancellationToken),
			_ => SourceExternalDatabase.OpenAsync(request, tables!, cancellationToken, stockTarget, _prestaProfile ?? 0,
				stockTarget is null ? null : () => IsPrestaSource("sync_stock") ? PrestaWriteOperation.For(transaction) : null,
				orderCursor, orderShop, orderResume, productScope, gateway, context)
		}).ConfigureAwait(false), request.Protocol);

		// Exists is true only for sections that have a value or children, so an empty PrestaScope
		// section counts as absent.
		static bool HasSection(IConfigurationSection section, string key) => section.GetSection(key).Exists();
	}
	/// <summary>
	/// True only in module 00_system while the active Pascal call site is the named routine of
	/// extdb_scripts. Unit and routine names compare case-insensitively.
	/// </summary>
	private bool IsPrestaSource(string routine) => SourceModule == "00_system" && context.ActiveHostCallSite is { } caller
		&& string.Equals(caller.UnitName, "extdb_scripts", StringComparison.OrdinalIgnoreCase) && string.Equals(caller.Routine, routine, StringComparison.OrdinalIgnoreCase);
	private static bool IsGatewayLoopback(string host) => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
		|| (System.Net.IPAddress.TryParse(host, out var address) && System.Net.IPAddress.IsLoopback(address));

	/// <summary>
	/// The directory must match after trailing separators are trimmed from the configured value. It
	/// compares case-insensitively on Windows and exactly elsewhere, and the first matching entry
	/// is used.
	/// </summary>
	private SourceDbfDatabase OpenSourceDbfDatabase(string directory)
	{
		// DBF has no credentials, role, host or port. A trusted approval records
		// the owning module, current MySQL endpoint and physical directory, so a
		// user in another module cannot reuse it inside the current database.
		var provider = _sourceConfiguration?.GetSection("SourceDbfDirectories").GetChildren().FirstOrDefault(entry => SourceModule is not null
			&& string.Equals(entry["Module"], SourceModule, StringComparison.Ordinal)
			&& string.Equals(entry["OwnerHost"], info.Host, StringComparison.Ordinal)
			&& entry.GetValue<int>("OwnerPort") == info.Port
			&& string.Equals(entry["OwnerDatabase"], info.Database, StringComparison.Ordinal)
			&& string.Equals(Path.TrimEndingDirectorySeparator(entry["Directory"] ?? ""), directory, OperatingSystem.IsWindows()
				? StringComparison.OrdinalIgnoreCase
				: StringComparison.Ordinal));
		var approvedTables = provider?.GetSection("Tables").GetChildren().Select(entry => entry.Value).OfType<string>().Where(FormCatalog.ValidIdentifier)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (approvedTables is not { Count: > 0 })
			throw ExternalDatabaseNotApproved();
		RequireExternalDatabaseAdministrator();
		CountExternalDatabaseAttempt();
		// An optional CodePage from the approval entry is passed through, or null when it is
		// absent.
		return new(directory, approvedTables, provider!.GetValue<int?>("CodePage"), cancellationToken);
	}

	private void RequireExternalDatabaseAdministrator()
	{
		// External credentials are local database state and require an explicitly
		// authenticated administrator, independently of the current module.
		var identity = context.LoginIdentity;
		// Requires a login identity whose dk_users status reads exactly "0". Any other result
		// raises the administrator-required 403.
		if (identity is null || ReadInfo("dk_users", "status", identity.UserId) != "0")
			throw ExternalDatabaseNotApproved(administratorRequired: true);
	}

	private void CountExternalDatabaseAttempt()
	{
		// The counter is pre-incremented, so eight calls pass and the ninth throws within the same
		// host instance.
		if (++_externalDatabaseAttempts > 8)
			throw new ApiException(422, "source_extdb_limit", "Przekroczono limit ośmiu prób połączeń ExtDB w operacji.");
	}

	/// <summary>
	/// Restricts press calls to the named routine of frprodukcja_lista, running in List mode on
	/// fr_produkcja within module 09_produkcja_realizacja.
	/// </summary>
	private bool IsPressSourceCall(string routine) => SourceModule == "09_produkcja_realizacja" && context.TableName == "fr_produkcja"
		&& context.Mode == "List" && context.ActiveHostCallSite is { } caller
		&& string.Equals(caller.UnitName, "frprodukcja_lista", StringComparison.OrdinalIgnoreCase)
		&& string.Equals(caller.Routine, routine, StringComparison.OrdinalIgnoreCase);

	/// <summary>Returns the stored identifier of the path opened in this session.</summary>
	internal long? ExistingPressAccessPath(string path)
	{
		// Returns null unless the path equals, ordinally, the one opened in this session and the
		// caller is zapiszSciezke.
		if (!string.Equals(_openedPressAccessPath, path, StringComparison.Ordinal) || !IsPressSourceCall("zapiszSciezke"))
			return null;
		Check("SELECT id FROM `dk_prod_config` WHERE BINARY nazwa = BINARY @path ORDER BY id LIMIT 1", false);
		// BINARY makes the MySQL name comparison byte-exact. The lowest id is taken, and only a
		// plain positive integer is returned.
		return long.TryParse(ParameterScalar("SELECT id FROM `dk_prod_config` WHERE BINARY nazwa = BINARY @path ORDER BY id LIMIT 1", "", ("@path", path)), NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;
	}

	/// <summary>
	/// Both variants use status 403 and are flagged as user notices.
	/// </summary>
	private static ApiException ExternalDatabaseNotApproved(bool administratorRequired = false) => new(403, "source_extdb_unapproved",
		administratorRequired ? "Połączenie z bazą zewnętrzną wymaga zalogowanego administratora." : "Brakuje zatwierdzonego profilu połączenia z bazą zewnętrzną lub listy dozwolonych tabel dla bieżącej bazy i modułu.") { IsUserNotice = true };

	private DbConnectionRequest UseSavedExternalDatabase(DbConnectionRequest request, out bool ksefProfile)
	{
		ksefProfile = false;
		// TLS client material has no owner approval or saved-profile equivalent.
		var profile = request.MySqlTls is null ? MatchSavedExternalDatabase(request, out ksefProfile) : null;
		if (profile is null)
			throw ExternalDatabaseNotApproved();
		// The saved profile's port and SslMode replace the request's values. With port 0 and a
		// named instance, the host becomes "host\instance", for example "db01\SQLEXPRESS".
		request = request with { Port = profile.Port, SslMode = profile.SslMode };
		if (request.Port == 0 && request.SqlServerInstance is { } instance)
			request = request with { Host = request.Host + "\\" + instance };
		return request;
	}
	private DbConnectionRequest? MatchSavedExternalDatabase(DbConnectionRequest request, out bool ksefProfile)
	{
		ksefProfile = false;
		// Returns null when the module is unknown, when dk_extdb is missing, or when any required
		// column or status is absent.
		if (SourceModule is null || !TableExists("dk_extdb")) return null;
		var columns = Columns("dk_extdb");
		var required = new[]{"fhost","fport","fdbase","fusername","fpass"};
		if (!required.All(columns.ContainsKey) || !columns.ContainsKey("status")) return null;
		bool macroMutation;
		// Only a DBConnect call from functions_connect forces the protocol to "mysql" and lets
		// type-10 rows mark the KSeF gateway.
		if (context.ActiveHostCallSite is { } caller)
			macroMutation = caller.UnitName.Equals("functions_connect",StringComparison.OrdinalIgnoreCase) && caller.Routine.Equals("DBConnect",StringComparison.OrdinalIgnoreCase);
		else
			macroMutation = false;
		// Optional columns missing from older tables are replaced by literal defaults, so the same
		// row reader works on any schema.
		var saved = columns.ContainsKey("fprotocol")?"fprotocol":"'mysql' AS fprotocol";
		var keySelect = columns.ContainsKey("klucz")?"klucz":"'' AS klucz";
		var typeSelect = columns.ContainsKey("ftyp")?"ftyp":"0 AS ftyp";
		var where = "(fdbase=@db AND fusername=@user)";
		// Rows with a non-empty klucz are fetched regardless of database and user, because their
		// fields are compared only after SavedProfileRequest has built the profile.
		if (columns.ContainsKey("klucz")) where += " OR (klucz IS NOT NULL AND klucz<>'')";
		var rows = QueryParameters($"SELECT {string.Join(',',required)},{saved},{keySelect},{typeSelect} FROM dk_extdb WHERE status=1 AND ({where})",0,0,("@db",request.Database),("@user",request.Username));
		DbConnectionRequest? best=null;
		for(;!rows.End;rows.InvokeMember("Next"))
		{
			var secret=rows.Named("klucz"); var rowKsef=macroMutation && rows.Named("ftyp")=="10";
			var values=new[]{macroMutation?"mysql":rows.Named("fprotocol")}.Concat(required.Select(rows.Named)).ToArray();
			var profile=SourceExternalDatabase.SavedProfileRequest(values,secret,rowKsef);
			// A candidate must agree on host, database, credentials, the MSSQL-or-not protocol and
			// the instance. The port must also match when the request gives one, and candidates
			// with TLS material are skipped.
			if(profile is null||profile.MySqlTls is not null||profile.Host!=request.Host||profile.Database!=request.Database||profile.Username!=request.Username
				||profile.Password!=request.Password||((profile.Protocol=="MSSQL")!=(request.Protocol=="MSSQL"))
				||!string.Equals(profile.SqlServerInstance,request.SqlServerInstance,StringComparison.OrdinalIgnoreCase)||(request.Port!=0&&request.Port!=profile.Port)) continue;
			// Without an explicit request port, only one saved endpoint/security tuple may apply.
			if(best is not null&&(best.Port!=profile.Port||best.SslMode!=profile.SslMode)) return null;
			// The KSeF flag is OR-ed over every matching row, so one type-10 match marks the whole
			// result.
			best=profile; ksefProfile|=rowKsef;
		}
		return best;
	}

	/// <summary>
	/// When this delegate is null, the rebuild-based interceptions in TryInvokeMemberAsync are
	/// skipped. It also stands in for HistoricalColumnRepairBoundary when that one is null.
	/// </summary>
	internal Func<SourceSchemaRebuild, ValueTask<string>>? HistoricalRebuildBoundary { get; set; }
	internal Func<SourceSchemaRebuild, ValueTask<string>>? HistoricalColumnRepairBoundary { get; set; }
	/// <summary>
	/// Enables interception of ExecSQL statements that SourceSchemaSql recognises as menu column
	/// repairs.
	/// </summary>
	internal Func<string, IReadOnlyDictionary<string, string>, ValueTask>? MenuColumnRepair { get; set; }

	/// <summary>
	/// Returns true with a pending result when a call is intercepted. Otherwise it returns false
	/// with a default result so the caller handles the member normally.
	/// </summary>
	public bool TryInvokeMemberAsync(string name, IReadOnlyList<object> arguments, out ValueTask<object> result)
	{
		// AddColumn is intercepted only with three string arguments, an available boundary and a
		// historical schema call site.
		if (name.Equals("AddColumn", StringComparison.OrdinalIgnoreCase) && arguments is [string addTable, string addColumn, string addType]
			&& (HistoricalColumnRepairBoundary ?? HistoricalRebuildBoundary) is { } addBoundary && IsHistoricalSchemaMethod())
		{
			result = AddHistoricalColumnAsync(addBoundary, addTable, addColumn, addType);
			return true;
		}
		// A FieldExists check for add_time2 triggers the timestamp migration when migration is
		// enabled and the call site qualifies. The table name is lowercased first.
		if (name.Equals("FieldExists", StringComparison.OrdinalIgnoreCase) && arguments is [string fieldName, string fieldTable]
			&& fieldName.Equals("add_time2", StringComparison.OrdinalIgnoreCase) && OpenDatabaseMigrationEnabled
			&& HistoricalRebuildBoundary is { } timestampBoundary && SourceSchemaSql.IsHistoricalTimestampCall(context, fieldTable))
		{
			result = MigrateHistoricalTimestampsAsync(timestampBoundary, fieldTable.ToLowerInvariant());
			return true;
		}
		if (name.Equals("ExecSQL", StringComparison.OrdinalIgnoreCase) && arguments is [string sql])
		{
			// ExecSQL checks its matches in order: menu repair first, then historical column
			// repair, then varchar widening. The first match wins.
			if (MenuColumnRepair is { } menuRepair && SourceSchemaSql.TryMenuColumnRepair(sql, out var menuTable, out var menuColumns))
			{
				result = MenuRepairAsync(menuRepair, menuTable, menuColumns);
				return true;
			}
			if ((HistoricalColumnRepairBoundary ?? HistoricalRebuildBoundary) is { } repairBoundary && SourceSchemaSql.TryHistoricalColumnRepair(context, sql, out var repairTable, out var repairColumns))
			{
				result = RepairHistoricalColumnsAsync(repairBoundary, repairTable, repairColumns);
				return true;
			}
			if (HistoricalRebuildBoundary is { } widenBoundary && SourceSchemaSql.HistoricalVarcharTarget(context, sql) is { } sqlTarget)
			{
				result = WidenHistoricalVarcharAsync(widenBoundary, sqlTarget, false);
				return true;
			}
		}
		if (name.Equals("ChangeColumnType", StringComparison.OrdinalIgnoreCase) && arguments is [string changeTable, string changeColumn, string changeType]
			&& (HistoricalColumnRepairBoundary ?? HistoricalRebuildBoundary) is { } changeBoundary && IsHistoricalSchemaMethod())
		{
			// A column-type target is tried before varchar widening. The final true flag marks the
			// widening request as coming from ChangeColumnType.
			if (SourceSchemaSql.HistoricalColumnTarget(changeTable, changeColumn, changeType) is { } columnType)
			{
				result = ChangeHistoricalColumnAsync(changeBoundary, changeTable, changeColumn, columnType);
				return true;
			}
			if (SourceSchemaSql.HistoricalVarcharTarget(changeTable, changeColumn, changeType) is { } columnTarget)
			{
				result = WidenHistoricalVarcharAsync(changeBoundary, columnTarget, true);
				return true;
			}
		}
		// No interception applies, so the member falls through to the normal synchronous handling.
		result = default;
		return false;
	}

	private async ValueTask<object> MenuRepairAsync(Func<string, IReadOnlyDictionary<string, string>, ValueTask> repair, string table, IReadOnlyDictionary<string, string> columns)
	{
		// RequireWrite runs inside DatabaseOperation before the repair delegate, so a read-only
		// operation fails before any change is made.
		DatabaseOperation(() =>
		{
			RequireWrite();
			return true;
		});
		await repair(table, columns);
		// Returns the integer 0 as the script-visible result once the repair completes.
		return 0L;
	}
}
