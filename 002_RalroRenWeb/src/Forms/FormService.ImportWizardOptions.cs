using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task<object> ImportWizardOptionsAsync(IReadOnlyDictionary<string, string> captions, CancellationToken ct)
    {
        // License and import access are checked before any database operation starts.
        var license = await RequireLicense(ct);
        await RequireImportAccessAsync(license, ct);
        var owner = FormSessionScope.From(await _database.GetStatusAsync(ct), "imports", "import:default", "0");
        // Tables and source definitions are read outside the operation callback.
        var tables = await _database.GetTablesAsync(ct);
        var definitions = SourceImportCatalog.Read(_configuration);
        return await _database.ImportWizardOperationAsync(owner, async (connection, transaction, info, scope, token) =>
        {
            var store = ImportSchemeStore();
            // Saved schemes are kept per connection and user.
            var schemes = (await store.ReadAsync(ImportWizardSchemes.Scope(info, scope.UserId), token))
                .Select(saved => new ImportWizardScheme(saved.Id, saved.Name, saved.Revision, saved.Values));
            var legacy = await _database.ReadLegacyImportSchemesAsync(connection, transaction, info, token);
            return new
            {
                legacy,
                wizard = new { schemes },
                source = new
                {
                    definitions,
                    tables = tables.Select(table =>
                    {
                        // A table with no caption entry gets a null caption and is sorted by its
                        // name instead.
                        captions.TryGetValue("TableCaption_" + table.Name, out var caption);
                        // Tables that are not visible are dropped. The rest are sorted
                        // case-insensitively by caption, or by name when there is no caption.
                        return new { name = table.Name, caption, hidden = !SourceExportCatalog.TableVisible(table.Name, table.Kind) };
                    }).Where(table => !table.hidden).OrderBy(table => table.caption ?? table.name, StringComparer.OrdinalIgnoreCase)
                        .Select(table => new { table.name, table.caption }).ToArray()
                }
            };
        }, ct);
    }
}
