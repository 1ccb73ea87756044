/*
 * Brings a legacy creator project's database structure in line with its stored definition under a
 * migration lock, then seeds rows for newly created structure. The nested read, plan and verify
 * functions share one expected source hash, so a definition change after the first read aborts
 * with a 409 conflict. The steps run in order: checkpointed application, a final re-plan, then a
 * hash check before seeding.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<LegacyCreatorStructureResult> InitializeLegacyCreatorStructureAsync(
        LegacyCreatorStructureRequest request, DbConnection c, ConnectionInfo info, CancellationToken token,
        XmlSchemaPlanner planner, string id, long project, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The lock is held until the finally block, so it covers planning, application and
        // seeding.
        var database = await SchemaMigrationLock.AcquireAsync(c, info.Database, token);
        try
        {
            string? expectedSource = null;
            // Reads the definition inside a repeatable-read transaction that is always rolled
            // back, so reading leaves nothing behind.
            async Task<SchemaDefinition> read(CancellationToken cancellation)
            {
                var snapshot = await BusinessDb.BeginTransactionAsync(
                    c, System.Data.IsolationLevel.RepeatableRead, true, cancellation);
                await using (snapshot)
                {
                    var definition = await ReadLegacyCreatorStructure(
                        c, snapshot, info, planner, request.Scope, id, cancellation, false);
                    await snapshot.RollbackAsync(cancellation);
                    if (expectedSource is not null && definition.SourceHash != expectedSource)
                    {
                        throw new ApiException(
                            409, "schema_changed",
                            "Definicja projektu zmieniła się. Przygotuj plan ponownie.");
                    }
                    return definition;
                }
            }
            async Task<SchemaPlan> plan(CancellationToken cancellation)
            {
                var definition = await read(cancellation);
                // ??= keeps the hash from the first plan, so every later read compares against
                // that same definition.
                expectedSource ??= definition.SourceHash;
                var current = definition;
                var live = await SchemaCoordinator.SnapshotForPlanAsync(
                    c, info.Database, definition, cancellation);
                return XmlSchemaPlanner.BuildPlan(
                    current, live, info.Database, false, true, false);
            }
            // Re-authorizes and re-reads; read's hash check is what detects a changed definition
            // here.
            async Task verify(CancellationToken cancellation)
            {
                await AuthorizeSchemaStepAsync(
                    c, info, configuration, cancellation);
                await read(cancellation);
            }
            var checkpoint = await SchemaCheckpointExecutor.ApplyAsync(
                c, info.Database, $"legacy-creator:{project.ToString(CultureInfo.InvariantCulture)}",
                request.Fingerprint, plan, verify, token, 1000, true);
            // A fresh plan after application must be empty. Leftover changes or error-severity
            // issues mean the structure moved, so nothing is seeded.
            var remaining = await plan(token);
            if (remaining.Changes.Count != 0 || remaining.Issues.Any(issue => issue.Severity == "error"))
            {
                throw new ApiException(
                    409, "schema_changed",
                    "Struktura projektu zmieniła się przed zakończeniem aktualizacji.");
            }
            // Seeding runs in its own ReadCommitted transaction, separate from the schema
            // application above.
            DbTransaction seed = await c.BeginTransactionAsync(
                System.Data.IsolationLevel.ReadCommitted, token);
            await using (seed)
            {
                var source = await ReadLegacyCreatorStructure(
                    c, seed, info, planner, request.Scope, id, token, true);
                // Compares against the final plan's hash, so rows are seeded only for the
                // definition that was applied.
                if (source.SourceHash != remaining.SourceHash)
                {
                    throw new ApiException(
                        409, "schema_changed",
                        "Projekt zmienił się przed inicjalizacją danych.");
                }
                var structureOnCreate = SourceOnCreate.Compile(
                    source.SourceDocument, remaining.SelectedVariants);
                // Each set of tables is authorized within the seed transaction before rows are
                // written.
                var createRows = await SourceOnCreateExecutor.ExecuteAsync(
                    c, seed, info, structureOnCreate,
                    (tables, cancellation) =>
                        AuthorizeSchemaStepAsync(
                            c, info, configuration, cancellation, null, seed, tables),
                    token, true);
                // The commit happens only after seeding succeeds. An exception leaves the
                // transaction uncommitted when it is disposed.
                await seed.CommitAsync(token);
                return new LegacyCreatorStructureResult(
                    checkpoint.Applied, checkpoint.Confirmed, createRows, checkpoint.Checkpoint);
            }
        }
        finally
        {
            // Releases the migration lock whether the method returns or throws.
            await database.DisposeAsync();
        }
    }
}
