/*
 * Two nested plan classes of DatabaseSession hold state set by the caller and run checks against a
 * connection and optional transaction before touching data. AddressLayoutWritePlan resolves the
 * list's form scope and checks program, print and table rights. It then rebuilds the chosen
 * context-menu action against the current license and permission context, and only then writes the
 * address layout. BioSysImportReadPlan repeatedly confirms that the BioSys import still belongs to
 * the same profile, database, login and administrator. It inspects which import tables exist, then
 * appends or resumes punches. The append step takes its checkpoint from the preparation field,
 * which has the same shape as the tuple PrepareAsync returns.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Devices;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial class AddressLayoutWritePlan
    {
        public DatabaseSession owner = null!;
        public NavigationItem list = null!;
        public NavigationContextAction action = null!;
        public Printing.AddressLayoutSaveRequest request = null!;
        /// <summary>
        /// Caller-supplied program check, awaited only after the form scope has been resolved.
        /// </summary>
        public Func<CancellationToken, Task> requireProgram = null!;

        public async Task<string> ExecuteAsync(
            DbConnection c,
            DbTransaction? transaction,
            ConnectionInfo info,
            CancellationToken token)
        {
            // The form key joins menu and name, so Menu "Sales" and Name "Orders" give
            // "Sales/Orders" with kind "List". The returned scope's UserId later selects whose
            // permission context is read.
            var scope = await owner.RequireFormScopeAsync(
                c,
                transaction,
                info,
                list.Module,
                $"{list.Menu}/{list.Name}",
                "List",
                request.Scope,
                token);

            // These checks run in order, and the first to throw stops the write before the catalog
            // is read.
            await requireProgram(token);
            await owner.RequireApplicationPrintAsync(c, transaction, info, token);
            await owner.RequireTableAllowedAsync(list.Table, token, true);

            var catalog = await ReadCatalogAsync(
                c,
                transaction,
                info.Database,
                token);
            var context = await owner.ReadNavigationPermissionContextAsync(
                c,
                transaction,
                info.Database,
                catalog,
                scope.UserId,
                ct: token);
            var license = await owner._licenses.StatusAsync(token);
            // The action is rebuilt from the list's context menu with CurrentTable set to the
            // list's table. Single throws if the stored action's key matches no action or more
            // than one.
            var action = NavigationContextMenus.Context(
                    list.ContextMenu,
                    license,
                    context with { CurrentTable = list.Table })
                .Single(a => a.Key == this.action.Key);
            // Any one of these refuses with 403: an unusable license, a hidden or unsupported
            // action, or a rejection from the list's conditions.
            if (!license.CanUse
                || !action.Visible
                || !action.Supported
                || NavigationConditions.Rejection(list.Conditions, license, context)
                    is not null)
            {
                throw new ApiException(
                    403,
                    "labels_restricted",
                    "Brak bieżącego prawa konfiguracji tego wydruku.");
            }

            // The layout is written under the resolved scope, using the kind, format, layout and
            // revision carried by the request.
            return await WriteAddressLayoutAsync(
                c,
                transaction,
                info,
                scope,
                request.Kind,
                request.Format,
                request.Layout,
                request.Revision,
                token);
        }
    }

    private sealed partial class BioSysImportReadPlan
    {
        public BioSysProfile profile = null!;
        /// <summary>
        /// When set, AppendWithCreationSchemaAsync calls ResumeEmptyAsync instead of AppendAsync.
        /// </summary>
        public bool resumeEmpty;
        public IReadOnlyList<BioSysPunch> snapshot = [];
        public (bool Empty, bool Missing, BioSysCheckpoint Checkpoint) preparation;
        /// <summary>
        /// When set, AppendAsync receives a callback that repeats the active check.
        /// </summary>
        public bool sourceCron;
        public DatabaseSession session = null!;
        public FormSessionScope owner = null!;
        public IConfiguration configuration = null!;

        /// <summary>
        /// Opens its own read-only ReadCommitted transaction just to run the active checks. It
        /// rolls that transaction back, then prepares the schema on the bare connection. It returns
        /// true whenever no check throws.
        /// </summary>
        internal async Task<bool> AssertSanitizedAsync(
            DbConnection c,
            DbTransaction? tx,
            ConnectionInfo info,
            CancellationToken token)
        {
            var transaction = await BusinessDb.BeginTransactionAsync(
                c,
                IsolationLevel.ReadCommitted,
                readOnly: true,
                cancellationToken: token);
            try
            {
                await RequireActiveAsync(c, transaction, info, token);
                // Rolled back because the transaction served only reads.
                await transaction.RollbackAsync(token);
            }
            finally
            {
                await transaction.DisposeAsync();
            }
            // Runs after the transaction is disposed, with only the connection and database name.
            await BioSysImportStore.PrepareSchemaAsync(c, info.Database, token);
            return true;
        }

        internal async Task<int> AppendWithCreationSchemaAsync(
            DbConnection c,
            DbTransaction? tx,
            ConnectionInfo info,
            CancellationToken token)
        {
            // Both branches below run only after the owner has been re-confirmed.
            await RequireActiveAsync(c, tx, info, token);
            if (resumeEmpty)
            {
                var retired = await BioSysImportStore.ResumeEmptyAsync(
                    c,
                    tx,
                    info.Database,
                    profile.Serial,
                    snapshot,
                    preparation.Item3,
                    token);
                return retired;
            }

            return await BioSysImportStore.AppendAsync(
                c,
                tx,
                info.Database,
                profile.Serial,
                snapshot,
                token,
                sourceCron
                    ? ct => RequireActiveAsync(c, tx, info, ct)
                    : null,
                preparation.Item3);
        }

        internal Task<(
            bool Empty,
            bool Missing,
            BioSysCheckpoint Checkpoint
        )> PrepareAsync(
            DbConnection c,
            DbTransaction? tx,
            ConnectionInfo info,
            CancellationToken token)
        {
            return PrepareCoreAsync();

            async Task<(
                bool Empty,
                bool Missing,
                BioSysCheckpoint Checkpoint
            )> PrepareCoreAsync()
            {
                // A profile that does not match the connection returns (false, false,
                // EmptyCheckpoint) without any query. True in the first element means the profile
                // matched.
                if (!profile.Matches(info))
                    return (false, false, BioSysImportStore.EmptyCheckpoint);

                await RequireActiveAsync(c, tx, info, token);
                // Lists which of the three import tables exist as base tables in @db. The LEFT
                // JOIN matches only the checkpoint table's history_generation column, so column 1
                // is non-null only on that table's row.
                await using var objects = Command(c, tx, """
                    SELECT t.TABLE_NAME,c.COLUMN_NAME FROM INFORMATION_SCHEMA.TABLES t
                    LEFT JOIN INFORMATION_SCHEMA.COLUMNS c ON c.TABLE_SCHEMA=t.TABLE_SCHEMA AND c.TABLE_NAME=t.TABLE_NAME
                        AND c.TABLE_NAME='dk_g5_biosys_checkpoint' AND c.COLUMN_NAME='history_generation'
                    WHERE t.TABLE_SCHEMA=@db
                        AND t.TABLE_NAME IN ('dk_g5_biosys_checkpoint','dk_g5_biosys_workcard','dk_g5_biosys_retired_history')
                        AND t.TABLE_TYPE='BASE TABLE'
                    """);
                BusinessDb.AddWithValue(objects.Parameters, "@db", info.Database);
                var tables = new HashSet<string>(StringComparer.Ordinal);
                var hasGeneration = false;
                await using (var reader = await objects.ExecuteReaderAsync(token))
                {
                    while (await reader.ReadAsync(token))
                    {
                        tables.Add(reader.GetString(0));
                        // Stays true once any row reports the generation column.
                        hasGeneration |= !reader.IsDBNull(1);
                    }
                }
                // The checkpoint is read unlocked, and only when its table exists. hasGeneration
                // tells the reader whether the generation column is present.
                var checkpoint = tables.Contains("dk_g5_biosys_checkpoint")
                    ? await BioSysImportStore.ReadCheckpointAsync(
                        c,
                        tx,
                        info.Database,
                        profile.Serial,
                        token,
                        locked: false,
                        hasGeneration: hasGeneration)
                    : BioSysImportStore.EmptyCheckpoint;
                // Missing is true when any table is absent or the column is missing. For example,
                // checkpoint and workcard tables with the column but no retired_history table give
                // Count 2, so Missing is true.
                return (
                    true,
                    tables.Count != 3 || !hasGeneration,
                    checkpoint);
            }
        }

        internal void RequireActive(ConnectionInfo info)
        {
            // Refuses with 409 in any of these cases: the configured profile changed, the profile
            // no longer matches the connection, the program is disabled, no login has role 0, or a
            // scope rebuilt from the connection and login differs from owner.
            if (session.ConfiguredBioSys() != profile
                || !profile.Matches(info)
                || !session.BioSysProgramEnabled()
                || session._applicationSession is not { User.Role: 0 } login
                || new FormSessionScope(
                    info.ConnectedAt,
                    login.User.Id,
                    login.Branch?.Id,
                    login.LoggedInAt,
                    BioSysModule,
                    BioSysForm,
                    "0") != owner)
            {
                throw new ApiException(
                    409,
                    "biosys_import_scope",
                    "Zmieniła się baza, sesja lub konfiguracja BioSys. Odrzucono odczyt.");
            }
        }

        /// <summary>
        /// The in-memory check of RequireActive, then the owner is read again in the database: it
        /// must still be an active role-0 user, or the run is refused with 403.
        /// </summary>
        internal async Task RequireActiveAsync(
            DbConnection c,
            DbTransaction? tx,
            ConnectionInfo info,
            CancellationToken token)
        {
            RequireActive(info);
            // The stored user's role is compared with 0, the same role RequireActive demands of
            // the in-memory login.
            if (await session.RequireCurrentApplicationUserAsync(c, tx, info.Database, owner.UserId, token) != 0)
                throw new ApiException(403, "biosys_access", "Import BioSys wymaga uprawnienia administratora.") { IsValidation = true };
        }

        internal IDisposable? BeginScope()
        {
            // Checks against the session's current connection info. Callers receive null, so there
            // is nothing to dispose.
            RequireActive(session._connectionInfo);
            return null;
        }
    }
}
