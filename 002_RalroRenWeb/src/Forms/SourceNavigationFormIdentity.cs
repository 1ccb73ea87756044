/*
 * Resolves which table and column identify the record a navigation item opens as a form, checks
 * and copies the navigation origin, and stores a binding in a Pascal execution context's
 * HostValues. Read builds the identity from the item's filter attributes, and Freeze bounds and
 * copies the origin. Bind writes the serialized binding and native keys, and Get reads the binding
 * back through a per-context cache. RequireInput and RequireValue reject changes to the bound
 * column for non-draft bindings, while SourceId, ParentValue and ClickId use the stored native id
 * in place of the physical record id.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

sealed record SourceNavigationFormIdentity(string Table, string Column, bool ExplicitTarget) {
    internal const string Policy = "policy:navigation-form-identity";
    internal const string NativeKey = "native:form:identity";
    const string NativeClickKey = "native:form:click-identity";
    /// <summary>
    /// ConditionalWeakTable ties each cache entry to its context, so the entry can be collected
    /// along with the context.
    /// </summary>
    static readonly ConditionalWeakTable<PascalExecutionContext, CachedBinding> Bindings = new();
    /// <summary>
    /// Accepts "column" or "table.column" and captures only the column, so any table prefix is
    /// dropped; "orders.code" yields "code".
    /// </summary>
    static readonly Regex Field = new(@"\A(?:[A-Za-z_][A-Za-z0-9_]*\.)?(?<column>[A-Za-z_][A-Za-z0-9_]*)\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// tableedit overrides item.Table and fieldid defaults to "id". A null or invalid table, or a
    /// field that fails the pattern, throws a 422 error naming the item caption.
    /// </summary>
    internal static SourceNavigationFormIdentity Read(NavigationItem item) {
        var explicitTarget = item.FilterAttributes.GetValueOrDefault("tableedit", "").Trim();
        var table = explicitTarget.Length == 0 ? item.Table : explicitTarget;
        var field = item.FilterAttributes.GetValueOrDefault("fieldid", "id").Trim();
        var match = Field.Match(field);
        if (!FormCatalog.ValidIdentifier(table ?? "") || !match.Success)
            throw Bad("Otwieranie formularza wymaga tableedit=tabela i fieldid=pole albo tabela.pole. Lista: "
                + item.Caption + ".");
        return new(table, match.Groups["column"].Value, explicitTarget.Length != 0);
    }

    /// <summary>
    /// Identity is required when the target is explicit, when the column is not "id" (compared
    /// case-insensitively), or when the source projection carries a native identity.
    /// </summary>
    internal bool Required(NavigationItem item) => ExplicitTarget
        || !Column.Equals("id", StringComparison.OrdinalIgnoreCase)
        || item.SourceProjection?.NativeIdentity != null;

    /// <summary>
    /// A null origin stays null; otherwise the result is a size-checked copy.
    /// </summary>
    internal static FormNavigationOrigin Freeze(FormNavigationOrigin origin) {
        if (origin == null) return null;
        if (string.IsNullOrEmpty(origin.Menu) || string.IsNullOrEmpty(origin.Item) || origin.Menu.Length>200 || origin.Item.Length>200)
            throw Bad("Podaj menu i pozycję źródłowego formularza.");
        var selected=origin.SelectedIds;
        // "*" skips the checks; any other selection must be at most 10,000 characters and split
        // into at most 500 non-empty parts, each a valid physical id.
        if(selected!=null && selected!="*" && (selected.Length>10_000 ||
            selected.Split(';',StringSplitOptions.RemoveEmptyEntries) is var parts &&
            (parts.Length>500 || parts.Any(id=>!SourceListRow.ValidPhysical(id)))))
            throw Bad("Wybór formularza wymaga do 500 dodatnich identyfikatorów rekordów.");
        var exact=origin.SourceRow;
        // The result is not kept; SourceRow is rebuilt from PhysicalId and NativeId below.
        if(exact!=null)SourceListRow.Copy([exact],[exact.PhysicalId],1);
        var rows=origin.SourceRows;
        // Null rows are rejected first because the lambda on the next line dereferences each row.
        if(rows!=null && rows.Any(row=>row==null)) throw Bad("Wybór formularza zawiera pustą pozycję.");
        if(rows!=null) rows=SourceListRow.Copy(rows,rows.Select(x=>x.PhysicalId).Distinct(StringComparer.Ordinal).ToArray(),500);
        if(origin.Panels?.Count>100 || origin.Panels?.Any(p=>p.Key.Length>200 || p.Value==null
            || p.Value.Selected?.Count>500
            || p.Value.Selected?.Any(v=>v==null || v.Length>8192)==true
            || p.Value.From?.Length>8192 || p.Value.To?.Length>8192)==true)
            throw Bad("Filtry źródłowego formularza przekraczają limit.");
        // Summing in long avoids int overflow; keys, bounds and selected values together may total
        // at most 8,000,000 characters.
        if(origin.Panels?.Sum(p=>(long)p.Key.Length+(p.Value.From?.Length??0)+
            (p.Value.To?.Length??0)+(p.Value.Selected?.Sum(v=>(long)v.Length)??0))>8_000_000)
            throw Bad("Filtry źródłowego formularza przekraczają limit pamięci.");
        // Each Selected list is copied into a new array inside a new dictionary, so later edits to
        // the caller's collections do not reach the frozen origin.
        var panels=origin.Panels?.ToDictionary(p=>p.Key,p=>p.Value with {Selected=p.Value.Selected?.ToArray()},StringComparer.Ordinal);
        return origin with {
            SourceRow=exact==null?null:new SourceListRow(exact.PhysicalId,exact.NativeId),
            SourceRows=rows,Panels=panels
        };
    }

    internal static void Bind(PascalExecutionContext context, SourceNavigationFormBinding binding) {
        if (binding == null) return;
        context.HostValues[Policy] = JsonSerializer.Serialize(binding);
        // Draft bindings skip the native key and the read-only flag, leaving the key column
        // editable.
        if (!binding.Draft) {
            context.HostValues[NativeKey] = binding.Row.NativeId;
            context.HostValues["field:" + binding.Plan.Column + ":ReadOnly"] = "true";
            // The click identity is set only for rows that already existed, not for created ones.
            if (!binding.Created) context.HostValues[NativeClickKey] = binding.Row.NativeId;
        }
        // Written for drafts too; duplicate native ids are dropped, keeping first-seen order.
        context.HostValues["native:list:Ids"] = string.Join(';',
            binding.Selection.Select(row => row.NativeId).Distinct(StringComparer.Ordinal));
    }

    internal static SourceNavigationFormBinding Get(PascalExecutionContext context) {
        if (!context.HostValues.TryGetValue(Policy, out var text)) return null;
        var cached = Bindings.GetValue(context, _ => new CachedBinding());
        // Compares string instances, not contents: text stored again by Bind is parsed anew even
        // when equal.
        if (!ReferenceEquals(cached.Text, text)) {
            cached.Value = JsonSerializer.Deserialize<SourceNavigationFormBinding>(text)
                ?? throw Bad("Brakuje powiązania źródłowego formularza.");
            cached.Text = text;
        }
        return cached.Value;
    }

    internal static void RequireInput(PascalExecutionContext context,
        IReadOnlyDictionary<string, string> values) {
        var binding = Get(context);
        if (binding == null || binding.Draft) return;
        // Fails only when the bound column, matched case-insensitively, arrives with a value
        // different from the context's current one; resending the same value passes.
        if (values.Any(pair => pair.Key.Equals(binding.Plan.Column, StringComparison.OrdinalIgnoreCase)
            && pair.Value != context.Values.GetValueOrDefault(pair.Key)))
            throw new ApiException(422, "form_native_key_readonly",
                "Klucz powiązania formularza nie może być zmieniany podczas edycji. Pole: "
                + binding.Plan.Column + ".");
    }

    internal static void RequireValue(PascalExecutionContext context,
        SourceNavigationFormBinding binding) {
        if (binding.Draft) return;
        // Runs after the script; a missing column passes, but any value other than the native id
        // fails.
        if (context.Values.TryGetValue(binding.Plan.Column, out var value) && value != binding.Row.NativeId)
            throw new ApiException(422, "form_native_key_readonly",
                "Skrypt zmienił klucz powiązania formularza: " + binding.Plan.Column
                + ". Zmian nie zapisano.");
    }

    internal static string Numeric(string value) {
        // NumberStyles.None rejects signs and spaces, and the round-trip rejects leading zeros:
        // "007" parses to 7, "7" differs from "007", so it throws; "0" fails the positive check.
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            || number <= 0 || number.ToString(CultureInfo.InvariantCulture) != value)
            throw Bad("Źródłowy klucz formularza musi wskazywać istniejący rekord przez dodatni identyfikator liczbowy. Wartość fieldid nie jest takim kluczem.");
        return value;
    }

    /// <summary>
    /// Only the context's own record id is mapped to the native id; other ids pass through
    /// unchanged.
    /// </summary>
    internal static string SourceId(string physicalId, PascalExecutionContext context)
        => context != null && context.RecordId == physicalId
            && context.HostValues.TryGetValue(NativeKey, out var value) ? value : physicalId;

    /// <summary>
    /// Yields null for a new record ("0") or when the native key equals the record id.
    /// </summary>
    internal static string ParentValue(PascalExecutionContext context)
        => context != null && context.RecordId != "0"
            && context.HostValues.TryGetValue(NativeKey, out var value)
            && value != context.RecordId ? value : null;

    internal static void BindParentValue(PascalExecutionContext list, PascalExecutionContext parent) {
        var value = ParentValue(parent);
        // Removing the key keeps a value bound from an earlier parent from persisting.
        if (value == null) list.HostValues.Remove(NativeKey);
        else list.HostValues[NativeKey] = value;
    }

    internal static string ClickId(PascalExecutionContext context)
        => context.HostValues.TryGetValue(NativeClickKey, out var key) ? key
            : SourceId(context.HostValues["native:clickId"], context);

    internal static ApiException Bad(string message) => new(422, "form_native_identity", message);

    /// <summary>
    /// Pairs the last JSON string read with its deserialized binding.
    /// </summary>
    sealed class CachedBinding {
        internal string Text;
        internal SourceNavigationFormBinding Value;
    }
}
