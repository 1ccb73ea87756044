using RalroRen.Web.Database;
using RalroRen.Web.Tools;

namespace RalroRen.Tests.Navigation;

// The SQL editor of the administration tools runs one statement at a time: a read is a safe read
// (allowed on a read-only licence, row-limited) only without OUTFILE/DUMPFILE, DDL runs outside the
// transaction, and anything that would hide a second statement or manage the server is refused.
public sealed class SqlWorkbenchPolicyTests
{
    [Theory]
    [InlineData("SELECT 'a;b' -- c\n;", "", "SELECT", true, false)]
    [InlineData("WITH x AS (SELECT 1) DELETE FROM dk_x WHERE id IN (SELECT * FROM x)", "", "DELETE", false, false)]
    [InlineData("SELECT id INTO OUTFILE '/tmp/x' FROM dk_x", "", "SELECT", false, false)]
    [InlineData("CREATE OR REPLACE TABLE dk_x (id INT)", "", "CREATE", false, true)]
    [InlineData("SELECT 'a\\';DROP'", "", "SELECT", true, false)] // backslash escapes the quote
    public void ClassifiesTheStatement(string sql, string mode, string root, bool safeRead, bool schema) =>
        Assert.Equal(new SqlWorkbenchStatement(root, safeRead, schema), SqlWorkbenchPolicy.Inspect(sql, mode));

    [Theory]
    [InlineData("SELECT 'a\\';DROP TABLE dk_x; -- '", "STRICT_TRANS_TABLES,NO_BACKSLASH_ESCAPES", "sql_multiple_statements")]
    [InlineData("SELECT /*!50000 1*/", "", "sql_executable_comment")]
    [InlineData("SELECT @a", "", "sql_parameter_required")]
    [InlineData("GRANT ALL ON *.* TO x", "", "sql_operation_unsupported")]
    [InlineData("DROP DATABASE IF EXISTS g5_x", "", "sql_server_operation")]
    [InlineData("SELECT (1", "", "sql_text_invalid")]
    public void RefusesWhatTheEditorMustNotRun(string sql, string mode, string code) =>
        Assert.Equal(code, Assert.Throws<ApiException>(() => SqlWorkbenchPolicy.Inspect(sql, mode)).Code);
}
