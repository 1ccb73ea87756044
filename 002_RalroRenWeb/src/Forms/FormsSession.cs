/*
 * Restricts the database writes a legacy Pascal routine may make while issuing a purchase receipt
 * from selected invoice lines, and normalises the paging parameters of read queries.
 * SourcePurchaseReceipt keeps per-run state. Validate screens each statement before it runs, and
 * Observe reads the statement with its parameter values and advances the state. Open,
 * RequireParentSave, BindPromotedInvoiceAsync and RequireComplete check the surrounding host calls
 * against that state. The accepted order is header insert, then header link update, then one line
 * insert per selected row, then opening the new header. SourceQueryIdentity qualifies field names,
 * and SourceReadQueryLimits converts LIMIT/OFFSET parameters to unsigned integers.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourcePurchaseReceipt(
    PascalExecutionContext context, DbConnection connection, DbTransaction transaction, string invoice,
    IReadOnlyList<string> selection)
{
    internal const string Header = "dk_dokumenty";
    internal const string Lines = "dk_dokumenty_pr";
    private const string SourceLines = "dk_faktury_pr"; private const string Routine = "fnc_WystawDokumentZPr";
    /// <summary>
    /// The constructor arguments are copied into fields; invoice is mutable because
    /// BindPromotedInvoiceAsync replaces a draft id with the saved one.
    /// </summary>
    private PascalExecutionContext ctx = context; private DbConnection connection = connection;
    private DbTransaction? transaction = transaction; private string invoice = invoice;
    private IReadOnlyList<string> selection = selection;
    /// <summary>
    /// Observe sets _headerInserted and then _headerLinked, and Open sets _opened. _lineCount
    /// counts observed line inserts and is compared with selection.Count.
    /// </summary>
    private bool _headerInserted, _headerLinked, _opened;
    private string? _headerId; private int _lineCount;

    internal static bool Matches(FormSessionScope scope, LegacyFormShowTable source, NavigationContextAction action) =>
        Matches(scope.Module, scope.FormKey, source, action);

    internal static bool Matches(string module, string key, LegacyFormShowTable source, NavigationContextAction action) =>
        module == "04_faktury" && key == "dk_faktury:idzakupowa"
        && source.ParentLink is { ChildTable: SourceLines, ChildField: "id_dokumentu" }
        && LegacyChildActions.Variant(source, null, false) == "zakup"
        && action.Handler.Equals("WystawDokumentMagazynowyPZ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only while the active host call is the given routine in the given unit, compared
    /// case-insensitively. With no active call site it is false.
    /// </summary>
    private bool At(string unit, string routine) =>
        ctx.ActiveHostCallSite is { } site && site.UnitName.Equals(unit, StringComparison.OrdinalIgnoreCase)
        && site.Routine.Equals(routine, StringComparison.OrdinalIgnoreCase);

    internal void Validate(string sql)
    {
        // A draft invoice (id 0) cannot issue a purchase receipt.
        if (invoice == "0") throw Refused();
        var insert = Insert.Match(sql);
        if (insert.Success)
        {
            // Validate never sets flags, so the state advances only when Observe is called for the
            // same statement after it runs.
            if (insert.Groups["table"].Value == Header && !_headerInserted && At("functions3", "fnc_InsetUpdate")) return;
            // Line inserts are capped by the selection: with 3 selected rows, a fourth insert is
            // refused.
            if (insert.Groups["table"].Value == Lines && _headerLinked && _lineCount < selection.Count
                && At("functions_faktury", Routine)) return;
        }
        var update = Update.Match(sql);
        if (update.Success && At("functions_faktury", Routine))
        {
            var table = update.Groups["table"].Value;
            var id = update.Groups["id"].Value;
            // The first NewHeader call happens here, before any line insert, so LAST_INSERT_ID
            // still holds the header id when it is cached.
            if (table == Header && _headerInserted && !_headerLinked && id == NewHeader()) return;
            // Source rows may be updated only if they were selected, and only in their `status`
            // and `modyf_time` columns.
            if (table == SourceLines && _headerLinked && selection.Contains(id, StringComparer.Ordinal)
                && update.Groups["set"].Value.Split(',').All(f => f.StartsWith(
                    "`status`=", StringComparison.Ordinal) || f.StartsWith(
                    "`modyf_time`=", StringComparison.Ordinal))) return;
        }
        throw Refused();
    }

    internal void Observe(string sql, IReadOnlyList<(string Name, object? Value)> parameters)
    {
        // The SQL carries only @vN placeholders, so the real values are looked up here by
        // parameter name.
        var values = parameters.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
        var insert = Insert.Match(sql);
        if (insert.Success)
        {
            var columns = insert.Groups["columns"].Value.Split(',').Select(name => name.Trim('`')).ToArray();
            var expressions = insert.Groups["values"].Value.Split(',');
            // An explicit id column is refused, so every new id comes from auto-increment and can
            // be read back through LAST_INSERT_ID.
            if (columns.Length != expressions.Length || columns.Contains("id", StringComparer.OrdinalIgnoreCase)) throw Refused();
            if (insert.Groups["table"].Value == Header)
            {
                // The header insert may not set id_faktury, so it can be tied to the invoice only
                // by the link update checked below.
                if (columns.Contains("id_faktury", StringComparer.OrdinalIgnoreCase)) throw Refused();
                _headerInserted = true;
            }
            else
            {
                // Validate admits inserts into only two tables, so any other insert is a line
                // insert. Its id_dokumentu value must equal the new header id.
                var document = Array.IndexOf(columns, "id_dokumentu");
                if (document < 0 || Text(values.GetValueOrDefault(expressions[document])) != NewHeader()) throw Refused();
                _lineCount++;
            }
            return;
        }
        var header = Update.Match(sql);
        // A non-matching statement yields an empty table group and returns here, and source-line
        // updates are not inspected further.
        if (header.Groups["table"].Value != Header) return;
        var fields = header.Groups["set"].Value.Split(',').Select(field => field.Split('=')).ToDictionary(
            field => field[0], field => field[1]);
        // A missing field maps to the key "", whose lookup gives "", so it is refused. For
        // example, with invoice "57", `id_faktury`=@v0 must be 57 and `id_dl`=@v1 must be 0.
        if (Text(values.GetValueOrDefault(fields.GetValueOrDefault("`id_faktury`", "")))
                != invoice || Text(values.GetValueOrDefault(fields.GetValueOrDefault("`id_dl`", "")))
                != "0") throw Refused();
        _headerLinked = true;
    }

    internal string Open(IReadOnlyList<object?> arguments)
    {
        // Open is allowed once, from the routine, after linking and after exactly one observed
        // insert per selected row. Its arguments must name the header table and the new header id.
        if (_opened || !At("functions_faktury", Routine)
            || !_headerLinked || _lineCount != selection.Count
            || arguments.Count != 4 || Text(arguments[0]) != Header
            || Text(arguments[1]) is not ("" or "default") || Text(arguments[2]) != NewHeader()
            || Text(arguments[3]) != "") throw Refused();
        var id = NewHeader();
        // The database is recounted: lines of the new header linked to this invoice with id_dl 0
        // must number exactly selection.Count.
        using var exists = DatabaseSession.Command(connection, transaction,
            $"SELECT COUNT(*) FROM {Lines} p JOIN {Header} d ON d.id=p.id_dokumentu WHERE d.id=@id AND d.id_faktury=@invoice AND d.id_dl=0");
        BusinessDb.AddWithValue(exists.Parameters, "@id", id); BusinessDb.AddWithValue(exists.Parameters, "@invoice", invoice);
        if (Convert.ToInt64(exists.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture)
            != selection.Count) throw Refused();
        _opened = true;
        return id;
    }

    internal void RequireParentSave(IReadOnlyList<object?> arguments)
    {
        // Allowed only before the header insert and with no arguments. A draft invoice may also
        // save from the list handler.
        if (_headerInserted || arguments.Count != 0 || !(At("functions_faktury", Routine)
                || (invoice == "0" && At("dk_faktury_pr_list", "WystawDokumentMagazynowyPZ")))) throw Refused();
    }

    internal async Task BindPromotedInvoiceAsync(string id, CancellationToken ct)
    {
        // The selection ids are embedded in the IN list, so each must pass ValidPhysical first,
        // and an empty selection is refused.
        if (invoice != "0" || !SourceListRow.ValidPhysical(id) || selection.Count == 0
            || selection.Any(row => !SourceListRow.ValidPhysical(row))) throw Refused();
        await using var check = DatabaseSession.Command(connection, transaction,
            $"SELECT COUNT(*) FROM {SourceLines} WHERE id_dokumentu=@invoice AND id IN ({string.Join(',', selection)})");
        BusinessDb.AddWithValue(check.Parameters, "@invoice", id);
        // Every selected row must belong to the saved invoice. Later checks then compare against
        // the new id instead of "0".
        if (Convert.ToInt64(await check.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture)
            != selection.Count) throw Refused();
        invoice = id;
    }

    internal void RequireComplete(FormOpenCommand? opened)
    {
        // Once a header has been inserted, the form that was opened must be that header.
        if (_headerInserted && opened?.RecordId != NewHeader()) throw Refused();
    }

    private string NewHeader()
    {
        // Once cached, later line inserts cannot change the value returned.
        if (_headerId is not null) return _headerId;
        using var id = DatabaseSession.Command(connection, transaction, "SELECT LAST_INSERT_ID()");
        var text = Text(id.ExecuteScalar());
        // NumberStyles.None rejects signs and whitespace, and a result of 0 or less is refused.
        if (!long.TryParse(text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number) || number <= 0) throw Refused();
        return _headerId = text;
    }

    private static string Text(object? value) =>
        Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    private static ApiException Refused() => new(422, "purchase_pz_write_scope",
        "Wystawianie PZ może zapisać tylko nowy dokument i zaznaczone pozycje bieżącej faktury.");
    private static readonly System.Text.RegularExpressions.Regex Insert = new(
        @"\AINSERT INTO `(?<table>\w+)` \((?<columns>`\w+`(?:,`\w+`)*)\) VALUES \((?<values>@v\d+(?:,@v\d+)*)\)\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex Update = new(
        @"\AUPDATE `(?<table>\w+)` SET (?<set>`\w+`=@v\d+(?:,`\w+`=@v\d+)*) WHERE `id`=(?<id>[1-9][0-9]*)\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
internal static class SourceQueryIdentity
{
    /// <summary>
    /// "id" with table "t" gives "t.id", "a.id" is kept as it is, and "a.b.c" or an invalid
    /// identifier gives null.
    /// </summary>
    internal static string? Qualify(string value, string table)
    {
        var parts = value.Trim().Split('.');
        if (parts.Length is < 1 or > 2 || parts.Any(part => !FormCatalog.ValidIdentifier(part))
            || !FormCatalog.ValidIdentifier(table)) return null;
        return parts.Length == 1 ? $"{table}.{parts[0]}" : string.Join('.', parts);
    }

    /// <summary>
    /// Uses the fieldid attribute, then idfield, and falls back to "id".
    /// </summary>
    internal static string Declared(System.Xml.Linq.XElement query) =>
        ((string?)query.Attribute("fieldid") ?? (string?)query.Attribute("idfield") ?? "id").Trim();
}

internal static class SourceReadQueryLimits
{
    /// <summary>
    /// Scans the SQL for LIMIT operands and converts the parameters used there to ulong, leaving
    /// other parameters untouched.
    /// </summary>
    internal static SourceSqlBoundCommand Bind(SourceSqlBoundCommand command)
    {
        // Without parameters the command is returned unchecked, so literal limits are not
        // inspected then.
        if (command.Parameters.Count == 0) return command;
        var sql = command.Sql;
        var integers = new HashSet<string>(StringComparer.Ordinal);
        // Reads one operand: either a parameter name, recorded with its '@', or a literal of
        // decimal digits.
        void Mark(ref int position)
        {
            while (position < sql.Length && char.IsWhiteSpace(sql[position])) position++;
            var start = position;
            if (position < sql.Length && sql[position] == '@')
            {
                position++;
                while (position < sql.Length && (char.IsAsciiLetterOrDigit(sql[position]) || sql[position] == '_')) position++;
                integers.Add(sql[start..position]);
                return;
            }
            while (position < sql.Length && char.IsAsciiDigit(sql[position])) position++;
            // "LIMIT 10" passes, while "LIMIT -1", "LIMIT 1.5" and "LIMIT 5x" are rejected.
            if (position == start || position < sql.Length && (char.IsAsciiLetterOrDigit(sql[position])
                || sql[position] is '.' or '_')) throw Bad();
        }
        for (var position = 0; position < sql.Length;)
        {
            // Quoted text is skipped, so "LIMIT" inside a string or a backticked name is ignored.
            // A backslash skips the next character, and a doubled quote stays inside the text.
            if (sql[position] is '\'' or '"' or '`')
            {
                var quote = sql[position++];
                while (position < sql.Length)
                {
                    if (sql[position] == '\\') position += 2;
                    else if (sql[position++] == quote)
                    {
                        if (position >= sql.Length || sql[position] != quote) break;
                        position++;
                    }
                }
                continue;
            }
            if (!char.IsAsciiLetter(sql[position]) && sql[position] != '_') { position++; continue; }
            var word = position++;
            while (position < sql.Length && (char.IsAsciiLetterOrDigit(sql[position]) || sql[position] == '_')) position++;
            if (!sql.AsSpan(word, position - word).Equals("LIMIT", StringComparison.OrdinalIgnoreCase)) continue;
            var before = word - 1;
            while (before >= 0 && char.IsWhiteSpace(sql[before])) before--;
            // A word preceded by '.' is a qualified name such as t.limit, not a keyword.
            if (before >= 0 && sql[before] == '.') continue;
            Mark(ref position);
            while (position < sql.Length && char.IsWhiteSpace(sql[position])) position++;
            // Covers both "LIMIT 5, @n" and "LIMIT @n OFFSET 20". OFFSET must be a whole word.
            if (position < sql.Length && sql[position] == ',')
            {
                position++;
                Mark(ref position);
            }
            else if (position + 6 <= sql.Length && sql.AsSpan(position, 6)
                .Equals("OFFSET", StringComparison.OrdinalIgnoreCase) && (position + 6 == sql.Length
                || !char.IsAsciiLetterOrDigit(sql[position + 6]) && sql[position + 6] != '_'))
            { position += 6; Mark(ref position); }
        }
        if (integers.Count == 0) return command;
        // A marked parameter holding "10" becomes 10UL, while "-1" or "2.5" raises Bad.
        var parameters = command.Parameters.Select(parameter => integers.Contains(parameter.Name)
            ? parameter with
            {
                Value = ulong.TryParse(Convert.ToString(parameter.Value,
                    System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : throw Bad()
            } : parameter).ToArray();
        // Every marked name, including its '@', must match a supplied parameter name exactly.
        if (integers.Any(name => !parameters.Any(parameter => parameter.Name == name))) throw Bad();
        return command with { Parameters = parameters };
    }

    private static ApiException Bad() => new(422, "read_query_limit",
        "LIMIT/OFFSET wymaga nieujemnej liczby całkowitej w zakresie UInt64. Sprawdź wartość źródłowego parametru limitu; nie wykonano zapytania.");
}
