/*
 * Holds the field policy for two setup forms: the company record (`dk_company`) and the CEIDG
 * update option (`dk_variables`). Any other form passes through every method unchanged. The policy
 * fixes which fields a user may edit and which are shown. It tightens the form definition and
 * checks the target row, the user's input and the values left by the source script. It also
 * decides which fields are saved, filters the values sent out and marks host controls.
 * `RememberCompanyRegistryChanges` must run before `ValidateSourceChanges` and `Persist`. It
 * records registry-filled company fields in `HostValues`, and those protected fields are then
 * accepted only while they still hold the remembered value.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed record SetupFlashFrame(int OffsetMs, string Color);

public static class SourceSetupForms
{
    /// <summary>
    /// `ValidateRow` accepts a CEIDG row only when its `nazwa` equals this name.
    /// </summary>
    public const string CeidgVariable = "aktualizuj_z_ceidg_wydruk";
    /// <summary>
    /// Fields a user may edit on the company form, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> CompanyFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "nazwa", "skrot", "nip", "regon", "ulica", "numer_budynku", "kod_pocztowy", "miejscowosc",
        "gmina", "poczta", "telefon", "komorka", "fax", "email", "www", "domyslne_konto", "typ_obliczen_sprzedaz",
        "typ_obliczen_zakup", "logo", "papier_firmowy", "doc_padding_top", "doc_padding_bottom"
    };
    /// <summary>
    /// These fields are not editable, yet `Persist` saves them when the script changed them.
    /// `ValidateSourceChanges` allows only narrow changes to them.
    /// </summary>
    private static readonly HashSet<string> CompanySourceFields = new(StringComparer.OrdinalIgnoreCase)
        { "imie", "nazwisko", "cron_faktury", "cron_raty_ubez" };
    /// <summary>
    /// Company fields that may arrive from a registry lookup. Only `kraj` is also exposed, and none
    /// of them is editable.
    /// </summary>
    private static readonly string[] CompanyRegistryFields =
        ["imie", "nazwisko", "numer_lokalu", "wojewodztwo", "powiat", "kraj"];

    internal static void RememberCompanyRegistryChanges(
        XmlForm form,
        PascalExecutionContext context,
        IReadOnlyDictionary<string, string> previous)
    {
        if (!IsCompany(form))
            return;
        foreach (var field in CompanyRegistryFields)
        {
            // A field missing from `previous` compares as null, so any value present for it is
            // remembered.
            if (context.Values.TryGetValue(field, out var value) && value != previous.GetValueOrDefault(field))
                context.HostValues["company:registry:" + field] = value;
        }
    }

    /// <summary>
    /// A remembered value counts only while the current value still equals it; any later change
    /// makes the field protected again.
    /// </summary>
    private static bool IsCompanyRegistryValue(
        XmlForm form,
        PascalExecutionContext context,
        string name)
        => IsCompany(form)
            && context.HostValues.TryGetValue("company:registry:" + name, out var registry)
            && context.Values.GetValueOrDefault(name) == registry;

    /// <summary>
    /// All four properties must match, so a form with the same table but another variant or module
    /// is not treated as the company form.
    /// </summary>
    public static bool IsCompany(XmlForm form) =>
        form.Module == "00_system" && form.Table == "dk_company" && form.Variant == "default"
        && form.Key == "dk_company:default";

    public static bool IsCeidg(XmlForm form) =>
        form.Module == "00_system" && form.Table == "dk_variables" && form.Variant == "default"
        && form.Key == "dk_variables:default";

    public static bool Supports(XmlForm form) => IsCompany(form) || IsCeidg(form);

    /// <summary>
    /// On the CEIDG form only `wartosc` is editable, and on every other form nothing is.
    /// </summary>
    public static bool Editable(XmlForm form, string name) =>
        IsCompany(form) ? CompanyFields.Contains(name)
        : IsCeidg(form) && name.Equals("wartosc", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Beyond the editable fields, the company form also shows `kraj`, and the CEIDG form shows
    /// `nazwa` and `opis`.
    /// </summary>
    public static bool Expose(XmlForm form, string name) =>
        Editable(form, name)
        || IsCompany(form) && name.Equals("kraj", StringComparison.OrdinalIgnoreCase)
        || IsCeidg(form) && (name.Equals("nazwa", StringComparison.OrdinalIgnoreCase) || name.Equals("opis", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// `ReadOnly` is combined with OR and `Visible` with AND, so this can lock or hide a field but
    /// never unlock or reveal one.
    /// </summary>
    public static XmlForm Constrain(XmlForm form) => !Supports(form) ? form : form with
    {
        Fields = form.Fields.Select(field => field with
        {
            ReadOnly = field.ReadOnly || !Editable(form, field.Name),
            Visible = field.Visible && Expose(form, field.Name)
        }).ToArray()
    };

    /// <summary>
    /// A field gets the native editor only when it is editable and every condition on it is either
    /// a visibility attribute with a literal true/false or a known navigation condition. Its editor
    /// must also be one of the listed kinds. For example, `typ_obliczen_sprzedaz` with editor
    /// "select" qualifies.
    /// </summary>
    public static bool NativeEditor(XmlForm form, LegacyFormLayoutField field)
        => Editable(form, field.Name)
            && field.Conditions.All(condition =>
                condition.Attribute is "visible" or "show" or "forcevisible"
                    ? condition.Value is "true" or "false"
                    : NavigationConditions.Known(new NavigationCondition(condition.Attribute, condition.Value)))
            && (field.Editor is "postcode" or "city" or "post"
                || field.Editor == "select" && field.Name.ToLowerInvariant() is "typ_obliczen_sprzedaz" or "typ_obliczen_zakup"
                || IsCompany(form) && field.Name.Equals("domyslne_konto", StringComparison.OrdinalIgnoreCase)
                    && field.Editor is "varchar" or "selectedit"
                || IsCeidg(form) && field.Name.Equals("wartosc", StringComparison.OrdinalIgnoreCase) && field.Editor == "selectedit");

    public static void ApplyChoiceList(XmlForm form, PascalExecutionContext context, string name, string value)
    {
        // Only the exact list "%list%tak|nie" on the CEIDG `wartosc` field is accepted.
        if (!IsCeidg(form) || !name.Equals("wartosc", StringComparison.OrdinalIgnoreCase)
            || value != "%list%tak|nie")
            throw new ApiException(422, "setup_list_scope", "Lista nie należy do źródłowej opcji CEIDG.");
        // The host key uses the field name as the form spells it, and "wartosc" if the form has no
        // such field.
        var field = form.Fields.SingleOrDefault(f => f.Name.Equals("wartosc", StringComparison.OrdinalIgnoreCase))?.Name ?? "wartosc";
        context.HostValues["field:" + field + ":Items"] = JsonSerializer.Serialize(new[] { "tak", "nie" });
    }

    public static void ValidateRow(XmlForm form, string id, IReadOnlyDictionary<string, string>? stored)
        => ValidateRow(form, id, stored, null);

    internal static void ValidateRow(XmlForm form, string id,
        IReadOnlyDictionary<string, string>? stored, SourceCompanyCreation? creation)
    {
        if (!Supports(form))
            return;
        // With a creation, the row check is left entirely to it.
        if (creation is not null)
        {
            creation.RequireRow(form, id, stored);
            return;
        }
        // The id must be a positive integer and the stored row must exist. On the company form the
        // id must be 1.
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            || parsed <= 0 || stored is null || (IsCompany(form) && parsed != 1))
            throw new ApiException(422, "setup_record_scope", "Konfiguracja wymaga istniejącego, właściwego rekordu źródłowego.");
        // The CEIDG row must be the named option, must be active (`row_status` empty or "0"), and
        // must hold one of the four yes/no spellings.
        if (IsCeidg(form) && (stored.GetValueOrDefault("nazwa") != CeidgVariable
            || (!string.IsNullOrEmpty(stored.GetValueOrDefault("row_status")) && stored["row_status"] != "0")
            || stored.GetValueOrDefault("wartosc") is not ("true" or "false" or "tak" or "nie")))
            throw new ApiException(422, "setup_variable_scope",
                "Ten adapter zapisuje tylko aktywną opcję aktualizacji CEIDG typu tak/nie.");
    }

    public static void ValidateInput(XmlForm form, IReadOnlyDictionary<string, string> values)
    {
        if (!Supports(form))
            return;
        foreach (var pair in values)
        {
            // The lowercased key is used for the pattern checks below, while `Editable` compares
            // without regard to case.
            var key = pair.Key.ToLowerInvariant();
            if (!Editable(form, pair.Key))
                throw new ApiException(422, "setup_field_scope",
                    "Pole nie należy do dostępnej konfiguracji: " + pair.Key);
            if (IsCeidg(form) && pair.Value is not ("tak" or "nie" or "true" or "false"))
                throw new ApiException(422, "setup_boolean", "Wybierz tak albo nie dla aktualizacji CEIDG.");
            // Calculation type accepts only "0" or "1".
            if (key is "typ_obliczen_sprzedaz" or "typ_obliczen_zakup" && pair.Value is not ("0" or "1"))
                throw new ApiException(422, "setup_calculation",
                    "Wybierz obliczenia od NETTO albo od BRUTTO.");
            // Company `logo` and `papier_firmowy` may hold up to 2,000,000 characters; every other
            // value is limited to 2000. A null value counts as length 0.
            var imageField = IsCompany(form) && key is "logo" or "papier_firmowy";
            if ((pair.Value?.Length ?? 0) > (imageField ? 2_000_000 : 2000))
                throw new ApiException(422, "setup_field_size",
                    "Wartość pola konfiguracji jest zbyt długa.");
        }
    }

    public static void ValidateSourceChanges(
        XmlForm form,
        IReadOnlyDictionary<string, string>? stored,
        PascalExecutionContext context)
    {
        if (!Supports(form))
            return;
        // Only saved fields that the user cannot edit are checked. The script's value is compared
        // with the stored row, or with the creation's initial values when no row exists.
        foreach (var field in form.Fields.Where(field => field.Persist && !Editable(form, field.Name)))
        {
            var source = context.Values.GetValueOrDefault(field.Name, "");
            var current = stored is not null
                ? stored.GetValueOrDefault(field.Name) ?? ""
                : SourceCompanyCreation.Get(context)?.InitialValues?.GetValueOrDefault(field.Name) ?? "";
            // An empty stored value becomes "0" for no-selection and radio fields; for example,
            // stored "" and script "0" count as unchanged.
            if (current.Length == 0)
                current = FormLifecyclePlan.NativeNoSelectionField(form, field) || field.Editor == "radio" ? "0" : current;
            if (source == current)
                continue;
            // Clearing company `imie` or `nazwisko` to empty is allowed.
            var clearedCompanyName = IsCompany(form)
                && field.Name.ToLowerInvariant() is "imie" or "nazwisko"
                && source == "";
            // Resetting `cron_faktury` or `cron_raty_ubez` to "0" is allowed only when
            // `native:serialType` parses as 0, 1 or 2.
            var cleansedCompanySerial = IsCompany(form)
                && field.Name.ToLowerInvariant() is "cron_faktury" or "cron_raty_ubez"
                && source == "0" && int.TryParse(
                    context.HostValues.GetValueOrDefault("native:serialType"), out var serial)
                && serial >= 0 && serial < 3;
            // Any other change to a protected field must be a remembered registry value, or the
            // write is refused and the field is named in the error.
            if (!clearedCompanyName && !cleansedCompanySerial
                && !IsCompanyRegistryValue(form, context, field.Name))
                throw new ApiException(422, "setup_source_scope",
                    "Źródłowy skrypt wymaga zapisu chronionego pola: " + field.Name);
        }
        // After the script runs, `wartosc` must be the literal "true" or "false"; "tak" and "nie"
        // are not accepted here, unlike in input.
        if (IsCeidg(form) && context.Values.GetValueOrDefault("wartosc") is not ("true" or "false"))
            throw new ApiException(422, "setup_boolean",
                "Źródłowy zapis nie pozostawił poprawnej wartości logicznej CEIDG.");
    }

    public static bool Persist(XmlForm form, FormField field,
        IReadOnlyDictionary<string, string>? stored, PascalExecutionContext context)
    {
        // When creating a company with no stored row, every field except `id` is saved.
        if (stored is null && SourceCompanyCreation.Get(context) is not null
            && !field.Name.Equals("id", StringComparison.OrdinalIgnoreCase))
            return true;
        if (Editable(form, field.Name))
            return true;
        // Company source fields and remembered registry values are saved only when they differ
        // from the stored value, which counts as "" when there is no row.
        if (IsCompany(form) && CompanySourceFields.Contains(field.Name)
            || IsCompanyRegistryValue(form, context, field.Name))
        {
            var candidate = context.Values.GetValueOrDefault(field.Name, "");
            var previous = stored?.GetValueOrDefault(field.Name) ?? "";
            return candidate != previous;
        }
        return false;
    }

    public static Dictionary<string, string> PublicValues(
        XmlForm form,
        Dictionary<string, string> values)
    {
        if (!Supports(form))
            return values;
        // Unsupported forms get back the same dictionary. Supported ones get a new,
        // case-insensitive copy that holds only exposed keys.
        var result = values
            .Where(pair => Expose(form, pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // Stored true/false are shown as tak/nie; any other value passes through unchanged.
        if (IsCeidg(form) && result.TryGetValue("wartosc", out var value))
            result["wartosc"] = value == "true" ? "tak" : value == "false" ? "nie" : value;
        return result;
    }

    public static void ProtectControls(XmlForm form, PascalExecutionContext context)
    {
        if (!Supports(form))
            return;
        // Each field the user cannot edit is blocked and made read-only, and it is hidden as well
        // when it is not exposed.
        foreach (var field in form.Fields.Where(field => !Editable(form, field.Name)))
        {
            context.HostValues["policy:blocked:" + field.Name] = "true";
            context.HostValues["field:" + field.Name + ":ReadOnly"] = "true";
            if (!Expose(form, field.Name))
                context.HostValues["field:" + field.Name + ":Visible"] = "false";
        }
    }
}
