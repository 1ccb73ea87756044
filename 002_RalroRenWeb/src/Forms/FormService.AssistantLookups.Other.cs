using System.Data.Common;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Forms;

// Another version's AssistantContactDefaults body moved whole from FormService.AssistantLookups.cs (it needs
// GlobalSearchTable.Resolve, DatabaseSession.ResolveQzzRecordScopeAsync, AssistantQzzScope and
// AssistantContactFieldValues, which exist nowhere here); FormService.AssistantLookups runs this version's
// AssistantContactScope.ReadContactAsync (FormService.ChildContextScopes). Kept out of the build.
public sealed partial class FormService
{
    internal Task<IReadOnlyDictionary<string, string>> AssistantContactDefaults(DatabaseStatus status,
        GlobalSearchRow contact, string prefix, string? link, CancellationToken ct) =>
        database.QueryAsync<IReadOnlyDictionary<string, string>>(async (c, t, info, _) =>
        {
            var table = AssistantCompany.Resolve(info.Database);
            if (table is null) throw MissingAssistantContact();
            var owner = FormSessionScope.From(status, table.Target.Module, table.Target.Key, "0");
            // A whole-number id is passed as long and a fractional one as decimal, so 42.0 is read
            // as 42L.
            object id = decimal.Floor(contact.Id) == contact.Id
                ? decimal.ToInt64(contact.Id) : contact.Id;
            var row = await ReadRecord(c, t, info.Database, table.Target.Table, id, false, ct, table.Identifier, null, owner);
            if (row is null) throw MissingAssistantContact();
            // The contact must also fall inside the source program's document scope. Otherwise the
            // request fails with 409 even though the record exists.
            var (document, scoped) = await database.ResolveQzzRecordScopeAsync(
                c, t, info, AssistantQzzScope(AssistantCompany), row[table.Identifier], ct);
            if (document is null)
                throw new ApiException(409, "assistant_contact_scope", "Kontrahent nie należy do dokumentu z programu źródłowego.")
                { IsUserNotice = true };
            var values = AssistantContactFieldValues(document, "license", link, false,
                prefix == "p-" ? "payers" : null);
            // The address keys are added after the copied values, so they overwrite any entries
            // with the same prefixed names.
            return new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
            {
                [prefix + "nazwa"] = document.CheckTo,
                [prefix + "ulica"] = document.ToStreet,
                [prefix + "kod"] = document.ToZip,
                [prefix + "miasto"] = document.ToCity,
                [prefix + "kraj"] = document.ToCountry,
                [prefix + "id_kontrahenta"] = row[table.Identifier]
            };
        }, ct);
}
