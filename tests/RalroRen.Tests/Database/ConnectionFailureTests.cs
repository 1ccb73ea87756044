using System.Net.Sockets;
using System.Security.Authentication;
using Microsoft.Data.Sqlite;
using RalroRen.Web.Database;

namespace RalroRen.Tests.Database;

// A connection that fails to open is reported by its cause, searched through the driver's
// exception chain in a fixed order: TLS before sockets, sockets before timeouts, and file
// causes only for SQLite files. Every answer is a 502 that keeps the driver's exception.
public sealed class ConnectionFailureTests
{
    private static string Code(Exception error, string protocol = "MariaDB")
    {
        var translated = DatabaseConnectionErrors.Translate(error, protocol);
        Assert.Same(error, translated.InnerException);
        Assert.Equal(502, translated.StatusCode);
        return translated.Code;
    }

    [Fact]
    public void TheFirstCauseInPriorityOrderNamesTheFailure()
    {
        var refused = new SocketException((int)SocketError.ConnectionRefused);

        Assert.Equal("database_connection_refused", Code(new InvalidOperationException("open", refused)));
        Assert.Equal("database_tls_failed", Code(new AuthenticationException("handshake", refused)));
        Assert.Equal("database_host_not_found", Code(new TimeoutException("slow", new SocketException((int)SocketError.HostNotFound))));
        Assert.Equal("database_connection_timeout", Code(new InvalidOperationException("open", new TimeoutException())));
        Assert.Equal("database_connection_failed", Code(new InvalidOperationException("open")));
    }

    [Fact]
    public void FileCausesCountOnlyForSqliteFiles()
    {
        Assert.Equal("sqlite_file_missing", Code(new FileNotFoundException("baza.db"), "SQLite"));
        Assert.Equal("database_connection_failed", Code(new FileNotFoundException("baza.db")));
        Assert.Equal("sqlite_file_invalid", Code(new SqliteException("not a database", 26), "SQLite"));
        Assert.Equal("sqlite_file_read_failed", Code(new InvalidOperationException("open"), "SQLite"));
    }
}
