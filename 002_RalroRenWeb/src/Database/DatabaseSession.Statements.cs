using System.Data.Common;
using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    // Runs one statement in the caller's transaction; the values, an object's properties or a
    // dictionary's entries, become its named parameters.
    internal async Task<int> ExecuteAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, string sql,
        object values, CancellationToken token)
    {
        await using var command = StatementCommand(c, tx, sql, values);
        return await command.ExecuteNonQueryAsync(token);
    }

    // Reads every row of one query in the caller's transaction, each row as its column values.
    internal async Task<IReadOnlyList<object?[]>> QueryAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        string sql, object values, CancellationToken token)
    {
        await using var command = StatementCommand(c, tx, sql, values);
        await using var reader = await command.ExecuteReaderAsync(token);
        var rows = new List<object?[]>();
        while (await reader.ReadAsync(token))
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    private static DbCommand StatementCommand(DbConnection c, DbTransaction? tx, string sql, object values)
    {
        var command = Command(c, tx, sql);
        IEnumerable<KeyValuePair<string, object?>> pairs = values as IEnumerable<KeyValuePair<string, object?>>
            ?? values.GetType().GetProperties().Select(p => new KeyValuePair<string, object?>(p.Name, p.GetValue(values)));
        foreach (var (name, value) in pairs) BusinessDb.AddWithValue(command.Parameters, "@" + name, value);
        return command;
    }
}
