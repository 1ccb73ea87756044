/*
 * Rechecks a pending list schema migration against the current menu state before running its
 * script, and offers two small helpers for map source checks and mark lookup. The migration path
 * compares the approved definition, command and script hashes with freshly read ones, raising a
 * 409 on any drift. It then passes the script to the authorized runner with a probe that checks
 * admin rights, license and table access.
 */
namespace RalroRen.Web.Navigation;

using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;

public sealed partial class NavigationListActionService
{
    private async Task ApplyListSchemaAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, string table,
        CancellationToken token, NavigationListSchemaMigration pending, Func<NavigationItem> readCurrent, string module)
    {
        // readCurrent is called once, so every later check here works on the same snapshot.
        var current = readCurrent();
        if (!NavigationCatalog.SameSource(pending.Definition, current))
            throw new ApiException(409, "menu_schema_source", "Definicja menu zmieniła się od zatwierdzenia migracji.", null);
        var license = await licenses.StatusAsync(token);
        await database.RequireMenuSchemaAccessAsync(c, tx, info, table, token);
        var currentAction = SourceCellActions.Find(current, pending.Request.Key)
            ?? throw new ApiException(409, "menu_schema_source", "Usunięto polecenie migracji.", null);
        var prepared = PrepareScript(current, currentAction.Handler, license);
        // Comparing the count and each key catches added, removed or changed sources; a key absent
        // from pending gives null and so mismatches.
        if (prepared.SourceHashes.Count != pending.Sources.Count ||
            prepared.SourceHashes.Any(pair => pending.Sources.GetValueOrDefault(pair.Key) != pair.Value))
            throw new ApiException(409, "menu_schema_source", "Skrypt zmienił się od zatwierdzenia migracji.", null);
        await database.AuthorizedListScriptAsync(c, tx, info, current, currentAction, pending.Request.SelectedIds, pending.Request.Panels, pending.Scope, async (probeC, probeTx, probeInfo, _, probeToken) =>
        {
            var access = await database.GetNavigationPermissionContextAsync(probeC, probeTx, probeInfo, probeToken, [], table, null);
            // A read-only license or a non-zero UserStatus each deny with 403.
            if (license.ReadOnly || access.UserStatus != 0)
                throw new ApiException(403, "menu_schema_access", "Brak bieżącego prawa administratora do migracji tabeli.", null);
            SourceFormProgramAccess.Require(configuration, programs, license, module, [table]);
            await database.RequireTableAllowedAsync(table, probeToken, true);
            return true;
        }, token, executeAction: false);
    }

    private static void RequireListMapSource(string? sourceHash, string sourceFile)
    {
        // A null hash skips the fingerprint comparison entirely.
        if (sourceHash != null && ModuleXmlIncludes.Fingerprint(sourceFile) != sourceHash)
            throw new ApiException(409, "list_map_source_changed", "Źródło mapy zmieniło się. Otwórz menu ponownie.", null);
    }

    /// <summary>
    /// Predicate that matches marks whose Id equals the request's MarkId.
    /// </summary>
    private static Func<ListMark, bool> RequestedMark(NativeListRequest request) => p => p.Id == request.MarkId;
}
