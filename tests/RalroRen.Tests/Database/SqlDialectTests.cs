using System.Data.Odbc;
using MySqlConnector;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Tests.Database;

// The application writes its statements once, in MySQL form: ApplicationSql picks quoting,
// parameters and row limits by the connection, and on SQL Server each statement is rewritten
// before it runs (positional parameters, dbo prefix, OFFSET/FETCH, no row-lock clauses).
public sealed class SqlDialectTests
{
    [Fact]
    public void ApplicationStatementsFollowTheConnectionsDialect()
    {
        // The database name holds a backtick to show that it is doubled inside the quotes.
        var mysql = new ApplicationSql(new MySqlConnection(), null, "fir`ma");
        Assert.Equal("SELECT `id` FROM `fir``ma`.`dk_users` LIMIT 20",
            mysql.Select(mysql.Quote("id"), mysql.Table("dk_users"), 20));
        Assert.Equal("@login", mysql.Parameter("login"));
        // A null value is sent as DBNull.Value under its "@" name.
        using var command = mysql.Command("SELECT 1", ("login", null));
        Assert.Equal(("@login", (object)DBNull.Value), (command.Parameters[0].ParameterName, command.Parameters[0].Value));

        // An ODBC connection is treated as SQL Server. That means brackets with "]" doubled, TOP
        // instead of LIMIT, positional "?" markers, and dbo in place of the database name.
        var sqlServer = new ApplicationSql(new OdbcConnection(), null, "firma");
        Assert.Equal("SELECT TOP (20) [a]]b] FROM [dbo].[dk_users]", sqlServer.Select(sqlServer.Quote("a]b"), sqlServer.Table("dk_users"), 20));
        Assert.Equal("?", sqlServer.Parameter("login"));
    }

    [Fact]
    public void StatementsAreRewrittenForSqlServerWithParametersInOrder()
    {
        // Backticks, IFNULL, string literals (made N''), the database prefix, LIMIT and FOR UPDATE
        // are all rewritten in one pass.
        var plan = SqlServerBusinessDialect.Compile(
            "SELECT `id`, IFNULL(u.nazwa,'it''s') FROM `firma`.`dk_users` u WHERE login=@login AND id<>@id ORDER BY id LIMIT @skip, 10 FOR UPDATE",
            "firma", false);

        Assert.Equal("SELECT [id], ISNULL(u.nazwa,N'it''s') FROM dbo.[dk_users] u WHERE login=? AND id<>? ORDER BY id OFFSET ? ROWS FETCH NEXT 10 ROWS ONLY", plan.Sql);
        // "?" markers carry no names, so the plan lists the original names in the order they
        // appear, for binding.
        Assert.Equal(["@login", "@id", "@skip"], plan.Parameters);
        Assert.False(plan.Insert);
        Assert.True(SqlServerBusinessDialect.Compile("INSERT INTO `dk_users` (login) VALUES (@login)", "firma", false).Insert);
        // OFFSET/FETCH needs an ORDER BY on SQL Server, so a LIMIT without one gets ORDER BY
        // (SELECT NULL).
        Assert.EndsWith(" ORDER BY (SELECT NULL) OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY",
            SqlServerBusinessDialect.Compile("SELECT id FROM dk_users LIMIT 1", "firma", false).Sql);
    }

    [Fact]
    public void WritesInAReadOnlyTransactionAndUntranslatableShapesAreRefused()
    {
        // The last argument marks a read-only transaction; any write under it is refused before it
        // runs.
        Assert.Equal("read_only_transaction", Assert.Throws<ApiException>(() =>
            SqlServerBusinessDialect.Compile("UPDATE dk_users SET login=@login", "firma", true)).Code);
        // A LIMIT inside a subquery has no rewrite here and is refused rather than run in a
        // changed form.
        Assert.Equal("mssql_query_unsupported", Assert.Throws<ApiException>(() =>
            SqlServerBusinessDialect.Compile("SELECT id FROM (SELECT id FROM dk_users LIMIT 5) x", "firma", false)).Code);
    }
}
