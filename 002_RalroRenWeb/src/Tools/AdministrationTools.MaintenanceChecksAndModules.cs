/*
 * Checks each table and view in the connected MySQL schema and lists module versions for the
 * administration tools. RunMaintenanceChecksAsync reads the schema catalog, narrows it to any
 * requested names and pages it by offset and limit. It then runs CHECK TABLE or a zero-row SELECT
 * on each object, reporting failures through the shared errors sink. StatusAsync gathers stored
 * module versions, the administration status and the license-based module selection together.
 * AddModule reads only a module file's root name and version to decide whether it is pending an
 * upgrade.
 */
using System.Data.Common;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Schema;
using MySqlConnector;

namespace RalroRen.Web.Tools;

public sealed partial class AdministrationTools
{
    private async Task<AdministrationMaintenanceResult> RunMaintenanceChecksAsync(AdministrationMaintenanceRequest request, DbConnection connection, ConnectionInfo info, CancellationToken ct)
    {
        var catalogObjects = new List<TableInfo>();
        {
            // The catalog is read in full up to 10001 rows before any check runs. The BINARY
            // comparison makes the schema name match byte for byte, so a database name differing
            // only in case is not picked up.
            await using var objectCommand = DatabaseSession.Command(connection, null, "SELECT TABLE_NAME,TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND BINARY TABLE_SCHEMA=BINARY @db AND TABLE_TYPE IN ('BASE TABLE','VIEW') ORDER BY TABLE_NAME LIMIT 10001");
            BusinessDb.AddWithValue(objectCommand.Parameters, "@db", info.Database);
            await using var objectReader = await objectCommand.ExecuteReaderAsync(ct);
            while (await objectReader.ReadAsync(ct))
                catalogObjects.Add(new TableInfo(objectReader.GetString(0), objectReader.GetString(1)));
        }
        RequireMaintenanceCatalogSize(catalogObjects.Count);
        // Duplicate requested names collapse into one. A null Tables list means every catalog
        // object is in scope.
        HashSet<string>? selectedNames = request.Tables?.Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        // One unknown name rejects the whole request with 400 before any object is checked. Names
        // compare ordinally, so case must match exactly.
        if (selectedNames?.Any(name => !catalogObjects.Any(table => table.Name == name)) == true)
            throw new ApiException(400, "administration_unknown_object", "Wybrany obiekt nie istnieje w bieżącym katalogu bazy.");
        List<TableInfo> filteredObjects = selectedNames == null ? catalogObjects : [.. catalogObjects.Where(table => selectedNames.Contains(table.Name))];
        // Paging applies after filtering. For example, with 25 filtered objects, offset 20 and
        // limit 10, this batch holds 5 objects.
        TableInfo[] objects = [.. filteredObjects.Skip(request.Offset).Take(request.Limit)];
        var checks = new List<AdministrationMaintenanceCheck>();
        foreach (TableInfo table in objects)
        {
            ct.ThrowIfCancellationRequested();
            string status = "ok", message;
            int? code = null;
            try
            {
                string relation = $"{DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table.Name)}";
                // Views go through SELECT ... LIMIT 0, which makes the server resolve the view's
                // definition and permissions without returning rows.
                string sql = table.Kind == "VIEW" ? $"SELECT * FROM {relation} LIMIT 0" : $"CHECK TABLE {relation}";
                await using var maintenanceCommand = DatabaseSession.Command(connection, null, sql);
                maintenanceCommand.CommandTimeout = 30;
                await using var reader = await maintenanceCommand.ExecuteReaderAsync(ct);
                if (table.Kind != "VIEW")
                {
                    bool statusOk = false;
                    while (await reader.ReadAsync(ct))
                    {
                        // CHECK TABLE result rows carry the message type in column 2 and the
                        // message text in column 3.
                        string type = reader.IsDBNull(2) ? "" : reader.GetString(2).ToLowerInvariant(),
                            text = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        // An error stays final for the object, while a warning or note only
                        // downgrades an ok status.
                        if (type == "error") status = "error";
                        else if ((type == "warning" || type == "note") && status != "error") status = "warning";
                        if (type == "status" && text.Equals("OK", StringComparison.OrdinalIgnoreCase)) statusOk = true;
                    }
                    // If no row reported status OK, a quiet result still becomes a warning. For
                    // example, a lone note row followed by no OK row yields a warning.
                    if (!statusOk && status == "ok") status = "warning";
                }
            }
            catch (MySqlException exception)
            {
                // Only MySqlException is caught here; any other exception ends the whole run. The
                // server error number is kept on the check row.
                status = "error"; code = exception.Number;
                errors.RecordException(exception, "administration", $"maintenance/{table.Name}", "maintenance_database_error", 422);
            }
            message = table.Kind == "VIEW"
                ? status == "ok" ? "Serwer zweryfikował widok przez SELECT LIMIT 0." : "Serwer odrzucił odczyt widoku; sprawdź zależności i uprawnienia."
                : status == "ok" ? "CHECK TABLE potwierdził poprawność tabeli." : status == "warning" ? "CHECK TABLE zwrócił ostrzeżenie albo nie potwierdził stanu OK." : "CHECK TABLE zgłosił błąd tabeli lub odmowę dostępu.";
            checks.Add(new AdministrationMaintenanceCheck(table.Name, table.Kind, status, message, code));
            // Objects that failed with a database code were already recorded in the catch block,
            // so only code-less warnings and errors are logged here.
            if (status != "ok" && code == null) errors.RecordDiagnostic("administration", "maintenance", $"maintenance_{status}", "Obiekt " + table.Name + ": " + message + (code == null ? "" : " Kod bazy: " + code + "."), 422);
        }
        int ok = checks.Count(check => check.Status == "ok"), failed = checks.Count(check => check.Status == "error");
        string[] warnings = [
            "Wykonano CHECK TABLE dla tabel i SELECT LIMIT 0 dla widoków. Rekordy nie są naprawiane ani zmieniane.",
            "Wynik dotyczy wyświetlonej partii. Przejdź do kolejnej partii, aby sprawdzić wszystkie obiekty bazy."
        ];
        // The more-results flag is offset plus returned count below the filtered total. For
        // example, 20 + 5 < 25 is false, so the last batch reports no more.
        var result = new AdministrationMaintenanceResult(info.Database, DatabaseSession.AdministrationConnectionId(info), DateTimeOffset.UtcNow, true, checks, checks.Count, ok, failed, warnings, request.Offset, request.Limit, filteredObjects.Count, request.Offset + objects.Length < filteredObjects.Count);
        return await WithMaintenanceOptionsAsync(result, ct);
    }

    private async Task<(AdministrationStatus Status, Dictionary<string, ModuleSchemaSynchronization.StoredVersion> Versions, string[] Selected)> StatusAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken ct)
    {
        // Versions are keyed both by module name and by the compiler-marker keys that AddModule
        // looks up.
        Dictionary<string, ModuleSchemaSynchronization.StoredVersion> versions = await ModuleSchemaSynchronization.ReadVersionsAsync(connection, transaction, info.Database, ct);
        AdministrationStatus status = DescribeStatus(info, []);
        LicenseStatus license = await licenses.StatusAsync(ct, false);
        return (status, versions, synchronization.SelectedModules(license, versions));
    }

    private void AddModule(string location, string path, bool isView, Dictionary<string, ModuleSchemaSynchronization.StoredVersion> versions, List<AdministrationModule> modules, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string kind = isView ? "view" : "config";
        try
        {
            // Reads are capped at 2,000,000 bytes for views and 50,000,000 for config files. DTDs
            // are prohibited and no resolver is set, so external entities are never fetched.
            using var read = ModuleFiles.OpenRead(path, isView ? 2_000_000 : 50_000_000);
            using var reader = XmlReader.Create(read, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            reader.MoveToContent();
            // A view whose root is an unqualified content element adds no entry at all.
            if (isView && reader.LocalName == "content" && reader.NamespaceURI.Length == 0) return;
            // Without an inherited attribute, a minimal document is built from the root's name and
            // version alone, without reading further. With one, the includes are resolved and the
            // full document is loaded.
            XDocument doc = reader.GetAttribute("inherited") == null
                ? new XDocument(new XElement(XName.Get(reader.LocalName, reader.NamespaceURI), new XAttribute("name", reader.GetAttribute("name") ?? ""), new XAttribute("version", reader.GetAttribute("version") ?? "")))
                : ModuleXmlIncludes.Read(path, out _, isView ? 2_000_000 : 50_000_000);
            LegacyModuleVersion version = LegacyModuleVersion.Read(doc);
            long? expected = versions.GetValueOrDefault(version.Name)?.Number, marker = versions.GetValueOrDefault(SchemaCompilerRevision.Marker(version.Name, isView))?.Number;
            // A module is pending if its version is newer than the stored one or if its compiled
            // schema marker calls for a recompile.
            bool upgrade = version.NeedsUpgrade(expected) || SchemaCompilerRevision.NeedsRecompile(version, expected, marker);
            modules.Add(new AdministrationModule(location, version.Name, version.Text, Stored(expected), upgrade, 0, 0, "", upgrade ? "version-pending" : "version-current", [], 0, kind));
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException or ApiException or ArgumentException)
        {
            // Unreadable or invalid files still appear as a blocked entry named by their location,
            // so one bad file does not stop the listing.
            var issue = new SchemaIssue("error", "module_source_invalid", null, null, "Nie można odczytać nazwy i wersji pliku XML.");
            modules.Add(new AdministrationModule(location, location, "", null, false, 0, 0, "", "blocked", [issue], 0, kind));
        }
    }

    private bool TableAllowed(SchemaTableDefinition table, LicenseStatus license)
    {
        // With no program selection configured, every table is allowed.
        return programs?.AllowsTable(table.Name, license) ?? true;
    }
}
