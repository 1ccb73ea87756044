/*
 * Builds the list of users a workspace message can be addressed to, filtered by a search text, and
 * holds small helpers for column selection and archive file lookup.
 * GetWorkspaceComposeTargetsAsync first awaits the workspace identity and the dk_messages and
 * dk_users schemas, then queries active dk_users rows. It returns at most 200 people, a flag for
 * whether more exist, and the requested recipient id when that id appears among them.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<WorkspaceComposeTargets> GetWorkspaceComposeTargetsAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, string scope, long id, string search, CancellationToken token)
    {
        string requested = id.ToString(CultureInfo.InvariantCulture);
        (ApplicationLoginResult principal, _) = await WorkspaceIdentity(c, tx, info, scope, token, false);
        Dictionary<string, UtilityColumn> messageColumns = await WorkspaceSchema(c, tx, info, "dk_messages", ["id"], token, false);
        Dictionary<string, UtilityColumn> userColumns = await WorkspaceSchema(c, tx, info, "dk_users", ["id", "imie", "nazwisko", "login", "status", "visdel"], token, false);
        // Reads one row beyond the 200 returned so the caller can tell more exist; the requested
        // id sorts first, so it survives the trim.
        await using var command = Command(c, tx, $"SELECT id,imie,nazwisko,login FROM {Qualified(info.Database, "dk_users")} WHERE COALESCE(visdel,0)=0 AND status>=0 AND status<10 AND (id=@id OR @search='' OR imie LIKE @pattern ESCAPE '=' OR nazwisko LIKE @pattern ESCAPE '=' OR login LIKE @pattern ESCAPE '=') ORDER BY CASE WHEN id=@id THEN 0 ELSE 1 END,imie,nazwisko,id LIMIT 201");
        BusinessDb.AddWithValue(command.Parameters, "@id", id);
        BusinessDb.AddWithValue(command.Parameters, "@search", search);
        // Escape '=' first, otherwise the escapes added for % and _ would be doubled; for example
        // a_b% becomes %a=_b=%%.
        BusinessDb.AddWithValue(command.Parameters, "@pattern", "%" + search.Replace("=", "==").Replace("%", "=%").Replace("_", "=_") + "%");
        var people = new List<WorkspaceComposePerson>();
        await using (var reader = await command.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token)) people.Add(new(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), PersonName(reader, 1, 2, 3)));
        // Empty when id is zero or negative, or when no listed person has that id.
        var recipient = id > 0 && people.Any(p => p.Id == requested) ? requested : string.Empty;
        bool more = people.Count > 200;
        if (more) people.RemoveAt(200);
        return new(recipient, people, more);
    }

    /// <summary>
    /// Gives a k-qualified column reference when the schema has the column, otherwise the SQL
    /// literal NULL.
    /// </summary>
    private static string PomName(Dictionary<string, UtilityColumn> columns, string name) => columns.ContainsKey(name) ? "k." + Identifier(name) : "NULL";

    private static string? ArchiveXmlPath(DbDataReader reader, int index, string id)
    {
        string value = AttachmentTextValue(reader, index, int.MaxValue);
        // A blank value yields null; otherwise the file name is the id, a hyphen, the value and
        // .xml.
        return string.IsNullOrWhiteSpace(value) ? null : AttachmentPaths.File(id + "-" + value + ".xml");
    }

    private static bool MissingArchive(Dictionary<string, KsefArchiveFiles> names, string id) => !names.ContainsKey(id);
}
