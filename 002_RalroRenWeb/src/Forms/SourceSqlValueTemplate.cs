/*
 * Turns event SQL with placeholder tokens into SQL text plus an ordered list of parameters. Bind
 * scans the text one character at a time. A quoted literal is decoded, and if it contains tokens
 * it is replaced by a single parameter holding the expanded text. Backtick spans are copied
 * verbatim and may not contain tokens. Tokens outside literals become the raw record id, NULL, or
 * bound numeric values. The local functions bind and dynamic share the parameters list, so the
 * names @g5xml0, @g5xml1 and so on follow order of appearance. Stray $, @, #now# and <% markers
 * raise a 422 failure.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

public sealed record SourceSqlBoundCommand(string Sql, IReadOnlyList<(string Name, object Value)> Parameters);
internal static class SourceSqlValueTemplate
{
    /// <summary>
    /// Token forms: :name: or $:name: (dotted names allowed), plus %idu% and %idod%.
    /// </summary>
    private const string TokenPattern = @"\$?:[A-Za-z_][A-Za-z0-9_.]*:|%idu%|%idod%";
    private static readonly Regex Token = new(TokenPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// \G anchors the match at the requested index, so a token must begin exactly at the scanned
    /// character.
    /// </summary>
    private static readonly Regex TokenAt = new(@"\G(?:" + TokenPattern + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex UnsupportedToken = new(@"\$|#now#|<%", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts forms such as "-1.5e3" and ".5"; "1,5" or "0x10" fail.
    /// </summary>
    private static readonly Regex Number = new(@"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\z", RegexOptions.CultureInvariant);

    internal static SourceSqlBoundCommand Bind(string source, IReadOnlySet<string> fields, string id, PascalExecutionContext? context, bool inspect = false, bool unpersistedOwnerIsNull = false, IReadOnlySet<string>? nullableNumericFields = null, long? privateDraftRelation = null, IReadOnlyDictionary<string, object> emptyNumericValues = null)
    {
        if (source.Length > 200_000) throw Failure("Zdarzenie XML przekracza limit SQL.");
        if (!inspect) id = SourceNavigationFormIdentity.SourceId(id, context);
        // A private draft relation is allowed only for a new record (id and RecordId both "0")
        // whose DraftRelationId equals the draft, and only within -2147483647 to -1000001.
        if (privateDraftRelation is { } draft && (inspect || id != "0" || context?.RecordId != "0" || context.DraftRelationId != draft || draft >= -1000000 || draft < -2147483647)) throw Failure("Prywatny kontekst zapytania nie odpowiada nowemu formularzowi.");
        var parameters = new List<(string Name, object Value)>();
        string bind(object value)
        {
            // Limits binding to 2000 parameters.
            if (parameters.Count >= 2000) throw Failure("Zdarzenie XML przekracza limit parametrów.");
            var name = "@g5xml" + parameters.Count.ToString(CultureInfo.InvariantCulture); parameters.Add((name, value)); return name;
        }
        string dynamic(string token)
        {
            // Normalizes the token, so "$:Form.Id:" becomes "form.id", while "%idu%" keeps its
            // percent signs.
            var name = token.TrimStart('$', ':').TrimEnd(':').ToLowerInvariant();
            // While a draft relation is active, it replaces id, form.id and relid.
            if (privateDraftRelation is { } draft && name is "id" or "form.id" or "relid") return draft.ToString(CultureInfo.InvariantCulture);
            if (name is "id" or "form.id") return id;
            if (name == "relid") return RelationId(id, context, inspect);
            // In inspect mode, identity tokens yield the placeholder "1". Otherwise the user id
            // must parse to at least 1, and the branch id to at least 0, with a missing branch
            // read as "0".
            if (name is "%idu%" or "login_id" or "%idod%" or "oddzial_id")
            {
                if (inspect) return "1";
                var identity = context?.LoginIdentity ?? throw Failure("Zdarzenie XML wymaga zalogowanej tożsamości.");
                var value = name is "%idu%" or "login_id" ? identity.UserId : identity.BranchId ?? "0";
                if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < (name is "%idu%" or "login_id" ? 1 : 0)) throw Failure("Zdarzenie XML wymaga bieżącej tożsamości użytkownika/oddziału.");
                return number.ToString(CultureInfo.InvariantCulture);
            }
            // Any other name must be a known form field, and its current value must be present
            // unless inspecting.
            if (!fields.Contains(name)) throw Failure("Dynamiczny token zdarzenia XML nie wskazuje obsługiwanego pola formularza: " + name + ".");
            if (inspect) return "1";
            if (context is null || !context.Values.TryGetValue(name, out var field)) throw Failure("Brakuje bieżącej wartości pola zdarzenia XML: " + name + ".");
            if (field.Length > 500000) throw Failure("Wartość pola zdarzenia XML przekracza limit.");
            return field;
        }
        // Expands every token inside a literal's decoded text.
        string printable(string text) => Token.Replace(text, match => dynamic(match.Value));
        var output = new StringBuilder(source.Length);
        for (int index = 0; index < source.Length;)
        {
            char character = source[index];
            if (character is '"' or '\'')
            {
                int start = index++; var literal = new StringBuilder(); bool closed = false;
                // Decodes backslash escapes and doubled quotes, so 'it''s' yields it's. \% and \_
                // keep their backslash so LIKE escapes survive.
                while (index < source.Length) { character = source[index++]; if (character == '\\' && index < source.Length) { char control = source[index++]; literal.Append(control switch { '0' => '\0', 'b' => '\b', 'n' => '\n', 'r' => '\r', 't' => '\t', 'Z' => (char)26, _ => control }); if (control is '%' or '_') literal.Insert(literal.Length - 1, '\\'); continue; } if (character == source[start]) { if (index < source.Length && source[index] == character) { literal.Append(character); index++; continue; } closed = true; break; } literal.Append(character); }
                if (!closed) throw Failure("Niedomknięty literał zdarzenia XML.");
                var text = literal.ToString();
                // Once valid tokens are removed, any $, #now# or <% left in the literal is
                // unsupported.
                if (UnsupportedToken.IsMatch(Token.Replace(text, ""))) throw Failure("Nieobsługiwany dynamiczny token zdarzenia XML.");
                // For an unsaved owner, a literal that is exactly an id or relid token binds
                // DBNull.
                if (unpersistedOwnerIsNull && privateDraftRelation is null && id == "0" && Regex.IsMatch(text, @"\A\$?:(?:id|form\.id|relid):\z", RegexOptions.IgnoreCase)) output.Append(bind(DBNull.Value));
                else output.Append(Token.IsMatch(text) ? bind(printable(text)) : source[start..index]);
            }
            else if (character == '`')
            {
                int end = source.IndexOf('`', index + 1);
                // A backtick span may not hold a token and is copied unexpanded.
                if (end < 0 || Token.IsMatch(source[index..(end + 1)])) throw Failure("Dynamiczna nazwa obiektu SQL nie jest dozwolona.");
                output.Append(source, index, end - index + 1); index = end + 1;
            }
            else
            {
                // Only $, % or : can start a token.
                var resolved = character is '$' or '%' or ':' ? TokenAt.Match(source, index) : Match.Empty;
                if (resolved.Success && resolved.Index == index)
                {
                    var name = resolved.Value.TrimStart('$', ':').TrimEnd(':');
                    // Outside literals, id and form.id are written inline rather than bound; for
                    // an unsaved owner, they and relid become NULL.
                    if (unpersistedOwnerIsNull && privateDraftRelation is null && id == "0" && (name.Equals("id", StringComparison.OrdinalIgnoreCase) || name.Equals("form.id", StringComparison.OrdinalIgnoreCase) || name.Equals("relid", StringComparison.OrdinalIgnoreCase))) output.Append("NULL");
                    else if (name.Equals("id", StringComparison.OrdinalIgnoreCase) || name.Equals("form.id", StringComparison.OrdinalIgnoreCase)) output.Append(dynamic(resolved.Value));
                    else
                    {
                        var value = dynamic(resolved.Value);
                        // An empty value for a field listed as nullable numeric binds DBNull, or
                        // the configured empty value if one is given.
                        if (value.Length == 0 && nullableNumericFields is not null && nullableNumericFields.Contains(name)) { output.Append(bind(DBNull.Value)); index += resolved.Length; continue; }
                        if (value.Length == 0 && emptyNumericValues is not null && emptyNumericValues.TryGetValue(name, out var empty)) { output.Append(bind(empty)); index += resolved.Length; continue; }
                        // Any other value must match Number and be at most 128 characters long.
                        if (value.Length > 128 || !Number.IsMatch(value)) throw Failure("Token poza literałem SQL wymaga jawnej liczby: " + name + ".");
                        output.Append(bind(value));
                    }
                    index += resolved.Length;
                }
                else { if (character is '@' or '$' || source.AsSpan(index).StartsWith("#now#", StringComparison.OrdinalIgnoreCase) || source.AsSpan(index).StartsWith("<%", StringComparison.Ordinal)) throw Failure("Nieobsługiwany dynamiczny token zdarzenia XML."); output.Append(character); index++; }
            }
        }
        return new(output.ToString(), parameters.AsReadOnly());
    }

    /// <summary>
    /// A positive record id is returned as-is. A new record (0) maps to the negated user id, so
    /// user 42 gives "-42".
    /// </summary>
    internal static string RelationId(string id, PascalExecutionContext? context, bool inspect = false)
    {
        if (inspect) return "1";
        id = SourceNavigationFormIdentity.SourceId(id, context);
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var record) || record < 0) throw Failure("Niepoprawna tożsamość rekordu tokenu relid.");
        if (record > 0) return record.ToString(CultureInfo.InvariantCulture);
        if (!long.TryParse(context?.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var user) || user <= 0) throw Failure("Token relid nowego rekordu wymaga zalogowanej tożsamości.");
        return "-" + user.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// All template errors share the 422 code "source_xml_event_unsupported".
    /// </summary>
    private static ApiException Failure(string message) => new(422, "source_xml_event_unsupported", message);
}
