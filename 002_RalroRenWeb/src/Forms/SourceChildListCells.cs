/*
 * Turns a legacy child-table definition into what a row list shows: it fingerprints the source,
 * gathers its if-conditions, resolves each column against license and permissions, and then
 * filters and formats a row preview. Resolve sets NativePresent and NativeOptions on each column.
 * DeniedNames, Columns, Filter and Present read those flags, so they expect a resolved table;
 * DeniedNames resolves the table itself when it is given a license. Column lookup tries the full
 * name, then a data alias, then the name without the child-table prefix, and Present records that
 * last kind of match as a new alias.
 */
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
namespace RalroRen.Web.Forms;
internal static class SourceChildListCells
{
    /// <summary>
    /// The fingerprint is the hex SHA-256 of the identity, the unformatted XML and the JSON of
    /// Conditions, joined by newlines, so any change in markup, attributes or conditions gives a
    /// new hash. A table without Source is rejected with status 422 before any hashing.
    /// </summary>
    internal static SourceChildCellDefinition Identity(string module, string key, LegacyFormShowTable source, string? privateVersion = null) =>
        source.Source is null ? throw new ApiException(422, "child_cell_source", "Brak źródłowej definicji komórek tabeli.", null)
            : new(module, key, source.SourceIdentity, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                $"{source.SourceIdentity}\n{source.Source.ToString(SaveOptions.DisableFormatting)}\n{System.Text.Json.JsonSerializer.Serialize(source.Conditions)}")))) { PrivateVersion = privateVersion };

    /// <summary>
    /// Conditions come from three places: column attributes whose key starts with "if", "if"
    /// attributes on any option element in the source XML, and print template conditions. A null
    /// Source contributes nothing from options. Distinct drops repeats, relying on
    /// NavigationCondition equality.
    /// </summary>
    internal static IReadOnlyList<NavigationCondition> Requirements(LegacyFormShowTable source) => source.Columns
        .SelectMany(column => column.Attributes.Where(a => a.Key.StartsWith("if", StringComparison.Ordinal)).Select(a => new NavigationCondition(a.Key, a.Value)))
        .Concat(source.Source?.Descendants("option").SelectMany(option => option.Attributes()
            .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
            .Select(a => new NavigationCondition(a.Name.LocalName, a.Value))) ?? [])
        .Concat(PrintTemplates(source).SelectMany(template => template.Conditions)).Distinct().ToArray();

    internal static IReadOnlyList<NavigationPrintTemplate> PrintTemplates(LegacyFormShowTable source) =>
        source.Source is null ? [] : NavigationPrintTemplates.Read(source.Source, "");

    /// <summary>
    /// Returns a copy and leaves the input unchanged. A column is present only when Rejection
    /// returns null; a column with no if-attributes is checked with an empty array. Conditions are
    /// judged against the parent link's child table when there is one, otherwise against the
    /// context's current table.
    /// </summary>
    internal static LegacyFormShowTable Resolve(LegacyFormShowTable source, LicenseStatus license, NavigationPermissionContext permissions) => source with
    {
        Columns = source.Columns.Select(column => column with
        {
            NativePresent = NavigationConditions.Rejection(column.Attributes
                .Where(a => a.Key.StartsWith("if", StringComparison.Ordinal))
                .Select(a => new NavigationCondition(a.Key, a.Value)).ToArray(), license,
                permissions with { CurrentTable = source.ParentLink?.ChildTable ?? permissions.CurrentTable }) is null,
            NativeOptions = LiteralOptions(source, column, license, permissions)
        }).ToArray()
    };

    /// <summary>
    /// With a null license the flags already on source are used as they are, so an unresolved table
    /// denies whatever its stored NativePresent says. Each hidden column adds both its full and its
    /// prefix-stripped name, and the set ignores case.
    /// </summary>
    internal static IReadOnlySet<string> DeniedNames(LegacyFormShowTable source, LicenseStatus? license,
        NavigationPermissionContext permissions) =>
        (license is null ? source : Resolve(source, license, permissions)).Columns
            .Where(column => !column.NativePresent)
            .SelectMany(column => new[] { column.Name, Name(source, column) })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The module is the part of SourceIdentity before the first slash, or the whole string if
    /// there is none. Only steps with a constant become options. For a repeated value the order of
    /// first appearance is kept but the caption of the last one wins, e.g. (A,"x"),(B,"y"),(A,"z")
    /// gives (A,"z"),(B,"y").
    /// </summary>
    static IReadOnlyList<NavigationFieldOption> LiteralOptions(LegacyFormShowTable source, LegacyFormShowTableColumn column, LicenseStatus license,
        NavigationPermissionContext permissions) => SourceChildLookupPlans.Read(source.SourceIdentity.Split('/')[0], source, column, license, permissions)
            .Where(step => step.Constant is not null).Select(step => step.Constant!).GroupBy(choice => choice.Value, StringComparer.Ordinal)
            .Select(group => group.Last()).Select(choice => new NavigationFieldOption(choice.Value, choice.Caption)).ToArray();

    internal static string Name(LegacyFormShowTable source, LegacyFormShowTableColumn column)
    {
        var link = source.ParentLink;
        // With child table "Pozycje", "pozycje.Ilosc" becomes "Ilosc" because the prefix test
        // ignores case. Names without the prefix, or any name when there is no parent link, come
        // back unchanged.
        return link is not null && column.Name.StartsWith(link.ChildTable + ".", StringComparison.OrdinalIgnoreCase)
            ? column.Name[(link.ChildTable.Length + 1)..] : column.Name;
    }

    internal static int Index(LegacyFormShowTable source, LegacyFormShowTableColumn column, RowPreview data)
    {
        // Returns -1 when none of the three lookups matches, so callers must check the result
        // before indexing rows.
        var index = data.Columns.ToList().FindIndex(n => n.Equals(column.Name, StringComparison.OrdinalIgnoreCase));
        if (index < 0 && data.ColumnAliases.TryGetValue(column.Name, out var alias))
            index = data.Columns.ToList().FindIndex(n => n.Equals(alias, StringComparison.OrdinalIgnoreCase));
        if (index < 0 && column.Name != Name(source, column))
            index = data.Columns.ToList().FindIndex(n => n.Equals(Name(source, column), StringComparison.OrdinalIgnoreCase));
        return index;
    }

    /// <summary>
    /// An options dictionary, when given, replaces the column's native options entirely. The flag
    /// attributes are true only for the exact lowercase string "true".
    /// </summary>
    internal static NavigationField Field(LegacyFormShowTableColumn column, IReadOnlyDictionary<string, string>? options = null) => new(
        column.Name, column.Caption, column.Type, true, false, column.Name)
    {
        DisplayFormat = column.Editor,
        ShowTemplate = column.Attributes.GetValueOrDefault("show"),
        AllowHash = column.Attributes.GetValueOrDefault("allowhash") == "true",
        HtmlCode = column.Attributes.GetValueOrDefault("htmlcode") == "true",
        NoSum = column.Attributes.GetValueOrDefault("nosum") == "true",
        Sum = column.Attributes.GetValueOrDefault("sum"),
        Options = options is null ? column.NativeOptions : [.. options.Select(p => new NavigationFieldOption(p.Key, p.Value))]
    };

    internal static IReadOnlyList<string> Columns(LegacyFormShowTable source, RowPreview data)
    {
        // The result always starts with a single "id". With no configured columns every data
        // column passes through; otherwise only present columns, by full name, and the later check
        // drops any that are literally named id.
        string[] snapshot = ["id"];
        var native = source.Columns.Count is 0 ? data.Columns
            : source.Columns.Where(c => c.NativePresent && !Name(source, c).Equals("id", StringComparison.OrdinalIgnoreCase)).Select(c => c.Name);
        return snapshot.Concat(native.Where(name => !name.Equals("id", StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    internal static LegacyChildSnapshot Filter(LegacyChildSnapshot snapshot, LegacyFormShowTable resolved)
    {
        var denied = resolved.Columns.Where(c => !c.NativePresent).SelectMany(c => new[] { c.Name, Name(resolved, c) })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only names that were denied before this loop are followed through the alias map, one
        // level deep, so a hidden column also hides the data column it was read from.
        foreach (var alias in denied.ToArray()) if (snapshot.Data.ColumnAliases.TryGetValue(alias, out var source)) denied.Add(source);
        if (resolved.ShowProjection is not null) denied.UnionWith(resolved.ShowProjection.Denied(denied).ToArray());
        // id is kept whatever the rules say, in any letter case, because the set ignores case.
        denied.Remove("id");
        // When there is nothing to remove, the same snapshot instance is returned.
        if (denied.Count is 0) return snapshot;
        var data = snapshot.Data;
        // Each kept name is paired with its original position, so every row can be rebuilt by
        // picking those positions and Columns stays aligned with Rows.
        var kept = data.Columns.Select((name, index) => (Name: name, Index: index)).Where(c => !denied.Contains(c.Name)).ToArray();
        return snapshot with
        {
            PhysicalColumns = snapshot.PhysicalColumns.Where(c => !denied.Contains(c.Name)).ToArray(),
            DisplayValues = snapshot.DisplayValues.Where(p => !denied.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value),
            Data = data with
            {
                Columns = kept.Select(c => c.Name).ToArray(), Rows = data.Rows.Select(row => kept.Select(c => row[c.Index]).ToArray()).ToArray(),
                CellText = data.CellText.Where(c => !denied.Contains(c.Column)).ToArray(),
                ImageCells = data.ImageCells.Where(c => !denied.Contains(c.Column)).ToArray(),
                ColumnWarnings = data.ColumnWarnings.Where(p => !denied.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value),
                NativeCellFailures = data.NativeCellFailures.Where(f => !denied.Contains(f.Column)).ToArray()
            }
        };
    }

    internal static RowPreview Present(LegacyFormShowTable source, RowPreview data, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? displayValues, DateTime now, CancellationToken ct = default)
    {
        var cells = new List<NavigationCellText>();
        // This is a case-insensitive copy, so new matches can be added without changing the
        // input's aliases.
        var aliases = new Dictionary<string, string>(data.ColumnAliases, StringComparer.OrdinalIgnoreCase);
        // At most 49 present non-id columns are formatted; any later columns get no computed text.
        foreach (var column in source.Columns.Where(c => c.NativePresent && !Name(source, c).Equals("id", StringComparison.OrdinalIgnoreCase)).Take(49))
        {
            var name = column.Name;
            var index = data.Columns.ToList().FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && data.ColumnAliases.TryGetValue(name, out var alias))
                index = data.Columns.ToList().FindIndex(n => n.Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && name != Name(source, column))
            {
                index = data.Columns.ToList().FindIndex(n => n.Equals(Name(source, column), StringComparison.OrdinalIgnoreCase));
                // The stripped-name match is recorded as an alias so that later lookups by full
                // name find this data column.
                if (index >= 0) aliases[name] = data.Columns[index];
            }
            // Columns marked binary are skipped here, and single byte[] cells in other columns are
            // skipped inside the loop.
            if (index >= 0 && !data.BinaryColumns.Any(n => n.Equals(data.Columns[index], StringComparison.OrdinalIgnoreCase)))
            {
                // When no display values match, FirstOrDefault gives a default pair whose Value is
                // null, and Field then falls back to the native options.
                var options = displayValues?.FirstOrDefault(p => p.Key.Equals(data.Columns[index], StringComparison.OrdinalIgnoreCase)).Value;
                var field = Field(column, options);
                for (var row = 0; row < data.Rows.Count; row++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (data.Rows[row][index] is byte[]) continue;
                    var value = data.Rows[row][index];
                    // Null values are formatted with an empty option list, so no option lookup
                    // applies to them.
                    var text = SourceListDisplay.Text(value is null ? field with { Options = [] } : field, value, data, data.Rows[row], now, false);
                    // Only text that differs from the value's invariant string is stored; e.g. 5
                    // shown as "5" adds nothing.
                    if (text != (Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""))
                        cells.Add(new(row, data.Columns[index], text));
                }
            }
        }
        // Existing cell text is appended after the new entries without checking whether they cover
        // the same cells.
        cells.AddRange(data.CellText);
        return data with { CellText = cells, ColumnAliases = aliases };
    }
}
