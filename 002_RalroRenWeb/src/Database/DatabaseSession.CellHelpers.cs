/*
 * Nested helper classes that hold state in public fields, which the creating code fills before
 * calling their methods; the null-forgiving operators rely on that order. Together they verify the
 * current application user's role against the stored session, quote mapped column names, pair
 * native ids with draft row keys, and format source-table cells for display. Others match tables
 * and legacy columns, strip an owner column from rows, run SQL on one shared command, and track
 * the outcome of a resource-planner write.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Navigation;
using RalroRen.Web.Forms;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial class ApplicationUserCheck
    {
        /// <summary>
        /// Reads the role from the database (passing lockForCommit through). External and read-only
        /// operators must still match the logged-in session's user id and role, or the call fails
        /// with 403 and a re-login message. Read-only operators also load their branch profile.
        /// Module access is refreshed for every role that gets this far.
        /// </summary>
        internal async Task<int> VerifyApplicationUserAsync(ReadAuthorization? authorization)
        {
            var role = await owner.RequireCurrentApplicationUserAsync(c, tx, db, userId, ct, lockForCommit);
            // Example: the session holds role External, but the database now says
            // ReadOnlyOperator, so the roles differ and the call throws. Other roles skip this
            // comparison.
            if ((role == (int)ApplicationUserRole.External || role == (int)ApplicationUserRole.ReadOnlyOperator) &&
                (owner._applicationSession is not { } session || session.User.Id != userId ||
                 session.User.Role is not { } expected || expected != role))
                throw new ApiException(403, "application_role_changed",
                    "Grupa bieżącego użytkownika zmieniła się. Zaloguj się ponownie.");
            if (role == (int)ApplicationUserRole.ReadOnlyOperator)
            {
                // With no authorization object, branch navigation defaults to false and the loaded
                // branch is not stored anywhere.
                var branch = await RequireReadOnlyProfileAsync(c, tx, db, userId, ct, authorization?.BranchNavigation ?? false);
                if (authorization is not null) authorization.BranchAccess = branch;
            }
            await owner.RefreshModuleAccess(c, tx, db, userId, ct);
            return role;
        }
    }
    private sealed class UtilityColumnQuoter
    {
        public Dictionary<string, UtilityColumn>? userSchema;

        public Dictionary<string, UtilityColumn>? permissions;

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unmapped key. Only the mapped
        /// physical name is quoted.
        /// </summary>
        internal string QuoteUserSchemaColumn(string key) => QuoteIdentifier(userSchema![key].Name);

        internal string QuotePermissionColumn(string key) => QuoteIdentifier(permissions![key].Name);
    }
    private sealed class DraftRowKeyPairer
    {
        public SourceDocumentDraft? draft;

        /// <summary>
        /// Pairs by position: index must be valid in draft.RowKeys.
        /// </summary>
        internal ValueTuple<long, long> PairWithRowKey(long native, int index) => new(native,
            draft!.RowKeys[index]);
    }
    private sealed class SourceTableCellReader
    {
        public SourceReadTableQuery? query;

        public bool privateRead;

        public List<string>? names;

        public IReadOnlyDictionary<long, long> logicalIds;

        public HashSet<string>? textShow;

        public DbDataReader? reader;

        /// <summary>
        /// Outside private reads, or for any column not named id: DBNull becomes null, non-binary
        /// values are formatted, and byte[] is decoded as text only for columns in textShow. Other
        /// binary columns get a placeholder. In private reads, the id is swapped for its logical
        /// id, e.g. native 42 mapped to 7 returns "7". A null or unmapped id throws.
        /// </summary>
        internal object? ReadCell(int index)
        {
            if (!privateRead || names![index] != "id")
            {
                return reader!.IsDBNull(index) ? null :
                    reader.GetFieldType(index) != typeof(byte[]) ? FormatCell(reader.GetValue(index)) :
                    textShow!.Contains(names![index]) ? SqlTextValue.Read(reader, index) :
                    "[dane binarne]";
            }

            // Do not echo a matched target row through its native identity.
            if (reader!.IsDBNull(index) || !logicalIds.TryGetValue(
                    Convert.ToInt64(reader.GetValue(index), CultureInfo.InvariantCulture), out var logicalId))
                throw SourceFormDraft.Failure("Wynik SELECT wykracza poza prywatne pozycje.");

            return logicalId.ToString(CultureInfo.InvariantCulture);
        }
    }
    private sealed class TableNameMatcher
    {
        public string? table;

        /// <summary>
        /// Exact, case-sensitive string equality.
        /// </summary>
        internal bool Matches(TableInfo item) => item.Name == table;
    }
    private sealed class ChildMemoryRowBuilder
    {
        public IReadOnlyList<long>? nativeIds;

        internal SourceChildMemoryRow CreateRow(Dictionary<string, string> row, int index) => new(nativeIds![index],
            row);
    }
    private sealed class LegacyColumnMatcher
    {
        public string? original;

        public string name;

        public SourceTableCellReader cellReader;

        /// <summary>
        /// A field matches by its original name, its current name, or the physical name derived for
        /// the query's table. cellReader.query must already be set.
        /// </summary>
        internal bool Matches(LegacyFormShowTableColumn field) =>
            field.Name == original || field.Name == name ||
            LegacyChildTableService.PhysicalName(field, cellReader.query!.Table) == name;
    }
    private sealed class OwnerColumnRemover
    {
        public int ownerIndex;

        /// <summary>
        /// Drops the column by position into a new array. An out-of-range ownerIndex yields a copy
        /// with every value kept.
        /// </summary>
        internal IReadOnlyList<object?> RemoveOwnerColumn(IReadOnlyList<object?> row) =>
            row.Where((_, i) => i != ownerIndex).ToArray();
    }
    private sealed class CancellationScope
    {
        public CancellationToken ct;
    }
    private sealed class SqlStatementRunner
    {
        public DbCommand command;

        public CancellationScope scope;

        /// <summary>
        /// Overwrites CommandText on the shared command, so calls must not overlap. Returns the
        /// provider's affected-row count.
        /// </summary>
        internal async Task<int> ExecuteAsync(string sql)
        {
            command.CommandText = sql;
            return await command.ExecuteNonQueryAsync(scope.ct);
        }
    }
    private sealed class TextCellReader
    {
        public DbDataReader? reader;

        /// <summary>
        /// DBNull becomes an empty string, so NULL and '' cannot be told apart afterwards.
        /// </summary>
        internal string ReadText(int i) => reader!.IsDBNull(i) ? "" : SqlTextValue.Value(reader.GetValue(i),
            "wartość tekstowa SQL", "database_text_encoding");
    }
    private sealed partial class ResourcePlannerWriteScope
    {
        public DatabaseSession session;

        public Func<SourceResourcePlannerOrigin> current;

        public SourceResourcePlannerWrite request;

        public string payload;

        public SourceResourcePlannerWriteResult? result;

        public bool began;

        public bool adding;

        public SourceResourcePlannerSelection? selection;

        public (long From, long To) day;

        public ResourcePlannerAddCallback callback;

        public IConfiguration configuration;

        public bool handedOffForCommit;

        /// <summary>
        /// True only for saved or deleted results that were not replayed.
        /// </summary>
        internal bool ChangedData() =>
            result is
            {
                Status: "saved" or "deleted",
                Replayed: false
            };
        internal void CompleteOperation()
        {
            // Records completion only if the operation was begun and produced a result.
            if (began && result is not null)
                session._resourcePlannerOperations.Complete(
                    request.OperationToken, result);
        }
    }
}
