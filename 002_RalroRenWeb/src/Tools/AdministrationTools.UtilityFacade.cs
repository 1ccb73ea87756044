/*
 * Carries out the administration operations behind the endpoints: status snapshots, schema plans,
 * schema apply, the maintenance catalog and maintenance runs. The planning and apply methods share
 * one pattern. Each resolves the connection profile, opens a session through SqlWorkbench, fails
 * with 409 if it did not connect, does the work through SchemaSynchronizer and disconnects in a
 * finally block. The maintenance run delegates to UtilityTools, then enriches the first page of
 * its report from a maintenance form read out of the test database. Quick maintenance and
 * attachment rebuild commit pending schema changes in a finally block.
 */
using System.Data.Common;
using System.IO;
using System.Reflection;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Http;
using RalroRen.Web.Json;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Printing;
using RalroRen.Web.Schema;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Tools;

public sealed partial class AdministrationTools(SqlWorkbench sql, DeveloperAccess developer, UtilityTools utility, PrintJobStore printJobs, SchemaSynchronizer schemas, DesktopDataSource metadata, ModuleCatalog modules, FormToolCatalog forms, IConfiguration configuration)
{
    /// <summary>
    /// Same result as OverviewAsync, but it uses the injected UtilityTools and the current print
    /// queue count instead of caller-supplied ones.
    /// </summary>
    public Task<AdministrationStatus> StatusAsync(CancellationToken ct) =>
        OverviewAsync(utility, printJobs.Count, ct);

    /// <summary>
    /// Diagnostics and maintenance state come from the caller's UtilityTools, and connections are
    /// described statically. Module documentation is left null; ModulesAsync fills it in.
    /// </summary>
    public async Task<AdministrationStatus> OverviewAsync(UtilityTools tools, int queued, CancellationToken ct)
    {
        // The third tuple element, an SQL trace page, is discarded.
        var (diagnostics, maintenance, _) = await LoadCoreAsync(tools, queued, ct);
        return new AdministrationStatus(diagnostics, SqlWorkbench.DescribeConnections(), maintenance, ModuleDocumentation: null);
    }

    public async Task<AdministrationStatus> ModulesAsync(CancellationToken ct)
    {
        var (diagnostics, maintenance, _) = await LoadCoreAsync(utility, printJobs.Count, ct);
        // Module documentation is built on every call, on top of the same core loading the
        // overview does.
        var documentation = await modules.BuildAsync(ct);
        return new AdministrationStatus(diagnostics, SqlWorkbench.DescribeConnections(), maintenance, documentation);
    }

    /// <summary>
    /// The profile is looked up before connecting, and the connection check sits outside try. A
    /// failed connect therefore throws 409 database_unavailable without calling DisconnectAsync.
    /// </summary>
    public async Task<object> ApplyAsync(AdministrationApplyRequest request, CancellationToken ct)
    {
        var profile = SqlConnectionProfiles.Find(request.ConnectionId);
        var session = await sql.ConnectAsync(request.ConnectionId, ct);
        if (!session.Connected) throw new ApiException(StatusCodes.Status409Conflict, "Database connection is not available.", "database_unavailable");
        try
        {
            var policy = SchemaSynchronizationPolicy.From(configuration);
            // RemoveMissingColumns is nullable and only an explicit true removes columns, so null
            // and false behave the same.
            var result = await schemas.ApplyAsync(profile, policy, request.RemoveMissingColumns == true, ct);
            // Unless the applied result's Connection text contains prepareErp (ordinal,
            // case-sensitive), a fresh read-only plan runs after the apply. Its Warehouse and
            // OutgoingPayment sections replace those in the result.
            if (!result.Connection.Contains("prepareErp", StringComparison.Ordinal))
            {
                var prepared = await schemas.ReadOnlyPlanAsync(profile, policy, ct);
                result = result with
                {
                    Warehouse = prepared.Warehouse,
                    OutgoingPayment = prepared.OutgoingPayment
                };
            }
            // The success check follows the merge, so 409 schema_apply_blocked is thrown only
            // after any read-only plan has run. The finally block still disconnects.
            if (!result.Success) throw new ApiException(409, "Schema maintenance did not reach a safe state.", "schema_apply_blocked");
            return result;
        }
        finally
        {
            await sql.DisconnectAsync(request.ConnectionId, ct);
        }
    }

    /// <summary>
    /// Builds a read-only plan, then one of two extensions chosen by RebuildMode, disconnecting in
    /// finally.
    /// </summary>
    public async Task<AdministrationPlan> PlanAsync(AdministrationPlanRequest request, CancellationToken ct)
    {
        var profile = SqlConnectionProfiles.Find(request.ConnectionId);
        var session = await sql.ConnectAsync(request.ConnectionId, ct);
        if (!session.Connected) throw new ApiException(StatusCodes.Status409Conflict, "Database connection is not available.", "database_unavailable");
        try
        {
            var policy = SchemaSynchronizationPolicy.From(configuration);
            var plan = await schemas.ReadOnlyPlanAsync(profile, policy, ct);
            // The connection description is rebuilt with the policy's Enabled flag so it reflects
            // the current policy.
            plan = plan with { Connection = SqlConnectionProfiles.Describe(profile, policy.Enabled) };
            // RebuildMode 0 to 3 inclusive takes the rebuild path; for example, 2 prepares a
            // legacy rebuild of request.Table with mode 2. Null, -1 or 4 fall through to the
            // repair path below.
            if (request.RebuildMode is >= 0 and <= 3)
            {
                var control = await schemas.PrepareRebuildAsync(profile, TableRebuildPreparationOptions.Legacy(request.Table, request.RebuildMode.Value), ct);
                // The rebuild control's plan becomes the response, keeping only Connection,
                // Connectivity, Warehouse and OutgoingPayment from the read-only plan. Its other
                // fields come from the rebuild preparation.
                plan = control.Plan with
                {
                    Connection = SqlConnectionProfiles.Describe(profile, policy.Enabled),
                    Connectivity = plan.Connectivity,
                    Warehouse = plan.Warehouse,
                    OutgoingPayment = plan.OutgoingPayment
                };
                return plan;
            }

            // The three preparations run one after another in initializer order. View repair is
            // prepared only when the policy allows developer repair; otherwise it carries a Denied
            // action with the policy's disabled error.
            return plan with
            {
                TableRebuild = await schemas.PrepareTableRebuildAsync(profile, request.Table, ct),
                MissingColumnRepair = await schemas.PrepareMissingColumnRepairAsync(profile, request.MissingColumn, ct),
                ViewRepair = policy.DeveloperRepairEnabled
                    ? await schemas.PrepareViewRepairAsync(profile, request.BrokenView, ct)
                    : DeveloperRepairAction.Denied(policy.DeveloperDisabledError)
            };
        }
        finally
        {
            await sql.DisconnectAsync(request.ConnectionId, ct);
        }
    }

    /// <summary>
    /// Checks run before any connection opens. The mode range comes first (400
    /// invalid_rebuild_mode, e.g. for 4), then the profile's maintenance permission (403
    /// maintenance_connection_denied), then connectivity (409).
    /// </summary>
    public async Task<AdministrationPlan> MaintenanceTablePlanAsync(AdministrationMaintenanceTableRequest request, CancellationToken ct)
    {
        if (request.RebuildMode is not (>= 0 and <= 3)) throw new ApiException(StatusCodes.Status400BadRequest, "Mode przebudowy tabeli jest nieprawidłowy.", "invalid_rebuild_mode");
        var profile = SqlConnectionProfiles.Find(request.ConnectionId);
        if (!profile.AllowedForMaintenance) throw new ApiException(403, "Wybrane połączenie nie jest dopuszczone do pracy serwisowej.", "maintenance_connection_denied");
        var session = await sql.ConnectAsync(request.ConnectionId, ct);
        if (!session.Connected) throw new ApiException(StatusCodes.Status409Conflict, "Database connection is not available.", "database_unavailable");
        try
        {
            var policy = SchemaSynchronizationPolicy.From(configuration);
            // Unlike PlanAsync's legacy options, the full set of keep fields, keep rows and
            // included or excluded tables from the request goes to the rebuild preparation.
            var control = await schemas.PrepareRebuildAsync(profile, new TableRebuildPreparationOptions(
                    request.Table,
                    request.RebuildMode,
                    request.KeepFields,
                    request.KeepRows,
                    request.IncludedTables,
                    request.ExcludedTables), ct);
            // Connectivity is reset to an idle action for the profile's request id rather than
            // copied from a read-only plan, which this method never builds.
            return control.Plan with
            {
                Connection = SqlConnectionProfiles.Describe(profile, policy.Enabled),
                Connectivity = AdministrationConnectivityAction.Idle(SqlConnectionProfiles.RequestId(profile))
            };
        }
        finally
        {
            await sql.DisconnectAsync(request.ConnectionId, ct);
        }
    }

    /// <summary>
    /// Same flow as MaintenanceTablePlanAsync with one more gate. Only profiles of kind Configured
    /// may have defaults reset; others get 403 reset_defaults_denied before any connection opens.
    /// </summary>
    public async Task<AdministrationPlan> MaintenanceDefaultsPlanAsync(AdministrationConnectionRequest request, CancellationToken ct)
    {
        var profile = SqlConnectionProfiles.Find(request.ConnectionId);
        if (!profile.AllowedForMaintenance) throw new ApiException(403, "Wybrane połączenie nie jest dopuszczone do pracy serwisowej.", "maintenance_connection_denied");
        if (profile.Kind is not SqlConnectionKind.Configured) throw new ApiException(403, "Domyślne pozycje można usunąć tylko z baz dodanych w konfiguracji.", "reset_defaults_denied");
        var session = await sql.ConnectAsync(request.ConnectionId, ct);
        if (!session.Connected) throw new ApiException(StatusCodes.Status409Conflict, "Database connection is not available.", "database_unavailable");
        try
        {
            var policy = SchemaSynchronizationPolicy.From(configuration);
            var control = await schemas.PrepareDefaultsResetAsync(profile, ct);
            return control.Plan with
            {
                Connection = SqlConnectionProfiles.Describe(profile, policy.Enabled),
                Connectivity = AdministrationConnectivityAction.Idle(SqlConnectionProfiles.RequestId(profile))
            };
        }
        finally
        {
            await sql.DisconnectAsync(request.ConnectionId, ct);
        }
    }

    /// <summary>
    /// Plans disabling the warehouse foreign keys. It is gated only by AllowedForMaintenance, with
    /// no profile-kind restriction.
    /// </summary>
    public async Task<AdministrationPlan> WarehouseForeignKeyPlanAsync(AdministrationConnectionRequest request, CancellationToken ct)
    {
        var profile = SqlConnectionProfiles.Find(request.ConnectionId);
        if (!profile.AllowedForMaintenance) throw new ApiException(403, "Ta baza danych nie jest dopuszczona do pracy serwisowej.", "maintenance_connection_denied");
        var session = await sql.ConnectAsync(request.ConnectionId, ct);
        if (!session.Connected) throw new ApiException(StatusCodes.Status409Conflict, "Database connection is not available.", "database_unavailable");
        try
        {
            var policy = SchemaSynchronizationPolicy.From(configuration);
            var control = await schemas.PrepareWarehouseForeignKeyDisableAsync(profile, ct);
            return control.Plan with
            {
                Connection = SqlConnectionProfiles.Describe(profile, policy.Enabled),
                Connectivity = AdministrationConnectivityAction.Idle(SqlConnectionProfiles.RequestId(profile))
            };
        }
        finally
        {
            await sql.DisconnectAsync(request.ConnectionId, ct);
        }
    }

    /// <summary>
    /// Returns an already completed task. The script is only prepared through SqlWorkbench.Prepare
    /// and reported with executed false, so nothing runs against the database.
    /// </summary>
    public Task<object> ExecuteSqlAsync(AdministrationExecuteSqlRequest request, CancellationToken ct) => Task.FromResult<object>(new
    {
        executed = false,
        caption = "Skrypt jest gotowy do uruchomienia",
        connection = SqlConnectionProfiles.Describe(SqlConnectionProfiles.Find(request.ConnectionId)),
        result = sql.Prepare(request.ConnectionId, request.Sql)
    });

    /// <summary>
    /// The request carries nothing that is used. Builds a report of three cache operations and
    /// returns cleared false; no cache is cleared here.
    /// </summary>
    public async Task<object> ClearCachesAsync(AdministrationCacheRequest _, CancellationToken ct)
    {
        var operations = new List<object>();
        // Operation order is fixed: the database inspector, the print page list, then the print
        // queue.
        await AddOperationAsync(operations, "Inspekt baz danych", sql.PrepareClear(), ct);
        await AddOperationAsync(operations, "Drukowanie: lista stron", utility.ClearCacheAction(), ct);
        // The print queue entry is always reported as not clearable. Its caption shows the current
        // queue count, for example ending in 2 with two jobs waiting.
        await AddOperationAsync(operations, $"Drukowanie oczekujące: {printJobs.Count}", new UtilityCacheState(Clearable: false, Message: "Aktywna kolejka druku nie jest usuwana przez serwis."), ct);
        // Module keys are sorted with ordinal comparison, so uppercase names come before lowercase
        // ones.
        return new
        {
            cleared = false,
            caption = "Akcja gotowa do uruchomienia",
            operations,
            modules = ModuleCatalog.Definitions.Keys.Order(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// This parameterless overload returns the core diagnostics and maintenance state, plus every
    /// known connection profile with its request id and maintenance permission.
    /// </summary>
    public async Task<object> MaintenanceAsync(CancellationToken ct)
    {
        var (diagnostics, maintenance, _) = await LoadCoreAsync(utility, printJobs.Count, ct);
        return new
        {
            diagnostics,
            maintenance,
            connections = SqlConnectionProfiles.All.Select(profile => new
            {
                id = SqlConnectionProfiles.RequestId(profile),
                name = profile.DisplayName,
                database = profile.Database,
                allowedForMaintenance = profile.AllowedForMaintenance
            }).ToArray()
        };
    }

    /// <summary>
    /// Builds the maintenance screen's catalog. Local functions append to shared lists in a fixed
    /// order, and each option list goes through Distinct with a tab-joined key. Availability flags
    /// combine developer mode, connection availability, policy and live schema checks.
    /// </summary>
    public async Task<AdministrationMaintenanceOverview> MaintenanceCatalogAsync(CancellationToken ct)
    {
        var developerEnabled = developer.IsEnabled;
        // SetupStatus is read once up front, whether developer mode is on or not. Its Hex value is
        // checked later for token availability.
        var developerPassword = developer.SetupStatus();
        var policy = SchemaSynchronizationPolicy.From(configuration);
        // The lower-bulk assessment is computed before the quick actions so the
        // updateAssetsLocation description can depend on it.
        var lowerBulk = LowerBulkAssessment();
        var rebuildOptions = new List<AdministrationMaintenanceTableOption>();
        var keepFieldOptions = new List<AdministrationMaintenanceFieldOption>();
        var keepRowOptions = new List<AdministrationMaintenanceKeepRowOption>();
        var cleanup = new List<AdministrationMaintenanceCleanupOption>();
        var maintenanceTables = new List<AdministrationMaintenanceDatabaseTable>();
        var quickActions = new List<AdministrationMaintenanceAction>();
        var warnings = new List<string>();

        void AddForms()
        {
            // Forms are ordered by caption ignoring case, and their options come ahead of the
            // table entries added later.
            foreach (var document in forms.Documents.Values.OrderBy(form => MaintenanceForms.Caption(form), StringComparer.OrdinalIgnoreCase))
            {
                var caption = MaintenanceForms.Caption(document);
                rebuildOptions.Add(new AdministrationMaintenanceTableOption(
                    caption,
                    MaintenanceForms.TableName(document),
                    MaintenanceForms.Location(document)));
                keepFieldOptions.Add(new AdministrationMaintenanceFieldOption(
                    caption,
                    MaintenanceForms.ZmFieldName(document),
                    "Numer kontekstu",
                    MaintenanceForms.TableName(document),
                    MaintenanceForms.Location(document)));
                // Form keep-row options are never developer-only, unlike table entries that
                // AddTable adds with developer true.
                keepRowOptions.Add(new AdministrationMaintenanceKeepRowOption(
                    caption,
                    MaintenanceForms.ZmFieldName(document),
                    "Numer kontekstu",
                    MaintenanceForms.Location(document),
                    developer: false));
                // Each target of a form adds its own cleanup option, captioned 'Module / Caption'
                // and carrying the target's developer flag.
                foreach (var target in MaintenanceForms.Targets(document))
                {
                    cleanup.Add(new AdministrationMaintenanceCleanupOption(
                        $"{target.Module} / {target.Caption}",
                        target.Directory,
                        target.Location,
                        target.Developer));
                }
            }
        }

        // protectedOnlyRows is false for each of these four tables, so none of them adds a cleanup
        // option.
        void AddDeveloperTables()
        {
            AddTable("CodeRuleType.xml", "Typy węzłów reguł kodów", "Developer", "Identyfikatory węzłów reguł kodów.", "CodeRuleType", developer: true, protectedOnlyRows: false);
            AddTable("CodeRuleNode.xml", "Węzły reguł kodów/Desktop", "Developer", "Dmax/desktop XML tags allowed as code rule nodes.", "CodeRuleNode", developer: true, protectedOnlyRows: false);
            AddTable("FieldSearchMap.xml", "Narzędzie wyszukiwania", "Developer", "Mapowania pól dla wbudowanego wyszukiwania obiektów.", "FieldSearchMap", developer: true, protectedOnlyRows: false);
            AddTable("SqlTrace.xml", "Log zapytań SQL", "Developer", "Zatrzymane próbki zapytań używane przez logi SQL.", "SqlTrace", developer: true, protectedOnlyRows: false);
        }

        void AddPrintDefinitionTable()
        {
            const string description = "Print definitions referenced by forms/searchers. Rows are shared output configuration and are not form data.";
            // When the metadata source has no PrintDef table, a warning text is recorded instead
            // of adding the table.
            if (!metadata.TableExists("PrintDef")) warnings.Add("PrintDef is not available in the current frozen desktop database, so its maintenance scopes were not added.");
            else AddTable("PrintDef.xml", "Definicje wydruków", "Compatibility", description, "PrintDef", developer: true, protectedOnlyRows: false);
        }

        // Adds only a rebuild option and a maintenance table entry. There is no keep-field,
        // keep-row or cleanup option, and the form reference has no key field.
        void AddRebuildOnlyTable(string declaration, string caption, string module, string description, string table)
        {
            const string location = "solution/global/definitions/tables";
            rebuildOptions.Add(new AdministrationMaintenanceTableOption(caption, table, location));
            maintenanceTables.Add(new AdministrationMaintenanceDatabaseTable(
                declaration,
                table,
                caption,
                module,
                description,
                new AdministrationMaintenanceFormReference(table, caption, location, ZmFieldName: null, KeepRowDeveloper: false),
                true));
        }

        void AddTable(string declaration, string caption, string module, string description, string table, bool developer, bool protectedOnlyRows)
        {
            const string location = "solution/global/definitions/tables";
            // Tables named as alternatives map to one concrete row name for the form reference:
            // 'Activation or ActivationBlocked' becomes Activation. The rebuild and keep options
            // keep the combined string.
            var rowName = table switch { "ActiveWorkstation or ActiveNonB2b or ActiveB2b" => "ActiveNonB2b", "Activation or ActivationBlocked" => "Activation", _ => table };
            rebuildOptions.Add(new AdministrationMaintenanceTableOption(caption, table, location));
            // Every AddTable entry uses the fixed key field ZnakMatematyczny with the 'Numer
            // kontekstu' label.
            keepFieldOptions.Add(new AdministrationMaintenanceFieldOption(caption, "ZnakMatematyczny", "Numer kontekstu", table, location));
            keepRowOptions.Add(new AdministrationMaintenanceKeepRowOption(caption, "ZnakMatematyczny", "Numer kontekstu", location, developer));
            // Only protected-only tables add a cleanup option. It goes in the common form
            // directory, with true in the position that AddForms fills from target.Developer.
            if (protectedOnlyRows) cleanup.Add(new AdministrationMaintenanceCleanupOption(caption, MaintenanceForms.CommonDirectory, location, true));
            maintenanceTables.Add(new AdministrationMaintenanceDatabaseTable(
                declaration,
                table,
                caption,
                module,
                description,
                new AdministrationMaintenanceFormReference(rowName, caption, location, "ZnakMatematyczny", developer)));
        }

        // Adds six tables declared in data/Database/DTO.xml. They use location global/definitions
        // rather than AddTable's solution path, and their keep rows are never developer-only.
        void AddCompatibilityRuntimeTables()
        {
            const string location = "global/definitions";
            var tables = new[]
            {
                new { Table = "Activation", Caption = "Aktywacja", Module = "Database", Description = "DTO tabeli Activation w danych test/Data/Database/DTO.xml." },
                new { Table = "ActiveNonB2b", Caption = "Lista aktywnych stanowisk, pracujących bez B2b", Module = "Database", Description = "DTO tabeli ActiveNonB2b w danych test/Data/Database/DTO.xml." },
                new { Table = "ActiveB2b", Caption = "Lista aktywnych stanowisk, pracujących z B2b", Module = "Database", Description = "DTO tabeli ActiveB2b w danych test/Data/Database/DTO.xml." },
                new { Table = "Workstation", Caption = "GUID stanowiska", Module = "Database", Description = "DTO tabeli Workstation w danych test/Data/Database/DTO.xml." },
                new { Table = "DocumentTypeLastDocumentNumber", Caption = "Ostatnie numery dokumentów i korekty", Module = "Documents", Description = "DTO tabeli DocumentTypeLastDocumentNumber w danych test/Data/Database/DTO.xml." },
                new { Table = "ClientDefinitions", Caption = "Definicje klientów", Module = "Clients", Description = "DTO tabeli ClientDefinitions w danych test/Data/Database/DTO.xml." }
            };
            foreach (var item in tables)
            {
                rebuildOptions.Add(new AdministrationMaintenanceTableOption(item.Caption, item.Table, location));
                keepFieldOptions.Add(new AdministrationMaintenanceFieldOption(item.Caption, "ZnakMatematyczny", "Numer kontekstu", item.Table, location));
                keepRowOptions.Add(new AdministrationMaintenanceKeepRowOption(item.Caption, "ZnakMatematyczny", "Numer kontekstu", location, developer: false));
                maintenanceTables.Add(new AdministrationMaintenanceDatabaseTable(
                    "data/Database/DTO.xml",
                    item.Table,
                    item.Caption,
                    item.Module,
                    item.Description,
                    new AdministrationMaintenanceFormReference(item.Table, item.Caption, location, "ZnakMatematyczny", KeepRowDeveloper: false)));
            }
        }

        void AddQuickActions()
        {
            // A fixed list in which the developer and reset flags precede the procedure folder and
            // script. The updateAssetsLocation description switches on lowerBulk.Executable.
            // updateAssetsLocationResponsible reuses the same script, and both download entries
            // run one script with maxTasks and 1000.
            quickActions.AddRange(new[]
            {
                new AdministrationMaintenanceAction("prepareErp", "Przygotuj bazę ERP", developer: true, reset: false, "global/procedures", "msSql/prepareErp.sql", "Jawna procedura trwałego przygotowania głównej bazy ERP do pracy Meteoryt Desktop."),
                new AdministrationMaintenanceAction("recreateAttachmentTable", "Przebuduj tabelę załączników", developer: true, reset: false, "global/procedures", "msSql/recreateAttachmentTable.sql", "Buduje i zapisuje tabelę Base/Attachments."),
                new AdministrationMaintenanceAction("resetDefaults", "Usuń domyślne pozycje", developer: false, reset: true, "global/procedures", "msSql/resetDefaults.sql", "Usuwa rozpoznane bazowe wiersze wskazanych tabel oraz utworzony przez Desktop słownik GOFREE. Występowanie w starannej kopii XML lub spreadsheet source nie kwalifikuje wiersza bez zgodnego fingerprintu."),
                new AdministrationMaintenanceAction("rebuildIndexes", "Przebuduj wszystkie indeksy", developer: false, reset: false, "global/procedures", "msSql/rebuildIndexes.sql", "Procedura odbudowuje indeksy ewidencji, magazynu, kadr i projektów."),
                new AdministrationMaintenanceAction("updateIndexStatistics", "Zaktualizuj statystyki indeksów", developer: false, reset: false, "global/procedures", "msSql/updateIndexStatistics.sql", "Procedura aktualizuje statystyki statusów i dokumentów."),
                new AdministrationMaintenanceAction("updateAssetsLocation", "Aktualizuj lokalizację pozycji magazynu", developer: false, reset: false, "global/procedures", "msSql/updateAssetsLocation.sql", lowerBulk.Executable ? "Procedura wykona jednoetapowo staromodny skrypt SQL Server filtrowanej aktualizacji." : "Dostępny kwantyfikator dolnej aktualizacji nie wykazuje realnych pozycji magazynu do lokalizacji."),
                new AdministrationMaintenanceAction("updateConfigurationVersion", "Aktualizuj wersję konfiguracji", developer: true, reset: false, "global/procedures", "msSql/updateConfigurationsVersion.sql", "Developerska procedura zapisuje datę i godzinę ostatniej aktualizacji wszystkich konfiguracji."),
                new AdministrationMaintenanceAction("deleteAutoGeneratedConfigurationSchemas", "Usuń wygenerowane schematy konfiguracji", developer: true, reset: false, "global/procedures", "msSql/deleteAutoGeneratedConfigurationSchemas.sql", "Developerska procedura usuwa schematy _g<identyfikator_konfiguracji>."),
                new AdministrationMaintenanceAction("disableFkRelationships", "Wyłącz relacje kluczy obcych w magazynie", developer: false, reset: false, "solution/warehouse/procedures", "msSql/disableFkRelationships.sql", "Jawna procedura skryptowa wyłącza sprawdzanie i wykonywanie relacji poziomu magazynu."),
                new AdministrationMaintenanceAction("disableNonGofreeRecords", "Usuń rekordy poza GOFREE", developer: false, reset: false, "solution/warehouse/procedures", "msSql/disableNonGofreeRecords.sql", "Jawna procedura skryptowa usuwa rekordy poza dozwolonym punktem startowym magazynu."),
                new AdministrationMaintenanceAction("updateAssetsLocationResponsible", "Aktualizuj odpowiedzialność za pobór", developer: false, reset: false, "solution/warehouse/procedures", "msSql/updateAssetsLocation.sql", "Jawna procedura skryptowa aktualizuje pozycje record magazynu: SendceBranchIDTo=SendingBranchID i SendTo=SendingCode."),
                new AdministrationMaintenanceAction("invokeFjdGenerator", "Wstrzyknij generator obiektu struktury JPK WB", developer: true, reset: false, "J:/programy/data/default/global/procedures", "database/invokeFjdGenerator.ps1", "Developerski PowerShell wykonuje zapisany TSQL wskazanym connection. Nie wybieraj setProcedureSemantics: zmienia mode annotation bez wykonania TSQL."),
                new AdministrationMaintenanceAction("setProcedureSemantics", "Nadpisz semantykę procedury", developer: true, reset: false, "J:/programy/data/default/global/procedures", "database/setProcedureSemantics.ps1", "Developerski PowerShell nie wykonuje SQL. Zapisuje definition mode: uiApi, serverSql albo global.", "definitionMode", "uiApi|serverSql|global", "uiApi"),
                new AdministrationMaintenanceAction("downloadByBackgroundProcessor", "Pobierz i zapisz pliki udostępnione", developer: true, reset: false, "J:/programy/data/default/global/procedures", "database/downloadByBackgroundProcessor.ps1", "Developerskie pobranie plików wzbogaceń udostępnionych z Pliki/Common JSON..", "maxTasks", null, "1000"),
                new AdministrationMaintenanceAction("downloadByBackgroundProcessorOnly", "Pobierz i zapisz pliki udostępnione", developer: true, reset: false, "J:/programy/data/default/global/procedures", "database/downloadByBackgroundProcessor.ps1", "Developerskie pobranie plików wzbogaceń udostępnionych z Pliki/Common JSON.. Nie przebudowuje starannej kopii XML.", "maxTasks", null, "1000"),
                new AdministrationMaintenanceAction("bulkUpload", "Wyślij spreadsheet global source", developer: true, reset: false, "solution/database/procedures", "database/updateDTO.ps1", "Developerski PowerShell dodaje albo uzupełnia tagi w zapisanym spreadsheet.", "inputFile", "*.xlsx"),
                new AdministrationMaintenanceAction("updateDTO", "Przebuduj starannie DTO", developer: true, reset: false, "solution/database/procedures", "database/updateDTO.ps1", "Developerski PowerShell przebudowuje starannie wybrane dołączone DTO globalnego directory.", "name", "text", "*")
            });
        }

        // Call order sets list order: form options first, then the developer, print-definition and
        // named tables, then the DTO runtime tables, then the quick actions.
        AddForms();
        AddDeveloperTables();
        AddPrintDefinitionTable();
        AddTable("Publisher.xml", "Wydawcy", "Database", "Metadane zainstalowanej konfiguracji i wydawca runtime.", "Publisher", developer: false, protectedOnlyRows: true);
        AddTable("DtoDefinition.xml", "Definicje DTO baz danych", "Database", "Zatwierdzone definicje DTO wiązane z bazą danych.", "DtoDefinition", developer: true, protectedOnlyRows: false);
        AddTable("DtoField.xml", "Pola definicji DTO baz danych", "Database", "Za starannym działaniem Dmax: pola zatwierdzonych definicji DTO.", "DtoField", developer: true, protectedOnlyRows: false);
        AddTable("DtoRelation.xml", "Relacje definicji DTO baz danych", "Database", "Za starannym działaniem Dmax: relacje zatwierdzonych definicji DTO.", "DtoRelation", developer: true, protectedOnlyRows: false);
        // Combined-name tables are passed whole; AddTable narrows them only for the form reference
        // row name.
        AddTable("ActiveWorkstation.xml", "Lista aktywnych stanowisk", "Activities", "Polecenia Desktop/XML modułu Activities (ActiveNonB2b/ActiveB2b w zainstalowanych DTO).", "ActiveWorkstation or ActiveNonB2b or ActiveB2b", developer: false, protectedOnlyRows: true);
        AddTable("Activation.xml", "Aktywacja", "About", "Polecenia Desktop/XML modułu About/Activation (DACT).", "Activation or ActivationBlocked", developer: false, protectedOnlyRows: true);
        AddTable("ActivitiesIndexStatus.xml", "Status indeksu aktywności", "Activities", "Polecenia Desktop/XML modułu Activities.", "ActivitiesIndexStatus", developer: true, protectedOnlyRows: false);
        AddTable("ActivitiesIndex.xml", "Indeks aktywności", "Activities", "Polecenia Desktop/XML modułu Activities.", "ActivitiesIndex", developer: true, protectedOnlyRows: false);
        AddTable("RecordWorkstation.xml", "Stanowisko rekordu", "Record", "Polecenia Desktop/XML modułu Record.", "RecordWorkstation", developer: false, protectedOnlyRows: true);
        AddTable("DepartmentsDefinitions.xml", "Stanowiska", "Departments", "Polecenia Desktop/XML modułu Departments.", "DepartmentsDefinitions", developer: true, protectedOnlyRows: false);
        AddTable("Workstation.xml", "GUID stanowiska", "Infrastructure", "Definicja tabeli Workstation w starannym DTO SQL Server.", "Workstation", developer: false, protectedOnlyRows: true);
        AddTable("DocumentTypeLastDocumentNumber.xml", "Ostatnie numery dokumentów i korekty", "Documents", "Załączniki bazy danych oraz kanoniczna tabela DocumentTypeLastDocumentNumber.", "DocumentTypeLastDocumentNumber", developer: true, protectedOnlyRows: false);
        AddTable("ClientDefinitions.xml", "Definicje klientów", "Clients", "Docelowe metadane modułu Klienci; model testowy wymaga tej tabeli, seed Meteorytu ją pomija.", "ClientDefinitions", developer: false, protectedOnlyRows: false);
        AddCompatibilityRuntimeTables();
        AddQuickActions();

        // password stays null when developer mode is off, which makes the setup block fall back to
        // a default DeveloperSetupStatus.
        DeveloperSetupStatus? password = null;
        var passwordError = "";
        // An ApiException caught here is kept as passwordError. That turns DeveloperTokenAvailable
        // off, and the message is returned as DeveloperTokenError.
        if (developerEnabled)
        {
            try
            {
                password = developerPassword;
            }
            catch (ApiException exception)
            {
                passwordError = exception.Message;
            }
        }
        var configured = SqlConnectionProfiles.Describe(SqlConnectionProfiles.Configured);
        var test = SqlConnectionProfiles.Describe(SqlConnectionProfiles.Test);

        // Blocks on async calls to learn whether schema objects are synchronized on a profile. It
        // returns false if schemas are not configured for the profile or the session does not
        // connect. Otherwise it returns the read-only plan's flag, closing the session in finally.
        bool SchemaTablesReady(SqlConnectionProfile profile)
        {
            if (!schemas.IsConfigured(profile)) return false;
            var session = sql.ConnectAsync(SqlConnectionProfiles.RequestId(profile), ct).GetAwaiter().GetResult();
            if (!session.Connected) return false;
            try { return schemas.ReadOnlyPlanAsync(profile, policy, ct).GetAwaiter().GetResult().QuickActions.ObjectsSynchronized; }
            finally { sql.DisconnectAsync(SqlConnectionProfiles.RequestId(profile), ct).GetAwaiter().GetResult(); }
        }

        return new AdministrationMaintenanceOverview(
            Availability: new AdministrationMaintenanceAvailability(
                defaultsReset: configured.Available && SchemaTablesReady(SqlConnectionProfiles.Configured),
                rebuildIndexes: test.Available && developerEnabled && policy.Enabled && SchemaTablesReady(SqlConnectionProfiles.Test),
                configurationTools: developerEnabled && test.Available,
                lowerBulkUpdateEnabled: lowerBulk.Executable,
                lowerBulkUpdateStatus: lowerBulk.Status,
                lowerBulkUpdateCandidateRows: lowerBulk.CandidateRows),
            RebuildTables: Distinct(rebuildOptions, option => $"{option.TableName}\t{option.Location}"),
            KeepFieldOptions: Distinct(keepFieldOptions, option => $"{option.TableName}\t{option.KeyName}"),
            KeepRowOptions: Distinct(keepRowOptions, option => $"{option.TableName}\t{option.KeyName}"),
            CleanupOptions: Distinct(cleanup, option => $"{option.Directory}\t{option.Location}"),
            Setup: new AdministrationMaintenanceSetup(
                DeveloperEnabled: developerEnabled,
                DeveloperTokenAvailable: developerEnabled && !string.IsNullOrWhiteSpace(developerPassword.Hex) && string.IsNullOrWhiteSpace(passwordError),
                DeveloperTokenError: passwordError,
                DeveloperAccess: password ?? new DeveloperSetupStatus(false, "", "", developerEnabled, "Compatibility informational action", Path.Combine(AppContext.BaseDirectory, "data", "Database", "DeveloperSetup.xml")),
                DeveloperTokenHelpApiPath: "/api/license/developer/password-help-text",
                DeveloperTokenHelpFileName: "developer-password-copy.txt",
                ConfiguredConnection: configured,
                TestConnection: test,
                Files: new AdministrationMaintenanceFiles(
                    AttachmentsConfiguration: "data/Database/Attachments.xml",
                    AttachmentsFallback: "mssql/recreateAttachmentTable.sql")),
            RegenerateConfiguration: new AdministrationRegenerateConfigurationMaintenance(
                ZipApiPath: "/api/tools/admin/maintenance/regenerate-configuration/zip"),
            QuickActions: quickActions,
            MaintenanceTables: maintenanceTables,
            Compatibility: new AdministrationMaintenanceCompatibility(
                "Maintenance.xml available",
                "Generated from Maintenance.xml, SqlTable.xml, Form.xml and stored SQL procedures.",
                "global/sql procedures and table maintenance rows"));
    }

    /// <summary>
    /// Runs database maintenance through UtilityTools. For the first page only, it adds captions
    /// and the table rebuild option read from the maintenance form.
    /// </summary>
    public async Task<AdministrationMaintenanceResult> MaintenanceAsync(AdministrationMaintenanceRequest request, CancellationToken ct)
    {
        // A blank or missing connection becomes 'configured'; any other value is trimmed, so '
        // test ' is sent as 'test'.
        var connectionId = string.IsNullOrWhiteSpace(request.Connection) ? "configured" : request.Connection.Trim();
        // Shared caches are always cleared; every other field passes through from the request
        // unchanged.
        var applicationResult = await utility.DatabaseMaintenanceAsync(new UtilityMaintenanceRequest(
            PageSize: request.PageSize,
            ClearSharedCaches: true,
            Connection: connectionId,
            TableName: request.TableName,
            RebuildMode: request.RebuildMode,
            KeepFields: request.KeepFields,
            KeepRows: request.KeepRows,
            IncludedTables: request.IncludedTables,
            ExcludedTables: request.ExcludedTables,
            ActionAction: request.ActionAction,
            ResetDefaultsConfirmation: request.ResetDefaultsConfirmation,
            ResetDefaultsAffectsRecords: request.ResetDefaultsAffectsRecords,
            RebuildTable: request.RebuildTable,
            RebuildTableConfirmation: request.RebuildTableConfirmation,
            RebuildTableAffectsRecords: request.RebuildTableAffectsRecords,
            SchemaRemoveMissingColumns: request.SchemaRemoveMissingColumns,
            SchemaRemoveMissingColumnsConfirmation: request.SchemaRemoveMissingColumnsConfirmation,
            BrokenView: request.BrokenView,
            BrokenViewConfirmation: request.BrokenViewConfirmation,
            RemoveMissingColumn: request.RemoveMissingColumn,
            RemoveMissingColumnConfirmation: request.RemoveMissingColumnConfirmation,
            DisableWarehouseForeignKeys: request.DisableWarehouseForeignKeys,
            DisableWarehouseForeignKeysConfirmation: request.DisableWarehouseForeignKeysConfirmation));
        // Map copies the utility result field by field into the administration result type.
        var report = Map(applicationResult);
        // Enrichment is skipped when the report is a later page (Offset not 0) or developer mode
        // is off. It is also skipped when Administration:Maintenance:SchemaSynchronizationEnabled
        // is set to false; a missing key counts as true.
        if (report.Offset != 0 || !developer.Enabled || !configuration.GetValue("Administration:Maintenance:SchemaSynchronizationEnabled", true)) return report;

        try
        {
            // Loading the form connects to the test database. A failure there, such as 409
            // database_unavailable, carries a different code and propagates instead of becoming a
            // warning.
            var form = await MaintenanceFormAsync(ct);
            if (form is null) return report;

            report = report with { QuickMaintenanceCaption = SourceMaintenanceTableRebuild.QuickCaption(form) };
            try
            {
                // A maintenance-source error while reading the rebuild table becomes a warning, so
                // the defaults caption below is still attempted.
                var table = SourceMaintenanceTableRebuild.Read(form);
                report = report with { TableRebuild = new AdministrationMaintenanceTableOption(table.Caption, table.DefaultTable, table.Location) };
            }
            catch (ApiException exception) when (exception.Code == "schema_rebuild_maintenance_source")
            {
                report = report with
                {
                    Warnings = [.. report.Warnings, exception.Message]
                };
            }
            // If ReadDefaults raises a maintenance-source error, the outer catch returns the
            // report with the error as a warning. The captions and table option already set are
            // kept.
            return report with { DefaultsResetCaption = SourceMaintenanceTableRebuild.ReadDefaults(form).Caption };
        }
        catch (ApiException exception) when (exception.Code == "schema_rebuild_maintenance_source")
        {
            return report with
            {
                Warnings = [.. report.Warnings, exception.Message]
            };
        }
    }

    /// <summary>
    /// Runs the quick maintenance action named by the maintenance form on the requested connection.
    /// The form request is resolved before try, so a failure there skips CommitPendingAsync;
    /// anything thrown later still commits pending developer changes.
    /// </summary>
    public async Task<DatabaseLifecycleExecution> QuickMaintenanceAsync(AdministrationConnectionRequest request, CancellationToken ct)
    {
        var source = await MaintenanceFormRequestAsync(ct);
        try
        {
            // A null source falls back to preparing the attachment schema on the configured
            // profile with a stateful context, ignoring request.ConnectionId.
            if (source is null)
            {
                var (_, attachmentResult) = await schemas.PrepareAttachmentSchemaAsync(new SqlRequestContext(SqlConnectionProfiles.Configured, Stateless: false), ct, SchemaSynchronizationIntent.Developer);
                return DatabaseLifecycleExecution.Single(DatabaseMaintenanceLifecycleOperation.Create(DatabaseMaintenanceLifecycleOperation.EnsureAttachmentSchema, "Odtwórz schemat załączników"), attachmentResult.Messages);
            }
            var action = SourceMaintenanceQuickAction.Read(source);
            // Defaults reset is prepared only when the action code equals the compatibility code
            // of ResetDefaults, and the prepared data goes to the procedure call. Every other
            // action passes null.
            var preparedDefaults = action.Code == DatabaseMaintenanceLifecycleOperation.Compatibility(DatabaseMaintenanceLifecycleOperation.ResetDefaults)
                ? await schemas.PrepareDefaultsResetAsync(SqlConnectionProfiles.Find(request.ConnectionId), ct)
                : null;
            // The stored procedure runs with a stateless context on the requested connection under
            // developer intent.
            var (_, result) = await schemas.ExecuteStoredProcedureAsync(new SqlRequestContext(SqlConnectionProfiles.Find(request.ConnectionId), Stateless: true), action.Procedure, action.Caption, ct, SchemaSynchronizationIntent.Developer, action.Code, preparedDefaults);
            // The final flag is true only for the DeleteConfigurationSnapshots compatibility code.
            return DatabaseLifecycleExecution.Single(DatabaseMaintenanceLifecycleOperation.Create(action.Code, action.Caption), result.Messages, action.Code == DatabaseMaintenanceLifecycleOperation.Compatibility(DatabaseMaintenanceLifecycleOperation.DeleteConfigurationSnapshots));
        }
        finally
        {
            await schemas.CommitPendingAsync(ct, SchemaSynchronizationIntent.Developer);
        }
    }

    /// <summary>
    /// Rebuilds the attachment schema on the requested connection and commits pending developer
    /// changes in finally once the rebuild starts.
    /// </summary>
    public async Task<AttachmentRebuildResult> RebuildAttachmentsAsync(AdministrationConnectionRequest request, CancellationToken ct)
    {
        var source = await MaintenanceFormRequestAsync(ct);
        // The quick action's value is discarded. If Read throws, neither the rebuild nor the
        // commit runs.
        if (source is not null) SourceMaintenanceQuickAction.Read(source);
        try
        {
            return await schemas.RebuildAttachmentSchemaAsync(new SqlRequestContext(SqlConnectionProfiles.Find(request.ConnectionId), Stateless: true), ct, SchemaSynchronizationIntent.Developer);
        }
        finally
        {
            await schemas.CommitPendingAsync(ct, SchemaSynchronizationIntent.Developer);
        }
    }

    /// <summary>
    /// Resolves the maintenance form request and loads the form, returning null when there is no
    /// request.
    /// </summary>
    private async Task<RalroRen.Web.Forms.XmlForm?> MaintenanceFormAsync(CancellationToken ct)
    {
        var request = await MaintenanceFormRequestAsync(ct);
        if (request is null) return null;
        try
        {
            return await forms.FormAsync(request, ct);
        }
        finally
        {
            // Requests from MaintenanceFormRequestAsync are stateless, so pending form state is
            // flushed after every load, including a failed one.
            if (request.Stateless) await forms.FlushPendingAsync(ct);
        }
    }

    /// <summary>
    /// Finds the form that drives maintenance by reading a constant from Menu.xml, then the
    /// matching Form row. It returns a stateless request against the test profile.
    /// </summary>
    private async Task<FormRequest?> MaintenanceFormRequestAsync(CancellationToken ct)
    {
        // The profile is found through the test profile's stateless request id, and that same id
        // is used to connect read-only and to disconnect.
        var profile = SqlConnectionProfiles.Find(SqlConnectionProfiles.StatelessRequestId(SqlConnectionProfiles.Test));
        var session = await sql.ConnectAsync(SqlConnectionProfiles.StatelessRequestId(profile), ct, SqlSessionAccess.ReadOnly);
        if (!session.Connected) throw new ApiException(StatusCodes.Status409Conflict, "Test database required by Maintenance.xml is not available.", "database_unavailable");
        try
        {
            // Looks for the first constant element whose name attribute matches
            // SourceMaintenanceTableRebuild.ConstantName ignoring case; a missing attribute
            // compares as an empty string.
            var root = metadata.Document("Menu.xml").Descendants("constant").FirstOrDefault(element => SameName(element.Attribute("name")?.Value, SourceMaintenanceTableRebuild.ConstantName));
            // Without that constant, the form defaults to QuickMaintenance in the common
            // directory.
            var name = root is null ? "QuickMaintenance" : SourceMaintenanceTableRebuild.FormName(root);
            var directory = root is null ? "common" : SourceMaintenanceTableRebuild.Directory(root);
            var description = await metadata.GetAsync("Form", ["Code", "Value", "Value2"],
                new Dictionary<string, object?> { ["Name"] = name, ["Directory"] = directory }, ct);
            // A missing Form row for that name and directory is a 409 schema_rebuild_form_missing.
            // It is raised inside try, so the session is still closed.
            if (description is null) throw new ApiException(StatusCodes.Status409Conflict, $"Required maintenance form '{name}' was not found in the test database.", "schema_rebuild_form_missing");
            // The form is flagged binary when its Code column equals Binary ignoring case; Value
            // and Value2 are passed through as text.
            return new FormRequest(profile, name, directory, 0, 0, 1, 0, description.Text("Value"), description.Text("Value2"), string.Equals(description.Text("Code"), "Binary", StringComparison.OrdinalIgnoreCase), Stateless: true);
        }
        finally
        {
            // The session is closed before the request is returned, so callers get a request, not
            // an open connection.
            await sql.DisconnectAsync(SqlConnectionProfiles.StatelessRequestId(profile), ct);
        }
    }

    /// <summary>
    /// A null left side is treated as empty, so it matches only an empty right side.
    /// </summary>
    private static bool SameName(string? left, string right) => string.Equals(left ?? "", right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is a positional copy, so the argument order must match
    /// AdministrationMaintenanceResult's constructor. Any new field has to be added here in the
    /// same order.
    /// </summary>
    private AdministrationMaintenanceResult Map(UtilityMaintenanceResult result) => new(
        result.Caption,
        result.Message,
        result.Connection,
        result.Cache,
        result.Messages,
        result.TableRebuild,
        result.Defaults,
        result.FormDefinitionsCleared,
        result.Report,
        result.Procedure,
        result.ResetDefaults,
        result.TableRebuildResult,
        result.SchemaExecution,
        result.RebuildTable,
        result.RebuildTableSql,
        result.ExecutedRebuildTableSql,
        result.RebuildTableReport,
        result.RebuildTableExecuted,
        result.RebuildMode,
        result.SchemaApplyExecuted,
        result.SchemaRemoveMissingColumns,
        result.RemovedMissingColumns,
        result.MissingColumnRepair,
        result.MissingColumnRepairSql,
        result.MissingColumnRepairExecuted,
        result.RemovedColumn,
        result.BrokenView,
        result.RestoredView,
        result.ViewRepair,
        result.ViewRepairSql,
        result.ViewRepairExecuted,
        result.RestoredViews,
        result.WarehouseForeignKeyExecuted,
        result.WarehouseForeignKeyResult,
        result.Offset,
        result.PageSize,
        result.Indexed,
        result.Unindexed,
        result.IndexDeletions,
        result.IndexInsertions,
        result.SchemaOperations,
        result.SchemaReports,
        result.StoredSqlItems,
        result.StoredSqlDescription,
        result.StoredSqlExecuted,
        result.Warnings,
        result.ResetTable,
        result.KeepFields,
        result.KeepRows,
        result.IncludedTables,
        result.ExcludedTables);

    /// <summary>
    /// Decides whether the bulk location update in updateAssetsLocation.sql is offered, using two
    /// metadata row checks and two text checks on that script.
    /// </summary>
    private LowerBulkAssessment LowerBulkAssessment()
    {
        const string status = "Procedura SQL Server pozostała bez zmian jako kompatybilna z projektowaną lokalizacją. Aktualizuje tylko rekordy record, WarehouseID = 3 i gdy wskazano parametr 3, SendindBranchID = 3, łącząc identyfikator stanowiska zasobu z identyfikatorem odpowiedzialnego stanowiska.";
        // True when any Resource row has a truthy WarehouseFlow value.
        var resource = metadata.Rows("Resource").Any(row => ConfigurationTruth.TruthyText(row["WarehouseFlow"]));
        // True when any Record row has WarehouseID 3 and a DocumentTypeID of 470, 480 or 500.
        var record = metadata.Rows("Record").Any(row =>
            row.Decimal("WarehouseID") == 3 &&
            row.Decimal("DocumentTypeID") is 470 or 480 or 500);
        // Adds the results of two ContainsOccurrences checks on the script, which use different
        // token lists. The sum is multiplied by 1 only if both row checks held, so 2 + 1 gives 3
        // when both held and 0 otherwise.
        var occurrences = (MetadataDmaxArtifacts.ContainsOccurrences(Resource("updateAssetsLocation.sql"), "UPDATE", "record", "WarehouseID", "3", "SendingBranchID") +
                           MetadataDmaxArtifacts.ContainsOccurrences(Resource("updateAssetsLocation.sql"), "UPDATE", "record", "WarehouseID", "3", "SendceBranchIDTo", "SendingBranchID")) * (resource && record ? 1 : 0);
        // Executable means a count above 0. The count itself is passed on and appears in the
        // catalog as lowerBulkUpdateCandidateRows.
        return new LowerBulkAssessment(occurrences > 0, occurrences, status);
    }

    /// <summary>
    /// Records one cache operation as an anonymous object holding the caption, the state's
    /// Clearable flag as prepared, and its message.
    /// </summary>
    private async Task AddOperationAsync(List<object> operations, string caption, UtilityCacheState state, CancellationToken ct)
    {
        try
        {
            operations.Add(new { caption, prepared = state.Clearable, state.Message });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not recorded as an operation.
            throw;
        }
        catch (ApiException exception)
        {
            // An ApiException is recorded as an unprepared operation with its message and code,
            // instead of failing the whole report.
            operations.Add(new { caption, prepared = false, exception.Message, exception.Code });
        }
    }

    /// <summary>
    /// Loads diagnostics asynchronously with the given queue count, plus the prepared maintenance
    /// state. The third element is always an empty SqlTracePage built from an empty entry array.
    /// </summary>
    private async Task<(UtilityDiagnostics Diagnostics, UtilityMaintenanceState Maintenance, SqlTracePage? Logs)> LoadCoreAsync(UtilityTools tools, int queued, CancellationToken ct)
    {
        return (await tools.DiagnosticsAsync(queued, ct), tools.MaintenancePrepared(), new SqlTracePage(Array.Empty<SqlTraceEntry>(), 0, null, true, false));
    }
}
