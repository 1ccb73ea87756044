/*
 * Provides the objects that Pascal scripts on the invoice form see for controls, button and font
 * colours, tab height and an indexed component list, and keeps their state as strings in the
 * execution context's HostValues. SourceFormRowMapping turns LoadDataToForm arguments into
 * field-to-column pairs and a WHERE filter. InvoiceKsefPositionQuery recognises one exact
 * invoice-position query made during a KSeF check. For that query it splices the header's
 * document-type column into the SELECT list.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceFormPascalHost : IPascalHost, IPascalAsyncHost
{
    private sealed partial class FormControl : IPascalHostObject, IPascalAsyncHostObject
    {
        /// <summary>
        /// Member names are matched case-insensitively, and any name not handled below throws.
        /// </summary>
        public object InvokeMember(string member, IReadOnlyList<object> arguments)
        {
            if (member.Equals("FindComponent", StringComparison.OrdinalIgnoreCase))
            {
                // Only the "$form" control can look up components by name, and it passes the
                // lookup to its owner.
                if (name == "$form" && owner != null)
                    return owner.FindComponent(Text(arguments[0]));

                // "$table:" is seven characters long, so name[7..] is the table's source identity
                // ("$table:pozycje" gives "pozycje"). Only tables listed in ShowTables qualify.
                // Only "labelSuma" resolves, to that table's summary control, and every other name
                // yields PascalNil.
                if (name.StartsWith("$table:", StringComparison.Ordinal) && owner != null &&
                    owner._layout.ShowTables.Any(t =>
                        t.SourceIdentity == name[7..]))
                {
                    return Text(arguments[0]).Equals(
                        "labelSuma",
                        StringComparison.OrdinalIgnoreCase)
                        ? owner.Control("$table-summary:" +
                        name[7..])
                          : PascalNil.Instance;
                }

                // Reached by any control that is neither the form nor a listed table.
                throw Unsupported("FindComponent owner");
            }

            if (member.Equals("SetFocus", StringComparison.OrdinalIgnoreCase))
            {
                // The empty string is the script-visible result of a call that returns nothing.
                RequestFocus(context, name);
                return "";
            }

            if (member.Equals("Refresh", StringComparison.OrdinalIgnoreCase) ||
                member.Equals("UpdateHeight", StringComparison.OrdinalIgnoreCase))
            {
                // Refresh and UpdateHeight both increment a per-control revision counter stored as
                // an invariant string. A missing counter counts as "0", so the first call stores
                // "1". A stored value that is not an integer makes long.Parse throw.
                context.HostValues[Key("Revision")] =
                    (long.Parse(context.HostValues.GetValueOrDefault(
                        Key("Revision"), "0")) + 1)
                    .ToString(CultureInfo.InvariantCulture);
                return "";
            }

            throw Unsupported(member);
        }

        public object GetIndex(IReadOnlyList<object> indexes) =>
            throw Unsupported("Control index");

        public void SetIndex(IReadOnlyList<object> indexes, object value) =>
            throw Unsupported("Control index");
    }
    /// <summary>
    /// Proxy for a button's appearance colours or, when font is true, its font colour. Each write
    /// stores two entries: an integer under the "native:" key and a CSS value under the plain key.
    /// </summary>
    private sealed class ButtonColors : IPascalHostObject
    {
        private PascalExecutionContext context;
        private string button;
        private bool font;
        public ButtonColors(PascalExecutionContext context, string button, bool font)
        {
            this.context = context;
            this.button = button;
            this.font = font;
        }
        public string PascalType =>
            font ? "TFormFont" : "TFormAppearance";
        /// <summary>
        /// In font mode the key always ends in FontColor whatever member is asked for, so font
        /// Color on button "ok" becomes "button:ok:FontColor".
        /// </summary>
        private string Effect(string member) =>
            "button:" + button + ":" +
            (font ? "FontColor" : member);
        private string Native(string member) =>
            "native:" + Effect(member);
        /// <summary>
        /// Font mode accepts only Color, while appearance mode accepts four names, matched
        /// case-insensitively.
        /// </summary>
        private bool Supported(string member) =>
            font ? member.Equals("Color", StringComparison.OrdinalIgnoreCase) :
            new[] { "Color", "ColorTo", "ColorMirror", "ColorMirrorTo" }
            .Contains(member, StringComparer.OrdinalIgnoreCase);
        public object GetMember(string name)
        {
            string value;
            // Reads return only a native value that was already stored. There is no default, so
            // reading before any value is seeded or written throws.
            if (!Supported(name) ||
                !context.HostValues.TryGetValue(Native(name), out value))
                throw Unsupported("Button color initial state");
            return int.Parse(value, CultureInfo.InvariantCulture);
        }
        public void SetMember(string name, object value)
        {
            if (!Supported(name)) throw Unsupported("Button color property");
            // Maps the requested name to its canonical spelling, so "colorto" is stored under
            // "ColorTo".
            var stored = font ? "Color" : new[]
            {
                "Color", "ColorTo", "ColorMirror", "ColorMirrorTo"
            }.Single(item => item.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The decimal-to-int cast truncates fractions (255.9 becomes 255) and throws
            // OverflowException outside the int range.
            context.HostValues[Native(stored)] =
                ((int)Number(value)).ToString(CultureInfo.InvariantCulture);
            // The CSS form is computed from the original value, not from the truncated integer.
            context.HostValues[Effect(stored)] = PascalNativeColors.ToCss(value);
        }
        public object InvokeMember(string name, IReadOnlyList<object> arguments) =>
            throw Unsupported("Button color method");
        public object GetIndex(IReadOnlyList<object> indexes) =>
            throw Unsupported("Button color index");
        public void SetIndex(IReadOnlyList<object> indexes, object value) =>
            throw Unsupported("Button color index");
    }
    /// <summary>
    /// Exposes only a section's tab Height, stored under "section:&lt;section&gt;:TabHeight".
    /// </summary>
    private sealed class FormTabSettings : IPascalHostObject
    {
        private PascalExecutionContext context;
        private string section;
        public FormTabSettings(PascalExecutionContext context, string section)
        {
            this.context = context;
            this.section = section;
        }
        public string PascalType => "TFormTabSettings";
        private string Key => "section:" + section + ":TabHeight";
        public object GetMember(string name)
        {
            string value;
            if (!name.Equals("Height", StringComparison.OrdinalIgnoreCase) ||
                !context.HostValues.TryGetValue(Key, out value))
                throw Unsupported("TabSettings initial property");
            // The value is written as an int but read back as a long.
            return long.Parse(value, CultureInfo.InvariantCulture);
        }
        public void SetMember(string name, object value)
        {
            // The value is converted before the name is checked, so a value that cannot be
            // converted fails here even when the property name is wrong. Accepted heights run from
            // 0 to 256 inclusive.
            var height = (int)Number(value);
            if (!name.Equals("Height", StringComparison.OrdinalIgnoreCase) ||
                height is < 0 or > 256)
                throw Unsupported("TabSettings property");
            context.HostValues[Key] = height.ToString(CultureInfo.InvariantCulture);
        }
        public object InvokeMember(string name, IReadOnlyList<object> arguments) =>
            throw Unsupported("TabSettings method");
        public object GetIndex(IReadOnlyList<object> indexes) =>
            throw Unsupported("TabSettings index");
        public void SetIndex(IReadOnlyList<object> indexes, object value) =>
            throw Unsupported("TabSettings index");
    }
    /// <summary>
    /// Read-only, position-indexed view of a fixed list of host objects.
    /// </summary>
    private sealed class SourceFormComponents : IPascalHostObject
    {
        private IReadOnlyList<IPascalHostObject> values;
        public SourceFormComponents(IReadOnlyList<IPascalHostObject> values) =>
            this.values = values;
        public string PascalType => "TSourceFormComponents";
        public object GetIndex(IReadOnlyList<object> indexes)
        {
            if (indexes.Count != 1) throw Unsupported("Components index count");
            var value = Number(indexes[0]);
            // The index must be a whole number in [0, Count). With three items, 2.5 and 3 are both
            // rejected.
            if (value != decimal.Truncate(value) ||
                value < 0 || value >= values.Count)
                throw Unsupported("Components index outside owner");
            return values[(int)value];
        }
        public object GetMember(string name) =>
            throw Unsupported("Components." + name);
        public void SetMember(string name, object value) =>
            throw Unsupported("Components." + name);
        public object InvokeMember(string name, IReadOnlyList<object> arguments) =>
            throw Unsupported("Components." + name);
        public void SetIndex(IReadOnlyList<object> indexes, object value) =>
            throw Unsupported("Components replacement");
    }
}
/// <summary>
/// Validates LoadDataToForm arguments and turns them into mapping pairs and a row filter.
/// </summary>
internal static class SourceFormRowMapping
{
    internal static IReadOnlyList<Pair> Parse(string table, string text)
    {
        // Rejects an invalid table identifier, mapping text longer than 32768 characters, or text
        // containing a NUL.
        if (!FormCatalog.ValidIdentifier(table) || text.Length > 32768 ||
            text.Contains('\0'))
            throw Error("mapping", "Niepoprawna tabela lub rozmiar mapowania LoadDataToForm.");
        var result = new List<Pair>();
        // Empty segments are dropped, so "a=b;;c=d" gives two pairs. Segments with no '=' are
        // skipped without an error.
        foreach (var raw in text.Split(';',
            StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = raw.IndexOf('=');
            if (separator < 0) continue;
            var field = raw[..separator].Trim();
            var column = raw[(separator + 1)..].Trim();
            // Both sides are trimmed and must be plain identifiers, so something like "x=upper(y)"
            // throws.
            if (!FormCatalog.ValidIdentifier(field) || !FormCatalog.ValidIdentifier(column))
                throw Error("mapping", "LoadDataToForm wymaga mapowania pole_formularza=pole_tabeli, bez wyrażeń SQL.");
            // The check runs before the add, so 512 mappings are allowed and the 513th throws.
            if (result.Count >= 512) throw Error("mapping_limit", "LoadDataToForm przekracza limit 512 mapowań.");
            result.Add(new Pair(field, column));
        }
        return result;
    }
    internal static Filter Predicate(string id)
    {
        // An integer id becomes a parameterised filter, so "42" gives "WHERE id=@sourceRecord"
        // with 42 bound. NumberStyles.Integer also accepts surrounding spaces and a sign, so " -5
        // " parses.
        if (long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var record))
            return new Filter(
                "WHERE id=@sourceRecord",
                [("@sourceRecord", record)]);
        // Any other argument must start with "where", then whitespace and a non-space character.
        // It is passed on as SQL text with no parameters.
        var text = id.Trim();
        if (text.Length > 8192 || text.Contains('\0') ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                text, @"\Awhere\s+\S", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            throw Error("id", "LoadDataToForm wymaga identyfikatora rekordu lub źródłowego WHERE. Podano niepoprawny argument wyboru.");
        return new Filter(text, Array.Empty<(string, object?)>());
    }
    /// <summary>
    /// Every mapping error becomes status 422 with a code prefixed "source_form_load_".
    /// </summary>
    internal static ApiException Error(string code, string message) =>
        new(422, "source_form_load_" + code, message, null);
    internal sealed record Pair(string Target, string Source) {}
    internal sealed record Filter(string Sql,
        IReadOnlyList<(string Name, object? Value)> Parameters)
    {}
}
/// <summary>
/// Detects one specific position query issued by the KSeF check routine and adapts it to the
/// available columns.
/// </summary>
public static class InvoiceKsefPositionQuery
{
    /// <summary>
    /// Every condition must hold. The table and form id must match, the login needs a non-empty
    /// user id, and the call must come from functions_faktury.SprawdzWarunkiKseF. The record id
    /// must be positive with NumberStyles.None, so no sign or spaces. The header must have id_dt
    /// and id_dl equal to "0", PLN currency and Polska. Finally the SQL must match, token for token
    /// and case-insensitively, the expected query built for that same id.
    /// </summary>
    public static bool Matches(PascalExecutionContext context, string sql) =>
        context.TableName == "dk_faktury" &&
        context.FormIdName == "idsprzedazowa" &&
        context.LoginIdentity is { UserId.Length: > 0 } &&
        context.ActiveHostCallSite is { } site &&
        site.UnitName.Equals("functions_faktury", StringComparison.OrdinalIgnoreCase) &&
        site.Routine.Equals("SprawdzWarunkiKseF", StringComparison.OrdinalIgnoreCase) &&
        long.TryParse(context.RecordId, NumberStyles.None,
            CultureInfo.InvariantCulture, out var id) &&
        id > 0 && context.Values.GetValueOrDefault("id_dt") == "0" &&
        context.Values.GetValueOrDefault("id_dl") == "0" &&
        context.Values.GetValueOrDefault("waluta_kod") == "PLN" &&
        context.Values.GetValueOrDefault("a_kraj") == "Polska" &&
        PascalDatabaseHost.Tokens(sql, true).SequenceEqual(
            PascalDatabaseHost.Tokens(
                "SELECT dk_faktury_pr.id, dk_faktury_pr.*, ifnull(dk_faktury_pr.nazwa,'') as nazwa2, " +
                "ifnull(dk_faktury_pr.stawka_vat,'') as stawka_vat2 FROM dk_faktury_pr " +
                "LEFT JOIN dk_faktury ON dk_faktury.id = dk_faktury_pr.id_dokumentu " +
                "WHERE dk_faktury_pr.id_dokumentu=" + id.ToString(CultureInfo.InvariantCulture),
                true),
            StringComparer.OrdinalIgnoreCase);
    public static string Adapt(PascalExecutionContext context, string sql,
        IReadOnlyDictionary<string, string> positionColumns,
        IReadOnlyDictionary<string, string> headerColumns)
    {
        // The SQL is returned unchanged when it is not the recognised query or when the position
        // columns already include id_dl.
        if (!Matches(context, sql) ||
            positionColumns.Keys.Contains("id_dl", StringComparer.OrdinalIgnoreCase))
            return sql;
        // The header table must have an id_dl column for the join to provide it.
        if (!headerColumns.Keys.Contains("id_dl", StringComparer.OrdinalIgnoreCase))
            throw new PascalRuntimeException([new PascalDiagnostic(
                "unsupported_invoice_query",
                "Źródłowa kontrola pozycji wymaga rzeczywistego typu dokumentu w nagłówku faktury.",
                0, 0, null, null, null)],
                null);
        // Finds the first whole-word "FROM dk_faktury_pr", case-insensitively.
        var match = System.Text.RegularExpressions.Regex.Match(
            sql, @"\bFROM\s+dk_faktury_pr\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success)
            throw new PascalRuntimeException([new PascalDiagnostic(
                "unsupported_invoice_query", "Nie rozpoznano źródłowego zapytania pozycji faktury.",
                0, 0, null, null, null)],
                null);
        // The text is inserted just before FROM, extending the SELECT list. "... as stawka_vat2
        // FROM ..." becomes "... as stawka_vat2 , dk_faktury.id_dl AS id_dl FROM ...", which the
        // existing LEFT JOIN supplies.
        return sql.Insert(match.Index, ", dk_faktury.id_dl AS id_dl ");
    }
}
