/*
 * Creates and checks the per-identity MySQL extension database and builds the SQL text used
 * against it. Ids are checked as 32 lowercase hex characters before they go into backtick-quoted
 * table and column names. Prepare uses Exists to find an existing owner marker. Without one it
 * creates the database, the marker and then the fixed tables. VerifyColumn uses SqlType to compare
 * a prepared column with a field's declared type. Cmd, Exec and Scalar run the queries, with null
 * parameter values sent as DBNull.
 */
namespace RalroRen.Web.Creator;

using RalroRen.Web.Database;
using System.Data.Common;

internal static class CreatorSchema
{
    /// <summary>
    /// Anchored with \A and \z, so a trailing newline or uppercase hex fails; the id is returned
    /// unchanged so callers can validate inline while building identifiers.
    /// </summary>
    internal static string Id(string id)
    { if (!System.Text.RegularExpressions.Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z")) throw new ApiException(400, "creator_id", "Nieprawidłowy identyfikator."); return id; }

    /// <summary>
    /// Neither the database nor the name is checked here; only Data and Column pass their ids
    /// through Id first.
    /// </summary>
    internal static string Table(CreatorIdentity i, string name) => $"`{i.Database}`.`{name}`";
    internal static string Data(CreatorIdentity i, string id) => Table(i, $"dk_ext_data_{Id(id)}");
    internal static string Column(string id) => $"`f_{Id(id)}`";

    internal static System.Data.Common.DbCommand Cmd(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, string sql, params (string Name, object? Value)[] parameters)
    {
        var cmd = RalroRen.Web.Database.Providers.BusinessDb.Command(sql, c, tx, 60);
        foreach (var (k, v) in parameters) RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(cmd.Parameters, k, v ?? System.DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// await using disposes the command as soon as the statement finishes, so each call owns one
    /// short-lived command.
    /// </summary>
    internal static async System.Threading.Tasks.Task<int> Exec(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, string sql, System.Threading.CancellationToken ct, params (string Name, object? Value)[] p) { await using var cmd = Cmd(c, tx, sql, p); return await cmd.ExecuteNonQueryAsync(ct); }
    internal static async System.Threading.Tasks.Task<object?> Scalar(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, string sql, System.Threading.CancellationToken ct, params (string Name, object? Value)[] p) { await using var cmd = Cmd(c, tx, sql, p); return await cmd.ExecuteScalarAsync(ct); }

    /// <summary>
    /// Returns false only when the owner table is absent; if it exists, the stored binding must
    /// equal this identity's binding or a 409 is thrown, so a database created for another identity
    /// is never used.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> Exists(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, CreatorIdentity i, System.Threading.CancellationToken ct)
    {
        var count = System.Convert.ToInt32(await Scalar(c, tx, "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=@db AND table_name='dk_ext_owner'", ct, ("@db", i.Database)));
        if (count == 0) return false;
        // Reads only the marker row with id 1 and version 1; any other binding value counts as a
        // mismatch.
        var owner = System.Convert.ToString(await Scalar(c, tx, $"SELECT binding FROM {Table(i, "dk_ext_owner")} WHERE id=1 AND version=1", ct));
        if (owner != i.Binding) throw new ApiException(409, "creator_area_owner", "Baza rozszerzeń ma inne pochodzenie lub nieobsługiwaną wersję. Nie została zmieniona.");
        return true;
    }

    /// <summary>
    /// Runs without a transaction, since it issues DDL. The marker row is written before the other
    /// tables, so a later call sees an owned database and only reruns the IF NOT EXISTS statements.
    /// </summary>
    internal static async System.Threading.Tasks.Task Prepare(System.Data.Common.DbConnection c, CreatorIdentity i, System.Threading.CancellationToken ct)
    {
        if (!await Exists(c, null, i, ct))
        {
            var schemas = await Scalar(c, null, "SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name=@db", ct, ("@db", i.Database));
            // A schema that exists but has no matching marker is left alone rather than adopted.
            if (System.Convert.ToInt32(schemas) > 0) throw new ApiException(409, "creator_area_exists", "Baza rozszerzeń istnieje bez zgodnego znacznika. Wymagana kontrola administratora.");
            // utf8mb4_bin makes text comparisons in the new database binary and case-sensitive.
            await Exec(c, null, $"CREATE DATABASE `{i.Database}` CHARACTER SET utf8mb4 COLLATE utf8mb4_bin", ct);
            await Exec(c, null, $"CREATE TABLE {Table(i, "dk_ext_owner")} (id INT PRIMARY KEY,binding CHAR(64) NOT NULL,version INT NOT NULL) ENGINE=InnoDB", ct);
            await Exec(c, null, $"INSERT INTO {Table(i, "dk_ext_owner")} VALUES(1,@binding,1)", ct, ("@binding", i.Binding));
        }
        // All six tables use CREATE TABLE IF NOT EXISTS, so calling Prepare again is harmless for
        // tables that already exist.
        foreach (var sql in new[] { "dk_ext_modules (id CHAR(32) PRIMARY KEY,owner_id VARCHAR(64) NOT NULL,status VARCHAR(24) NOT NULL,version INT NOT NULL,definition LONGTEXT NOT NULL,created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6))", "dk_ext_versions (module_id CHAR(32) NOT NULL,version INT NOT NULL,definition LONGTEXT NOT NULL,created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),user_id VARCHAR(64) NOT NULL,PRIMARY KEY(module_id,version))", "dk_ext_jobs (id CHAR(32) PRIMARY KEY,user_id VARCHAR(64) NOT NULL,module_id CHAR(32) NOT NULL,state VARCHAR(24) NOT NULL,payload LONGTEXT NOT NULL,digest CHAR(64) NOT NULL,total INT NOT NULL,imported INT NOT NULL DEFAULT 0,error_code VARCHAR(64) NULL,created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6))", "dk_ext_permissions (module_id CHAR(32) NOT NULL,user_id VARCHAR(64) NOT NULL,rights TEXT NOT NULL,PRIMARY KEY(module_id,user_id))", "dk_ext_audit (id BIGINT AUTO_INCREMENT PRIMARY KEY,module_id CHAR(32) NOT NULL,user_id VARCHAR(64) NOT NULL,operation VARCHAR(32) NOT NULL,record_id BIGINT NULL,version BIGINT NULL,created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6))", "dk_ext_import_errors (job_id CHAR(32) NOT NULL,excel_row INT NOT NULL,excel_column INT NOT NULL,reason VARCHAR(1000) NOT NULL)" }) await Exec(c, null, $"CREATE TABLE IF NOT EXISTS `{i.Database}`.{sql} ENGINE=InnoDB", ct);
    }

    /// <summary>
    /// Several field types can share one column type, e.g. "text" and "choice" both become TEXT; an
    /// unknown type fails with 422.
    /// </summary>
    internal static string SqlType(CreatorField f) => f.Type switch { "text" or "choice" => "TEXT", "multiline" => "MEDIUMTEXT", "integer" => "BIGINT", "decimal" => "DECIMAL(28,8)", "date" => "DATE", "datetime" => "DATETIME", "boolean" => "TINYINT", _ => throw new ApiException(422, "creator_type", "Nieobsługiwany typ pola.") };

    internal static async System.Threading.Tasks.Task VerifyColumn(System.Data.Common.DbConnection c, CreatorIdentity i, string module, CreatorField f, System.Threading.CancellationToken ct)
    {
        // The type is read from information_schema; a missing column yields null, which fails
        // every comparison below.
        var actual = System.Convert.ToString(await Scalar(c, null, "SELECT COLUMN_TYPE FROM information_schema.columns WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND COLUMN_NAME=@column", ct, ("@db", i.Database), ("@table", $"dk_ext_data_{Id(module)}"), ("@column", $"f_{Id(f.Id)}")))?.ToLowerInvariant();
        var expected = SqlType(f).ToLowerInvariant();
        // Integer types may carry a display width, so "bigint(20)" or "tinyint(4)" pass; other
        // types must match exactly, e.g. "decimal(28,8)".
        var ok = expected is "bigint" or "tinyint" ? System.Text.RegularExpressions.Regex.IsMatch(actual ?? "", "^" + expected + "(?:\\([0-9]+\\))?$") : actual == expected;
        if (!ok) throw new ApiException(422, "creator_prepared_field_type", $"Przygotowana kolumna pola „{f.Label}” ma inny typ. Zachowaj poprzedni typ albo dodaj pole z nowym identyfikatorem. Definicja nie została opublikowana.");
    }

    /// <summary>
    /// Optional record and version are stored as NULL when omitted; id and created_at come from
    /// column defaults.
    /// </summary>
    internal static System.Threading.Tasks.Task Audit(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, CreatorIdentity i, string module, string op, System.Threading.CancellationToken ct, string? record = null, long? version = null)
        => Exec(c, tx, $"INSERT INTO {Table(i, "dk_ext_audit")} (module_id,user_id,operation,record_id,version) VALUES(@m,@u,@o,@r,@v)", ct, ("@m", module), ("@u", i.UserId), ("@o", op), ("@r", record), ("@v", version));
}
