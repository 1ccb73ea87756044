/*
 * Offers database administration actions: resetting dictionary tables to the entries defined in
 * the XML maintenance form, listing and checking the database catalog, quick maintenance, planning
 * a rebuild of one table, rebuilding the attachment index, and listing module versions. Resetting
 * defaults takes two calls. The plan call computes a SHA-256 fingerprint over the XML source and
 * the current rows. The apply call rebuilds that review under row locks and goes ahead only if the
 * fingerprint still matches. Most entry points check developer mode or schema synchronization
 * before touching the database, and several check it again inside the database callback.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Schema;
using MySqlConnector;

namespace RalroRen.Web.Tools;

public sealed partial class AdministrationTools(
	DatabaseSession database,
	IConfiguration configuration,
	XmlSchemaPlanner planner,
	ModuleSchemaSynchronization synchronization,
	FormCatalog forms,
	NavigationCatalog navigation,
	Licensing.LicenseService licenses,
	Diagnostics.ErrorJournal errors,
	SourceArtifactCache artifacts,
	Programs.ProgramSelection? programs = null)
{
	/// <summary>
	/// Appended after a SELECT list. The extra BINARY comparison makes the schema name match
	/// case-sensitively whatever the column collation, and only base tables and views are counted.
	/// </summary>
	private const string MaintenanceCatalogFilter =
		" FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND BINARY TABLE_SCHEMA=BINARY @db AND TABLE_TYPE IN ('BASE TABLE','VIEW')";
	private const string WarehouseLines = "dk_dokumenty_pr";
	private const string WarehouseHeaders = "dk_dokumenty";
	private const string WarehouseOwner = "id_dokumentu";
	private const string WarehouseConstraint = "fk_dk_dokumenty_pr_id_dokumentu";

	/// <summary>
	/// The ordinal comparer makes plan keys case-sensitive.
	/// </summary>
	private readonly Dictionary<string, IssuedPlan> _plans = new(StringComparer.Ordinal);
	private readonly object _planGate = new();

	public Task<AdministrationPlan> MaintenanceDefaultsPlanAsync(AdministrationConnectionRequest request, CancellationToken ct)
	{
		ValidateConnection(request?.ConnectionId);
		// The access check comes before any database work, so a caller without developer mode
		// never opens a query.
		RequireMaintenanceDefaultsAccess();
		return database.AdministrationQueryAsync(request.ConnectionId, async (connection, transaction, info, token) =>
		{
			// The plan phase passes false for lockRows, so its row digests are read without FOR
			// UPDATE and it holds no locks.
			DefaultsReview review = await BuildMaintenanceDefaultsReviewAsync(connection, transaction, info, false, token);
			return RememberPlan(review.Plan, null, false, true);
		}, ct);
	}

	private async Task<object> ApplyMaintenanceDefaultsAsync(DbConnection connection, ConnectionInfo info, string fingerprint, CancellationToken ct)
	{
		// ReadCommitted together with the FOR UPDATE digests in the rebuilt review keeps the
		// target rows locked from the fingerprint check until commit or rollback.
		DbTransaction transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
		try
		{
			DefaultsReview review = await BuildMaintenanceDefaultsReviewAsync(connection, transaction, info, true, ct);
			// The review is rebuilt here instead of reusing the stored plan. A single edited row
			// in any target gives a different digest, so the fingerprint differs and the reset is
			// refused with 409.
			if (review.Plan.Fingerprint != fingerprint) throw new ApiException(409, "administration_plan_changed",
				"Wpisy lub definicje słownika zmieniły się. Przygotuj plan ponownie.");
			if (!review.Plan.CanApply) throw new ApiException(422, "administration_plan_blocked", "Brakuje dostępnych słowników do przywrócenia.");
			await database.AuthorizeSchemaStepAsync(connection, info, configuration, ct, null, transaction, review.AuthorizedTables);
			int inserted = 0;
			// Each target is passed the number of rows found during the review, which is held in
			// the same index of ExistingRows as the target.
			for (int index = 0; index < review.Targets.Length; index++)
				inserted += await ModuleSchemaSynchronization.ReplaceDefaultsAsync(
					connection, transaction, info, review.Targets[index], review.ExistingRows[index].Length, ct);
			// After the inserts, the XML source and its targets are read again. The source
			// fingerprint and the flattened per-target source hashes must equal those of the
			// review, in the same order. Otherwise the exception leaves the transaction
			// uncommitted and the finally block discards the writes.
			SourceMaintenanceTableRebuild.DefaultsOption currentSource = await ReadMaintenanceDefaultsSourceAsync(ct);
			ModuleSchemaSynchronization.DefaultsResetTarget[] currentTargets = await synchronization.ReadDefaultsResetTargetsAsync(
				connection, transaction, info, currentSource.Targets, ct);
			if (currentSource.Fingerprint != review.Source.Fingerprint
				|| !currentTargets.SelectMany(target => target.SourceHashes)
					.SequenceEqual(review.Targets.SelectMany(target => target.SourceHashes)))
				throw new ApiException(409, "administration_plan_changed",
					"Definicje XML zmieniły się podczas przywracania słowników. Wycofano zmiany.");
			// Access and authorization are checked again just before commit, so a licence or
			// configuration change made during the inserts still aborts the reset.
			RequireMaintenanceDefaultsAccess();
			await database.AuthorizeSchemaStepAsync(connection, info, configuration, ct, null, transaction, review.AuthorizedTables);
			await transaction.CommitAsync(ct);
			return new
			{
				status = "updated",
				tableCount = review.Targets.Length,
				changes = Array.Empty<ModuleSchemaResult>(),
				message = $"Przywrócono {inserted} wpisów z XML w {review.Targets.Length} słownikach.",
				catalogRevision = database.AdministrationCatalogRevision + 1
			};
		}
		finally
		{
			// If an exception is thrown before CommitAsync, disposing the transaction without a
			// commit rolls back every insert above.
			await transaction.DisposeAsync();
		}
	}

	/// <summary>
	/// Used by both phases with different lockRows values. It reads the XML source, resolves its
	/// targets against the database and checks the affected owners and tables. For each target it
	/// confirms the table and digests its rows. All of this is folded into a fingerprint, so the
	/// plan and apply phases compare identical inputs.
	/// </summary>
	private async Task<DefaultsReview> BuildMaintenanceDefaultsReviewAsync(
		DbConnection connection, DbTransaction transaction, ConnectionInfo info, bool lockRows, CancellationToken ct)
	{
		RequireMaintenanceDefaultsAccess();
		SourceMaintenanceTableRebuild.DefaultsOption source = await ReadMaintenanceDefaultsSourceAsync(ct);
		ModuleSchemaSynchronization.DefaultsResetTarget[] targets = await synchronization.ReadDefaultsResetTargetsAsync(
			connection, transaction, info, source.Targets, ct);
		// Only source pairs whose table resolved to a target are kept, so the scope check never
		// asks about tables that will not be touched. Each pair adds both its owner and its table
		// name.
		string[] scopes = source.Targets
			.Where(pair => targets.Any(target => target.Table == pair.Table))
			.SelectMany(pair => new[] { pair.Owner, pair.Table })
			.Distinct(StringComparer.Ordinal).ToArray();
		await database.RequireAdministrationPlanTablesAsync(connection, transaction, info, scopes, ct);
		string[][] existing = new string[targets.Length][];
		AdministrationDefaultsReset[] presentation = new AdministrationDefaultsReset[targets.Length];
		for (int i = 0; i < targets.Length; i++)
		{
			ModuleSchemaSynchronization.DefaultsResetTarget target = targets[i];
			await FormService.RequireTransactionalTable(connection, transaction, info.Database, target.Table, ct);
			// With lockRows true, the digest query locks every row it reads for the rest of the
			// transaction.
			existing[i] = await DefaultsRowDigestsAsync(connection, transaction, target, lockRows, ct);
			presentation[i] = new AdministrationDefaultsReset(target.Table, target.Caption, existing[i].Length,
				target.Groups.SelectMany(group => group.Rows.Select(row => row.Values["nazwa"])).ToArray());
		}
		// The connection id is part of the fingerprint, so a plan made on one connection cannot
		// match a review made on another.
		string planId = DatabaseSession.AdministrationConnectionId(info);
		var identity = new
		{
			scope = "maintenance-defaults",
			connectionId = planId,
			sourceFingerprint = source.Fingerprint,
			targets = targets.Select((target, index) => new
			{
				table = target.Table,
				sourceHashes = target.SourceHashes,
				physicalHash = target.PhysicalHash,
				existing = existing[index]
			})
		};
		// The anonymous object is serialized in the property order declared above, and targets
		// keep their resolved order. Equal inputs therefore give equal hashes, while a changed
		// source hash, physical hash or row digest changes the fingerprint.
		string fingerprint = Convert.ToHexString(
			SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(identity)));
		DateTimeOffset now = DateTimeOffset.UtcNow;
		var plan = new AdministrationPlan(
			info.Database,
			planId,
			fingerprint,
			Array.Empty<SchemaChange>(),
			Array.Empty<AdministrationModule>(),
			Array.Empty<SchemaIssue>(),
			targets.Length != 0 && database.AdministrationWriteAllowed(configuration, info),
			now, now.AddMinutes(10), 0)
		{
			SourceCaption = source.Caption,
			SourceLocation = source.Location,
			DefaultsResets = presentation
		};
		return new DefaultsReview(plan, source, targets, existing, scopes);
	}

	/// <summary>
	/// A missing maintenance form is an error here, whereas MaintenanceTableSourceAsync returns
	/// null in the same case.
	/// </summary>
	private async Task<SourceMaintenanceTableRebuild.DefaultsOption> ReadMaintenanceDefaultsSourceAsync(CancellationToken ct) =>
		await MaintenanceFormAsync(ct) is { } form
			? SourceMaintenanceTableRebuild.ReadDefaults(form)
			: throw SourceMaintenanceTableRebuild.Invalid("Brakuje źródła opcji przywracania statusów.");

	private void RequireMaintenanceDefaultsAccess()
	{
		// SchemaSynchronizationEnabled counts as on when it is not configured, so only an explicit
		// false blocks the reset.
		if (!licenses.DeveloperEnabled
			|| !configuration.GetValue("SchemaSynchronizationEnabled", true))
			throw new ApiException(403, "schema_defaults_reset_access", "Przywracanie słowników wymaga trybu developera i włączonej aktualizacji struktury.");
	}

	/// <summary>
	/// Returns one SHA-256 hex digest per row, ordered by id, at most 200 of them.
	/// </summary>
	private static async Task<string[]> DefaultsRowDigestsAsync(
		DbConnection connection, DbTransaction transaction, ModuleSchemaSynchronization.DefaultsResetTarget target,
		bool lockRows, CancellationToken ct)
	{
		// Each column is cast to binary and hex-encoded, and NULL becomes the literal 'NULL'. A
		// NULL therefore differs from an empty string, which gives an empty hex value. Because hex
		// digits contain no ':', the separator keeps column boundaries unambiguous.
		string fields = string.Join(",", target.PhysicalColumns.Select(column =>
			"COALESCE(HEX(CAST(" + DatabaseSession.Identifier(column) + " AS BINARY)), 'NULL')"));
		string command = "SELECT SHA2(CONCAT_WS(':'," + fields + "),256) FROM "
			+ DatabaseSession.Identifier(target.Table) + " ORDER BY `id` LIMIT 201" + (lockRows ? " FOR UPDATE" : "");
		await using DbCommand select = DatabaseSession.Command(connection, transaction, command);
		await using DbDataReader reader = await select.ExecuteReaderAsync(ct);
		var rows = new List<string>();
		while (await reader.ReadAsync(ct))
		{
			// With exactly 200 rows the loop ends normally. When a 201st row arrives, the list
			// already holds 200 entries and the table is rejected.
			if (rows.Count == 200) throw new ApiException(422, "schema_defaults_reset_limit",
				"Słownik " + target.Table + " przekracza limit 200 wpisów do przywrócenia.");
			rows.Add(reader.GetString(0));
		}
		return rows.ToArray();
	}

	/// <summary>
	/// Counts catalog objects only, without running any checks, and returns a result flagged as
	/// catalog-only with the maintenance options added.
	/// </summary>
	internal async Task<AdministrationMaintenanceOverview> MaintenanceCatalogAsync(CancellationToken ct)
	{
		(AdministrationStatus status, int tableCount) = await database.AdministrationQueryAsync(
			null,
			async (connection, transaction, info, token) =>
			{
				await using DbCommand count = DatabaseSession.Command(connection, transaction,
					$"SELECT COUNT(*){MaintenanceCatalogFilter}");
				BusinessDb.AddWithValue(count.Parameters, "@db", info.Database);
				int tables = Convert.ToInt32(await count.ExecuteScalarAsync(token));
				// The size check runs inside the query callback, so a catalog over the limit fails
				// before any result is built.
				RequireMaintenanceCatalogSize(tables);
				return (DescribeStatus(info, []), tables);
			}, ct, true);
		var quick = new AdministrationMaintenanceResult(
			status.Database, status.ConnectionId, null, true, [], 0, 0, 0, [], 0, 32, tableCount, false)
		{
			CatalogOnly = true
		};
		return new AdministrationMaintenanceOverview(status,
			await WithMaintenanceOptionsAsync(quick, ct));
	}

	public async Task<DatabaseLifecycleExecution> QuickMaintenanceAsync(
		AdministrationConnectionRequest request, CancellationToken ct)
	{
		ValidateConnection(request?.ConnectionId);
		if (!licenses.DeveloperEnabled) throw new ApiException(403, "quick_maintenance_access",
			"Szybka konserwacja wymaga trybu developera.");
		// The maintenance form must exist and have a non-blank quick caption. The caption only
		// gates the call and is not passed on to ExecuteQuickMaintenanceAsync.
		XmlForm view = await MaintenanceFormAsync(ct) is { } form
			? form
			: throw SourceMaintenanceTableRebuild.Invalid("Brakuje źródłowego polecenia szybkiej konserwacji.");
		if (string.IsNullOrWhiteSpace(SourceMaintenanceTableRebuild.QuickCaption(view)))
			throw SourceMaintenanceTableRebuild.Invalid("Brakuje źródłowego polecenia szybkiej konserwacji.");
		return await database.ExecuteQuickMaintenanceAsync(request.ConnectionId, ct);
	}

	public Task<AdministrationPlan> MaintenanceTablePlanAsync(AdministrationMaintenanceTableRequest request, CancellationToken ct)
	{
		ValidateConnection(request?.ConnectionId);
		SourceSchemaRebuild rebuild = SourceSchemaRebuild.Parse([0, request.Table]);
		RequireRebuildAccess(rebuild);
		return database.AdministrationQueryAsync(request.ConnectionId, async (connection, transaction, info, token) =>
		{
			// Access is checked again inside the callback because the licence or configuration can
			// change between the first check and the query.
			RequireRebuildAccess(rebuild);
			await database.RequireAdministrationPlanTableAsync(connection, transaction, info, rebuild.Table, token);
			SourceMaintenanceTableRebuild source = await MaintenanceTableSourceAsync(token)
				?? throw SourceMaintenanceTableRebuild.Invalid("Bieżący program nie zawiera formularza Konserwacja.");
			// Binding the maintenance source fingerprint into the rebuild ties the plan to the
			// form version it was built from. RequireCurrentMaintenanceTableSourceAsync compares
			// against that fingerprint.
			SourceSchemaRebuild scoped = rebuild with { MaintenanceSource = source.Fingerprint };
			AdministrationPlan plan = await BuildPlanAsync(connection, transaction, info, token, scoped) with
			{
				SourceCaption = source.Caption + " · " + scoped.Table,
				SourceLocation = source.Location
			};
			return RememberPlan(plan, scoped, false, false);
		}, ct);
	}

	private async Task<SourceMaintenanceTableRebuild?> MaintenanceTableSourceAsync(CancellationToken ct) =>
		await MaintenanceFormAsync(ct) is { } form ? SourceMaintenanceTableRebuild.Read(form) : null;

	/// <summary>
	/// Adds the maintenance form's options to the first batch of a report: the quick maintenance
	/// caption, the table rebuild option and the defaults reset caption. They are offered only in
	/// developer mode with schema synchronization on; a form whose rebuild source can't be read
	/// adds its message to the warnings instead.
	/// </summary>
	private async Task<AdministrationMaintenanceResult> WithMaintenanceOptionsAsync(AdministrationMaintenanceResult report, CancellationToken ct)
	{
		// Options are added only to the first batch (offset 0) and only when developer mode and
		// schema synchronization are both on. Later batches are returned unchanged.
		if (report.Offset != 0 || !licenses.DeveloperEnabled || !configuration.GetValue("SchemaSynchronizationEnabled", true)) return report;
		try
		{
			if (await MaintenanceFormAsync(ct) is not { } form) return report;
			report = report with { QuickMaintenanceCaption = SourceMaintenanceTableRebuild.QuickCaption(form) };
			// The inner catch lets the defaults caption still be added when only the table rebuild
			// source is unreadable.
			try
			{
				SourceMaintenanceTableRebuild table = SourceMaintenanceTableRebuild.Read(form);
				report = report with { TableRebuild = new AdministrationMaintenanceTableOption(table.Caption, table.DefaultTable, table.Location) };
			}
			catch (ApiException exception) when (exception.Code == "schema_rebuild_maintenance_source")
			{
				report = report with { Warnings = [.. report.Warnings, exception.Message] };
			}
			return report with { DefaultsResetCaption = SourceMaintenanceTableRebuild.ReadDefaults(form).Caption };
		}
		catch (ApiException exception) when (exception.Code == "schema_rebuild_maintenance_source")
		{
			// The report variable has been reassigned step by step, so a quick caption or table
			// option set before a failure in ReadDefaults is kept alongside the warning.
			return report with { Warnings = [.. report.Warnings, exception.Message] };
		}
	}

	private async Task<XmlForm?> MaintenanceFormAsync(CancellationToken ct)
	{
		Licensing.LicenseStatus license = await licenses.StatusAsync(ct);
		// The two modules are searched in order and the first form found wins. A module the
		// program selection disallows is skipped. With no program selection, the comparison with
		// false never skips.
		foreach (string module in new[] { "00_system", "00_system_apk_user" })
		{
			if (programs?.AllowsModule(module, license) == false) continue;
			try
			{
				if (forms.FindVirtualForm(module, "dk_konserwacja:default") is { } form) return form;
			}
			catch (ApiException exception) when (exception.Code == "unknown_module") { }
		}
		return null;
	}

	private async Task RequireCurrentMaintenanceTableSourceAsync(string fingerprint, CancellationToken ct)
	{
		SourceMaintenanceTableRebuild? source = await MaintenanceTableSourceAsync(ct);
		// A missing source gives a null fingerprint, which fails to match any non-null fingerprint
		// and is reported as a changed source.
		if (source?.Fingerprint != fingerprint) throw new ApiException(409, "administration_plan_changed",
			"Źródło opcji konserwacji zmieniło się. Przygotuj plan ponownie.");
	}

	public Task<AttachmentRebuildResult> RebuildAttachmentsAsync(AdministrationConnectionRequest request, CancellationToken ct)
	{
		ValidateConnection(request?.ConnectionId);
		if (!licenses.DeveloperEnabled) throw new ApiException(403, "attachment_rebuild_developer",
			"Odbudowa indeksu załączników wymaga trybu developera.");
		return database.RebuildAttachmentIndexAsync(configuration, request.ConnectionId, ct);
	}

	public async Task<AdministrationMaintenanceResult> MaintenanceOverviewAsync(CancellationToken ct)
	{
		DatabaseStatus status = await database.GetStatusAsync(ct);
		if (status.Connection is null) throw new ApiException(409, "not_connected", "Najpierw połącz się z bazą danych.");
		// The overview always checks the first batch of 32 objects on the current connection, and
		// fails with 409 when there is no connection.
		return await MaintenanceAsync(new AdministrationMaintenanceRequest(
			DatabaseSession.AdministrationConnectionId(status.Connection), null, 0, 32), ct);
	}

	public Task<AdministrationMaintenanceResult> MaintenanceAsync(AdministrationMaintenanceRequest request, CancellationToken ct)
	{
		ValidateConnection(request?.ConnectionId);
		// Accepted ranges are offset 0–10000, limit 1–64, and at most 64 table names, each 1–64
		// characters with no control characters. A limit of 65, for example, gets a 400.
		if (request is null || request.Offset < 0 || request.Offset > 10000 || request.Limit < 1 || request.Limit > 64
			|| (request.Tables is not null && (request.Tables.Length > 64 || request.Tables.Any(name =>
				string.IsNullOrEmpty(name) || name.Length > 64 || name.Any(char.IsControl)))))
			throw new ApiException(400, "administration_maintenance_invalid",
				"Wybierz najwyżej 64 obiekty lub partię 1–64 obiektów z katalogu bazy.");
		return database.AdministrationOperationAsync(configuration, request.ConnectionId, false,
			(connection, info, token) => RunMaintenanceChecksAsync(request, connection, info, token), ct);
	}

	private static void RequireMaintenanceCatalogSize(int count)
	{
		// This is the same bound as the largest accepted offset in MaintenanceAsync.
		if (count > 10000) throw new ApiException(422, "administration_catalog_limit",
			"Katalog bazy przekracza limit 10000 obiektów.");
	}

	internal async Task<AdministrationStatus> ModulesAsync(CancellationToken ct)
	{
		(AdministrationStatus status, Dictionary<string, ModuleSchemaSynchronization.StoredVersion> versions, string[] moduleNames) =
			await database.AdministrationQueryAsync(null, async (connection, transaction, info, token) =>
			{
				// The third column is 1 when a table or view named like the module exists in the
				// current schema. LIMIT 5001 reads one row past the allowed count so an oversized
				// catalog can be detected.
				await using var selectModules = DatabaseSession.Command(connection, transaction,
					$"SELECT c.module_name, c.synchronized_version, t.TABLE_NAME IS NOT NULL " +
					$"FROM {DatabaseSession.Identifier("ModuleConfig")} c " +
					"LEFT JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA=@database AND BINARY t.TABLE_SCHEMA=BINARY @database AND t.TABLE_NAME=c.module_name " +
					"AND t.TABLE_TYPE IN ('BASE TABLE','VIEW') " +
					"ORDER BY c.module_name LIMIT 5001");
				BusinessDb.AddWithValue(selectModules.Parameters, "@database", info.Database);
				var rows = new Dictionary<string, ModuleSchemaSynchronization.StoredVersion>(StringComparer.Ordinal);
				await using (DbDataReader reader = await selectModules.ExecuteReaderAsync(token))
					while (await reader.ReadAsync(token))
						rows.Add(reader.GetString(0), new ModuleSchemaSynchronization.StoredVersion(
							reader.IsDBNull(1) ? null : reader.GetString(1), Convert.ToInt64(reader.GetValue(2))));
				if (rows.Count > 5000) throw new ApiException(422, "administration_module_catalog_limit",
					"Katalog konfiguracji modułów przekracza limit 5000 modułów.");
				return (DescribeStatus(info, []), rows,
					synchronization.SelectedModules(await licenses.StatusAsync(token, false), rows));
			}, ct, true);
		var modules = new List<AdministrationModule>();
		// The XML files are read after the database callback has returned. Cancellation is checked
		// once per module because reading files can be slow.
		foreach (string physical in moduleNames)
		{
			ct.ThrowIfCancellationRequested();
			string root = Path.Combine(forms.MergedRoot, physical);
			// Each module's config.xml is added first as a non-view entry. After it come the XML
			// files whose names contain "view" in any letter case, listed as module/file.
			AddXmlFile(physical, Path.Combine(root, "config.xml"), false);
			foreach (string file in ModuleFiles.EnumerateXml(root)
				.Where(path => Path.GetFileName(path).Contains("view", StringComparison.OrdinalIgnoreCase)))
				AddXmlFile(physical + "/" + Path.GetFileName(file), file, true);
		}
		return status with
		{
			Modules = modules,
			ModuleInventoryOnly = true,
			Warnings = Warnings(status.LocalWriteAllowed, modules)
		};
		// Each XML file is read for its module name and version, compared with the stored version.
		void AddXmlFile(string relative, string path, bool moduleView) => AddModule(relative, path, moduleView, versions, modules, ct);
	}
}
