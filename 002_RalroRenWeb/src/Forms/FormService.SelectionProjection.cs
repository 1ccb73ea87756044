using System.Data.Common;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>How an empty cell of a selection column is shown: integer columns show 0.</summary>
    private enum SelectionKeyKind { Text, Int }

    /// <summary>
    /// Compiles a projected selection list into one read of its query: every field the user may
    /// see under its own name, the row identity (fieldid) under SelectionIdentity, the owner
    /// row's id under SelectionOwnerIdentity and, for joined rows, the id of each declared join.
    /// Fields whose if* conditions reject the user are left out and listed in Excluded.
    /// </summary>
    private async Task<SelectionProjectionPlan> SelectionProjection(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, SelectionDefinition target,
        CancellationToken ct, bool branchPreview = false, bool joinedRows = false,
        bool ownerRows = false, bool boundContext = false)
    {
        var license = await RequireLicense(ct)
            ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji wyboru.");
        var table = target.Table ?? throw SelectionUnsupported();
        var fields = target.List.Elements("field").ToArray();
        var permissions = await _database.GetNavigationPermissionContextAsync(c, tx!, info, ct,
            [.. target.Conditions.Concat(fields.SelectMany(SourceFieldPicker.Conditions)).Distinct()], table)
            with { CurrentTable = table };
        var attributes = target.Query.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
        SourceReadTableQuery.NormalizeNativeFromList(attributes);
        // A branch preview reads the tab's rows as they stand, so it needs a flat read.
        if (branchPreview) SourceBranchFilter.RequireFlatRead(attributes);
        var identity = SourceQueryIdentity.Qualify(SourceQueryIdentity.Declared(target.Query), table)
            ?? throw SelectionUnsupported();
        // The identity is the first column, so the page can drop it when fieldid_visible is false.
        var columns = new List<SelectionDisplayColumn>
            { new(SelectionIdentity, "ID", SelectionIdentity, "", null) { Kind = SelectionKeyKind.Int } };
        var read = new List<LegacyFormShowTableColumn>();
        var picker = new List<SourceFieldPicker.Column>();
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
        {
            var name = ((string?)field.Attribute("name") ?? "").Trim();
            var parts = name.Split('.');
            if (parts.Length > 2 || parts.Any(part => !FormCatalog.ValidIdentifier(part))) throw SelectionUnsupported();
            if (!SourceFieldPicker.Available(field, license, permissions)) { excluded.Add(name); continue; }
            // A field listed twice is read once.
            if (read.Any(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            var attributesOfField = field.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
            attributesOfField.TryAdd("sql", parts.Length == 1 ? table + "." + name : name);
            read.Add(new LegacyFormShowTableColumn("selection/" + read.Count, name,
                (string?)field.Attribute("caption") ?? parts[^1], read.Count,
                (string?)field.Attribute("type") ?? "text", SourceFieldPicker.Editor(field), attributesOfField));
            picker.Add(new SourceFieldPicker.Column(parts.Length == 1 ? table : parts[0], parts[^1],
                (string?)field.Attribute("caption") ?? parts[^1], SourceColumnPolicy.DefaultVisible(field), field));
            if (!SourceColumnPolicy.DefaultVisible(field)) continue;
            columns.Add(new SelectionDisplayColumn(name, (string?)field.Attribute("caption") ?? parts[^1], name,
                (string?)field.Attribute("show") ?? "", field)
            {
                Kind = ((string?)field.Attribute("type") ?? "").ToLowerInvariant() is
                    "int" or "integer" or "bigint" or "smallint" or "tinyint" or "mediumint"
                    ? SelectionKeyKind.Int : SelectionKeyKind.Text
            });
        }
        if (read.Count > 128) throw SelectionUnsupported();
        var extra = new List<string>
        {
            identity + " AS " + SelectionIdentity,
            // The owner is the physical row of the list's own table that a picked row belongs to.
            table + ".id AS " + SelectionOwnerIdentity
        };
        var joinedKeys = new List<string>();
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (joinedRows)
        {
            // Only the joins every row already reads key a joined row; a dynamic join is read
            // only when something names it, and keying it would add rows.
            foreach (var join in SourceReadTableQuery.DeclaredJoins(attributes)
                         .Where(join => !join.Key.StartsWith("dynamic", StringComparison.Ordinal)))
            {
                var output = "__g5_selection_join" + joinedKeys.Count;
                extra.Add(join.Alias + ".id AS " + output);
                joinedKeys.Add(output);
                aliases["@" + join.Alias] = output;
            }
        }
        var getfields = attributes.GetValueOrDefault("getfields", "").Trim();
        attributes["getfields"] = (getfields.Length == 0 ? "" : getfields + ",") + string.Join(',', extra);
        var query = SourceReadTableQuery.Create(attributes, read);
        var searchable = SourceFieldPicker.SearchColumns(picker, table).Select(index => read[index].Name);
        return new SelectionProjectionPlan(query, columns,
            [.. read.Select(column => column.Name), SelectionIdentity, SelectionOwnerIdentity],
            [.. searchable.Append(SelectionIdentity)], aliases, excluded, license, permissions, joinedKeys);
    }
}
