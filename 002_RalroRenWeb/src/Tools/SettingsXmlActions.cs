/*
 * Builds, for the "users" or "numbering" settings list, the set of XML context-menu updates that
 * may run, and hands menu and execute requests to the database session. Definition resolves
 * exactly one list and tab from the "00_system" form config. It then keeps only the tab's actions
 * that are a single unconfirmed, unguarded update whose SET clause is one allowed field and value.
 * MenuAsync builds that set eagerly. ExecuteAsync passes Definition as a callback together with
 * the license status.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Tools;

/// <summary>
/// Publishes XML context commands of supported settings lists and runs only their canonical database contract.
/// </summary>
public sealed class SettingsXmlActions
{
    /// <summary>
    /// Anchored with \A and \z, so the whole SET text must be one assignment. Values are limited to
    /// NULL or the listed integers. IgnoreCase also admits "null" and mixed-case fields, which are
    /// lowercased later.
    /// </summary>
    private static readonly Regex Assignment = new(
        "\\A\\s*(?<field>[a-z]+)\\s*=\\s*(?<value>NULL|0|1|2|3|10)\\s*\\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    private readonly FormCatalog _forms;
    private readonly DatabaseSession _database;
    private readonly LicenseService _licenses;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public SettingsXmlActions(
        FormCatalog forms,
        DatabaseSession database,
        LicenseService licenses,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _forms = forms;
        _database = database;
        _licenses = licenses;
        _configuration = configuration;
    }

    internal Source Definition(string kind)
    {
        // Unknown kinds fail with 404 before any config is read.
        var (table, caption) = kind switch
        {
            "users" => ("dk_users", "Lista użytkowników"),
            "numbering" => ("dk_symbols", "Numeracja"),
            _ => throw new ApiException(
                404,
                "settings_action_unknown",
                "Ta lista ustawień nie udostępnia poleceń XML."),
        };

        // Take(2) is enough to detect ambiguity: zero matches or two or more leave list null and
        // end in the 422 below.
        var roots = _forms.ReadConfig("00_system").Descendants("list")
            .Where(element => (string?)element.Attribute("caption") == "list_" + table).Take(2).ToArray();
        var list = roots.Length == 1 ? roots[0] : null;
        var tabs = list?.Elements("tab").Where(element => (string?)element.Attribute("name") == "t1")
            .Take(2).ToArray();
        var tab = tabs is not null && tabs.Length == 1 ? tabs[0] : null;
        // The t1 tab must be unique, and its query must target the same table the kind maps to.
        if (tab is null || (string?)tab.Element("query")?.Attribute("table") != table)
        {
            throw new ApiException(
                422,
                "settings_action_source",
                $"Brak jednoznacznej definicji XML listy {table}.");
        }

        var changes = new List<Change>();
        foreach (var action in NavigationContextMenus.Read(tab))
        {
            // Skips actions that are unsupported, are not xml-update, hold more than one
            // statement, or ask for confirmation.
            if (!action.Supported || action.Kind != "xml-update" || action.SqlStatements.Count != 1
                || action.Confirmation.Length != 0)
            {
                continue;
            }
            SourceNativeXmlUpdate update;
            try
            {
                // A statement that fails to parse drops only that action, not the whole list.
                update = SourceNativeXmlUpdate.ReadPhysical(action.SqlStatements[0]);
            }
            catch (ApiException)
            {
                continue;
            }
            if (update.Guard is not null) continue;
            var match = Assignment.Match(update.Set);
            if (!match.Success || update.Table != table) continue;
            var field = match.Groups["field"].Value.ToLowerInvariant();
            // "NULL" fails TryParse and yields a null value. For example, "Status = 10" gives
            // field "status" and value 10.
            int? value = int.TryParse(match.Groups["value"].Value, out var číslo) ? číslo : null;
            // Because && binds tighter than ||, each side is one field/value pair. For example,
            // "typ=3" passes the regex but falls outside 0..2 for numbering, so it is dropped.
            var handled = kind switch
            {
                "users" => field == "status"
                    && value is 0 or 3 or 10 || field == "haslotermin" && value is null,
                _ => field == "typ" && value is >= 0 and <= 2 || field == "ostatni" && value == 0,
            };
            if (handled) changes.Add(new Change(action, field, value));
        }
        return new Source(caption, table, changes);
    }

    public async Task<SettingsCurrencyMenu> MenuAsync(string kind, CancellationToken ct)
    {
        var source = Definition(kind);
        var license = await _licenses.StatusAsync(ct);
        return await _database.SettingsXmlMenuAsync(source, license, ct);
    }

    public async Task<NavigationContextResult> ExecuteAsync(string kind, string scope,
        NavigationContextRequest request, CancellationToken ct)
    {
        var license = await _licenses.StatusAsync(ct);
        // Definition is passed unevaluated, so the session controls when the list is resolved.
        return await _database.SettingsXmlUpdateAsync(_configuration, kind, () => Definition(kind), license, scope,
            request, ct);
    }

    internal sealed record Source(
        string Caption,
        string Table,
        IReadOnlyList<Change> Changes);

    internal sealed record Change(
        NavigationContextAction Action,
        string Field,
        int? Value);
}
