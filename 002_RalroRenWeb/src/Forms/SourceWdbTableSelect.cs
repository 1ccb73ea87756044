/*
 * Recognizes a wdb:show_table picker whose last argument is a wdb:update_record or wdb:add_record
 * call, and returns null for anything it does not fully accept. Read parses and checks both nested
 * calls, collects the write values and picks out the parent and selected fields. Matches and
 * Junction then test a parsed picker against a LegacyFormShowTable's adapter and parent link, and
 * both rely on MatchesParent for the parent relation.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Forms;

/// <summary>Recognizes a real FDB *show_table* picker by its lookup, value, and write columns.</summary>
internal sealed record SourceWdbTableSelect(string Table, string List, string Caption, string Where,
    bool Insert, string WriteTable, IReadOnlyDictionary<string, string> Values,
    string ParentField, string SelectedField) {
    /// <summary>
    /// The table argument must start with '@' and the fifth argument must be empty. The list name
    /// may be bare or quoted, and the backreference makes both sides use the same quote.
    /// </summary>
    private static readonly Regex Show = new(
        @"\Awdb:show_table\(\s*'(?<table>@[a-zA-Z_][a-zA-Z0-9_]*)'\s*,\s*(?<quote>'?)(?<list>[a-zA-Z_][a-zA-Z0-9_]*)\k<quote>\s*,\s*'(?<caption>[^']*)'\s*,\s*'(?<where>[^']*)'\s*,\s*''\s*,\s*'(?<command>[^']*)'\s*\)\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Values sit between asterisks, so they cannot contain '*';
    /// "wdb:update_record(*orders*,*id=%clickid%;owner=%selfid%*)" yields kind update_record and
    /// table orders.
    /// </summary>
    private static readonly Regex Write = new(
        @"\Awdb:(?<kind>update_record|add_record)\(\*(?<table>[a-zA-Z_][a-zA-Z0-9_]*)\*,\*(?<values>[^*]+)\*\)\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    private static readonly Regex RowField = new(
        @"\A\$:(?<field>@[A-Za-z_][A-Za-z0-9_]*|[A-Za-z_][A-Za-z0-9_]*\.[A-Za-z_][A-Za-z0-9_]*):\z",
        RegexOptions.NonBacktracking | RegexOptions.CultureInvariant);

    internal static string SelectedColumn(string value)
        => RowField.Match(value) is { Success: true } parsed ? parsed.Groups["field"].Value : null;

    internal static SourceWdbTableSelect Read(string code) {
        // Null and inputs over 8000 characters are rejected before any regex runs.
        if (code == null || code.Length > 8000) return null;
        // Leading '#' markers are not stripped before matching, so a commented-out picker is not
        // recognized.
        var show = Show.Match(code.Trim());
        if (!show.Success) return null;
        var write = Write.Match(show.Groups["command"].Value);
        if (!write.Success) return null;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each item is split on its first '=' only, so a value may itself contain '='. Empty items
        // from doubled or trailing ';' are skipped.
        foreach (string item in write.Groups["values"].Value.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
            var pair = item.Split('=', 2);
            if (pair.Length != 2) return null;
            var declared = pair[0].Split(':');
            // A bad name, an unknown type suffix, a value over 500 characters or with control
            // characters, or a name repeated in any letter case rejects the whole picker, because
            // the dictionary ignores case.
            if (declared.Length > 2 || !FormCatalog.ValidIdentifier(declared[0])
                || declared.Length == 2 && declared[1] is not ("int" or "text" or "date" or "string"
                    or "double" or "varchar" or "decimal" or "datetime" or "float")
                || pair[1].Length > 500 || pair[1].Any(char.IsControl) || !values.TryAdd(declared[0], pair[1]))
                return null;
            // Apart from the listed placeholders and "$:...:" references, a value may not contain
            // placeholder, reference or quote characters.
            if (pair[1] is not ("%selfid%" or "%clickid%" or "%idu%" or "%idod%" or "#now#")
                && SelectedColumn(pair[1]) == null && pair[1].IndexOfAny(['%', '$', '\'', '"', '*', '#']) >= 0)
                return null;
        }
        int count = values.Count;
        if (count < 2 || count > 32) return null;
        // Drops the leading '@'.
        string table = show.Groups["table"].Value[1..];
        var selfValues = values.Where(p => p.Value == "%selfid%").ToArray();
        // The clicked row may be given as %clickid% or as the shown table's id, e.g.
        // "$:orders.id:" for "@orders".
        var clickValues = values.Where(
            p => p.Value == "%clickid%" || p.Value == $"$:{table}.id:").ToArray();
        bool insert = write.Groups["kind"].Value == "add_record";
        // Exactly one value takes the owner id and exactly one takes the clicked id. The owner
        // column cannot be id, an insert may not set id, and an update must key id on the clicked
        // row.
        if (selfValues.Length != 1 || clickValues.Length != 1
            || selfValues[0].Key.Equals("id", StringComparison.OrdinalIgnoreCase)
            || insert && values.ContainsKey("id")
            || !insert && !clickValues[0].Key.Equals("id", StringComparison.OrdinalIgnoreCase)) return null;
        string writeTable = write.Groups["table"].Value;
        // Only an insert may target another table, such as a junction.
        if (!insert && table != writeTable) return null;
        return new(table, show.Groups["list"].Value, show.Groups["caption"].Value,
            show.Groups["where"].Value, insert, writeTable, values,
            selfValues[0].Key, clickValues[0].Key);
    }

    /// <summary>
    /// The source must use a source adapter and have a parent link without a plain read query; a
    /// source-read with a draft read is the exception. It must then write into WriteTable with a
    /// matching parent, or, when draft scope is not required, form a junction. Any onafteradd must
    /// be a bare or %-prefixed identifier, or must pass SavesParent.
    /// </summary>
    internal bool Matches(LegacyFormShowTable source, bool requireDraftScope = false) {
        if (source.Adapter is not ("source-records" or "source-context" or "source-query" or "source-read")
            || source.ParentLink is not { } link || link.ReadQuery != null
                && !(source.Adapter == "source-read" && link.DraftRead != null)
            || (link.ChildTable != WriteTable || !MatchesParent(source, link, requireDraftScope))
                && (requireDraftScope || !Junction(source))) return false;
        string onAdd = source.QueryAttributes
            .GetValueOrDefault("onafteradd", "").Trim();
        return onAdd.Length == 0
            || FormCatalog.ValidIdentifier(source.QueryAttributes["onafteradd"].Trim().TrimStart('%'))
            || SourceTableActions.SavesParent(source.QueryAttributes["onafteradd"]);
    }

    /// <summary>Recognizes a draft picker's junction relation to the write table.</summary>
    internal bool Junction(LegacyFormShowTable source) {
        // Only a two-value insert from a source-query qualifies, with %clickid% in the selected
        // field, a link query to another child table, no onafteradd, and a proven draft-scoped
        // parent.
        if (!Insert || source.Adapter != "source-query" || Values.Count != 2
            || Values[SelectedField] != "%clickid%"
                || source.ParentLink is not { } link || link.Query == null
                || link.ChildTable == WriteTable
                || !string.IsNullOrWhiteSpace(source.QueryAttributes.GetValueOrDefault("onafteradd"))
            || !MatchesParent(source, link, true)) return false;
        // Matches "WriteTable # WriteTable.SelectedField = Child.id" with the equality in either
        // order; escaping keeps the names literal.
        string value = Regex.Escape($"{WriteTable}.{SelectedField}");
        string parent = Regex.Escape($"{link.ChildTable}.id");
        string join = "\\A" + Regex.Escape(WriteTable) + "\\s*#\\s*(?:" + value + "\\s*=\\s*"
            + parent + "|" + parent + "\\s*=\\s*" + value + ")\\s*\\z";
        return source.QueryAttributes.Any(pair => Regex.IsMatch(pair.Key, @"\Aleftjoin[0-9]*\z")
            && Regex.IsMatch(pair.Value.Trim(), join, RegexOptions.CultureInvariant));
    }

    private bool MatchesParent(LegacyFormShowTable source, LegacyParentLink link, bool requireDraftScope) {
        // Under draft scope, an owner column for unsaved children decides the result on its own.
        string owner = SourceUnsavedChildren.Column(source);
        if (owner != null) {
            if (link.ChildTable == WriteTable && owner == ParentField) return true;
            if (requireDraftScope) return false;
        }
        if (link.Query is not { } joined)
            return link.ChildField == ParentField;
        // Under draft scope, or for an insert, SourceJoinedRelation must also prove the scope from
        // the where attribute.
        return joined.ParentFields.Contains((WriteTable, ParentField))
            && (!requireDraftScope && !Insert || SourceJoinedRelation.ProvesDraftScope(WriteTable,
                ParentField, source.QueryAttributes.GetValueOrDefault("where", ""),
                [.. joined.FromScopes.Keys]));
    }
}
