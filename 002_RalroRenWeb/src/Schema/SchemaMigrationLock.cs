/*
 * Serializes schema migrations for one database by holding a named, session-level database lock on
 * the given connection. AcquireAsync first checks whether this connection already owns the lock.
 * If it does, it returns a handle that never releases. Otherwise it takes the lock and returns a
 * handle whose DisposeAsync releases it. Dispose the handle while the connection is still open.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Schema;

internal sealed class SchemaMigrationLock : IAsyncDisposable
{
    private readonly DbConnection connection;
    private readonly string lockName;
    private readonly bool releaseOnDispose;

    public SchemaMigrationLock(DbConnection connection, string name, bool release)
    {
        this.connection = connection;
        lockName = name;
        releaseOnDispose = release;
    }

    internal static string Name(string database)
    {
        // The UTF-8 database name is SHA-256 hashed, hex-encoded and cut to 40 characters, so
        // every lock name is 50 characters long whatever the database name's length.
        return "G5-schema-" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(database)))[..40];
    }

    internal static async Task<SchemaMigrationLock> AcquireAsync(DbConnection connection, string database, CancellationToken ct)
    {
        var name = Name(database);
        var dialect = new ApplicationSql(connection, null, connection.Database);
        var command = dialect.SqlServer
            ? "SELECT CASE WHEN APPLOCK_MODE('public',?,'Session')='Exclusive' THEN 1 ELSE 0 END"
            : "SELECT IS_USED_LOCK(@name)=CONNECTION_ID()";
        // A null or DBNull result counts as not owned; only a result of 1 means this session
        // already holds the lock.
        var owned = dialect.Command(command, ("name", name));
        try
        {
            var ownedResult = await owned.ExecuteScalarAsync(ct);
            if (Convert.ToInt32(ownedResult is null or DBNull ? 0 : ownedResult) == 1)
            {
                // Re-entrant case: releaseOnDispose is false, so disposing this inner handle
                // leaves the outer holder's lock in place.
                return new SchemaMigrationLock(connection, name, false);
            }
        }
        finally
        {
            if (owned is not null)
            {
                await owned.DisposeAsync();
            }
        }

        // GET_LOCK waits up to 10 seconds; any result other than 1 becomes an HTTP 409 so the
        // caller can retry later.
        var lockCommand = DatabaseSession.Command(connection, null, "SELECT GET_LOCK(@name,10)");
        try
        {
            lockCommand.Parameters.AddWithValue("@name", name);
            if (Convert.ToInt32(await lockCommand.ExecuteScalarAsync(ct)) != 1)
            {
                throw new ApiException(409, "module_schema_busy",
                    "Inne okno aktualizuje strukturę tej bazy. Spróbuj ponownie.");
            }

            return new SchemaMigrationLock(connection, name, true);
        }
        finally
        {
            if (lockCommand is not null)
            {
                await lockCommand.DisposeAsync();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A handle that did not take the lock never releases it, and a connection that is not open
        // is skipped.
        if (!releaseOnDispose || connection.State != ConnectionState.Open)
        {
            return;
        }

        // Database errors during release are caught and ignored, so disposal does not throw them.
        try
        {
            var command = DatabaseSession.Command(connection, null, "SELECT RELEASE_LOCK(@name)");
            try
            {
                command.Parameters.AddWithValue("@name", lockName);
                // CancellationToken.None lets the release run even after the request was
                // cancelled; the returned value is ignored.
                _ = await command.ExecuteScalarAsync(CancellationToken.None);
            }
            finally
            {
                if (command is not null)
                {
                    await command.DisposeAsync();
                }
            }
        }
        catch (DbException)
        {
        }
    }
}
