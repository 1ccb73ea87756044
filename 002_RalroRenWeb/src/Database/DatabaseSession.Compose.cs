/*
 * Lists people who can be picked as a compose target, inside a connection and transaction opened
 * for the call. The query returns the person with the given id first, and returns everyone else
 * only when the system config names the current project. Each row becomes a label, and the list is
 * then narrowed to one named recipient or to a text search.
 */
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public async Task<WorkspaceComposeTargets> WorkspaceComposeTargetsAsync(ConnectionInfo info, long id, string scope, string search, string recipient, CancellationToken token)
    {
        await using var connection = await ConnectAsync(info, token);
        await using var transaction = await connection.BeginTransactionAsync(token);
        var (actor, personId) = await WorkspaceIdentity(connection, transaction, info, scope, token);
        var people = new List<WorkspaceComposePerson>();
        await using var command = Command(connection, transaction,
            "SELECT id,login,imie,nazwisko,email FROM dk_pracownicy WHERE id=@id " +
            "UNION ALL SELECT id,login,imie,nazwisko,email FROM dk_pracownicy WHERE id<>@id AND EXISTS(SELECT 1 FROM pdf_system_config WHERE nazwa_parametru='nazwa_programu' AND wartosc=@project) " +
            "ORDER BY login");
        BusinessDb.Bind(command, actor);
        BusinessDb.AddWithValue(command.Parameters, "@id", id);
        BusinessDb.AddWithValue(command.Parameters, "@project", ApplicationProject.Current);
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            var rawLogin = LoginText(reader.GetValue(1));
            var rawName = $"{LoginText(reader.GetValue(2))} {LoginText(reader.GetValue(3))}".Trim();
            var optionalEmail = IsSqlNull(reader, 4) ? null : LoginText(reader.GetValue(4));
            // The signed-in user is labelled with their login name plus their full name; everyone
            // else shows only the raw login.
            var current = reader.GetInt64(0) == actor.UserId;
            var shown = current ? BusinessDb.Loginname(rawLogin) : rawLogin;
            var label = current ? rawName.Length > 0 ? $"{shown} - {rawName}" : shown : rawLogin;
            people.Add(new WorkspaceComposePerson(reader.GetInt64(0).ToString(), label, label, optionalEmail));
        }
        // With a recipient given, only that exact id is returned, or an empty list if it is
        // unknown, and the total is 0.
        if (recipient is { Length: > 0 })
        {
            var selected = people.FirstOrDefault(p => p.Id == recipient);
            return new WorkspaceComposeTargets(selected != null ? [selected] : [], 0);
        }
        var filtered = string.IsNullOrWhiteSpace(search) ? people.ToArray() : people.Where(p =>
            p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            (p.Email?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)).ToArray();
        // At most 101 people are returned, while the total reflects every match.
        return new WorkspaceComposeTargets(filtered.Take(101).ToArray(), filtered.Length);
    }
}
