/*
 * Validates and carries a table selection sent with a button whose layout action has a getcsv
 * attribute. Prepare checks that exactly one such action matches the button. It also checks that
 * getcsv names exactly one show table with a usable parent link, and that every id is a canonical
 * positive integer. Bind writes the child table and the semicolon-joined ids into the context's
 * host values under a shared prefix. TryRead reads them back, and Reset deletes every key with
 * that prefix.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceButtonSelection
{
    private const string Prefix = "native:getcsv:";
    internal sealed record Plan(string Button, LegacyFormShowTable Source, IReadOnlyList<string> Ids)
    {
        internal string Csv => string.Join(';', Ids);
    }
    internal static Plan? Prepare(LegacyFormLayout layout, FormEventRequest request)
    {
        var actions = layout.Actions.Where(action => action.Name.Equals(request.Button, StringComparison.OrdinalIgnoreCase) &&
            action.Attributes.ContainsKey("getcsv")).ToArray();
        // A button without getcsv gives null when no ids were sent, but sending ids to it is a 400
        // error.
        if (actions.Length == 0) return request.ButtonSelectedIds is null
            ? null : throw new ApiException(400, "button_selection_unexpected", "Ten przycisk nie pobiera zaznaczenia tabeli.");
        if (actions.Length != 1) throw Unavailable("Niejednoznaczny przycisk getcsv.");
        var target = actions[0].Attributes["getcsv"];
        if (!FormCatalog.ValidIdentifier(target)) throw Unavailable("getcsv wymaga nazwy jednej tabeli formularza.");
        var tables = layout.ShowTables.Where(table => table.Name.Equals(target, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (tables.Length != 1 || tables[0].ParentLink is null) throw Unavailable($"Nie znaleziono jednoznacznej relacji tabeli getcsv: {target}.");
        // A link that has only a ReadQuery and no Query is rejected.
        if (tables[0].ParentLink!.ReadQuery is not null && tables[0].ParentLink!.Query is null)
            throw Unavailable("Zaznaczenie getcsv wymaga fizycznej relacji lub obsługiwanego złączenia z rodzicem.");
        var selected = request.ButtonSelectedIds ?? Array.Empty<string>();
        // Ids must round-trip exactly: "42" passes, while "042", "+42", " 42" and "0" fail because
        // NumberStyles.None forbids signs and whitespace and the value must be above zero.
        if (selected.Count > 500 || selected.Any(static id => id is null || !long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0 ||
            value.ToString(CultureInfo.InvariantCulture) != id)) throw new ApiException(400, "button_selection_ids", "Wybierz jawnie do 500 poprawnych rekordów tabeli.");
        // Duplicates are dropped only after validation, so the 500 limit counts repeated ids.
        return new Plan(actions[0].Name, tables[0], selected.Distinct(StringComparer.Ordinal).ToArray());
    }
    internal static void Bind(PascalExecutionContext context, Plan plan)
    {
        context.HostValues[$"{Prefix}Table"] = plan.Source.ParentLink!.ChildTable;
        context.HostValues[$"{Prefix}Ids"] = plan.Csv;
    }
    internal static bool TryRead(PascalExecutionContext context, out string table, out string[] ids)
    {
        // Returns true only when a table was bound; the id list may still be empty.
        table = context.HostValues.GetValueOrDefault($"{Prefix}Table", "");
        ids = context.HostValues.GetValueOrDefault($"{Prefix}Ids", "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        return table.Length > 0;
    }
    internal static void Reset(PascalExecutionContext context)
    {
        foreach (var key in context.HostValues.Keys.Where(static key => key.StartsWith(Prefix, StringComparison.Ordinal)).ToArray())
            context.HostValues.Remove(key);
    }
    static ApiException Unavailable(string text) => new(422, "button_selection_source", text);
}
