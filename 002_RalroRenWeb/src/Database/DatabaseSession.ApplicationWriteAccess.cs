/*
 * Checks that the current application account may change the schema or seed data, and rejects it
 * with a 403 "application_write_role" error otherwise. It then refreshes module access and, when
 * seed tables are given, checks each one.
 */
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task AuthorizeApplicationWriteAsync(
        DbConnection connection,
        DbTransaction authorization,
        ConnectionInfo info,
        CancellationToken ct,
        ApplicationIdentity? identity,
        IReadOnlyCollection<string>? seedTables)
    {
        if (await RequireCurrentApplicationUserAsync(
            connection, authorization, info.Database, identity!.Id, ct, false) != 0)
            throw new ApiException(403, "application_write_role",
                "Bieżące konto nie ma prawa zmiany struktury ani inicjalizacji danych.");
        await RefreshModuleAccess(
            connection, authorization, info.Database, identity.Id, ct, seedTables is not null);
        // Seed tables are deduplicated without regard to case, so "Users" and "users" are checked
        // once.
        if (seedTables is not null)
            foreach (var table in seedTables.Distinct(StringComparer.OrdinalIgnoreCase))
                await RequireTableAllowedAsync(table, ct, true);
    }
}
