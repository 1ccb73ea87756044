/*
 * Parses and validates a JSON field list and a JSON settings object into an immutable plan for
 * collecting several photos against rows of one table. It also turns submitted control values into
 * typed column values. Read checks the target table and input sizes, builds each field with its
 * editor and select options, and applies defaults to the settings. Every JSON object passes
 * through Object, which rejects unknown or repeated keys. BindValues runs ReadControls first, so
 * undeclared, hidden or disabled inputs are refused before any form field is looked up. Every rule
 * failure raises a 422 validation ApiException.
 */
using System.Text.Json;

namespace RalroRen.Web.Forms;

/// <summary>Validated source multi-photo collector.</summary>
internal sealed record SourcePhotoPlan(
    string Table,
    int MaximumSize,
    bool AutoCamera,
    bool Update,
    string? RecordId,
    string Destination,
    string Output,
    IReadOnlyList<SourcePhotoField> Fields,
    IReadOnlyList<string> Methods)
{
    /// <summary>Reads the current row's fields, settings and optional aggregate methods.</summary>
    internal static SourcePhotoPlan Read(string expectedTable, string target, string fields, string settings)
    {
        // The target must equal expectedTable ignoring case, and the raw strings are length-capped
        // before any parsing work is done.
        if (!expectedTable.Equals(target, StringComparison.OrdinalIgnoreCase) ||
            fields.Length > 32768 || settings.Length > 8192)
            throw Invalid("Kolektor musi wskazywać tabelę bieżącego widoku i poprawną definicję pól.");

        // The catch converts JSON parse and access failures into a 422 with its own error code,
        // separate from the rule errors built by Invalid.
        try
        {
            using JsonDocument fieldDocument = JsonDocument.Parse(fields);
            using JsonDocument settingsDocument = JsonDocument.Parse(settings);
            // The settings root must be an object restricted to these keys. Every key is optional
            // and gets its default further down.
            Dictionary<string, JsonElement> setting = Object(settingsDocument.RootElement, "ustawienia",
                "autocamera", "max_size", "update", "record_id", "type", "output", "methods");
            if (fieldDocument.RootElement.ValueKind != JsonValueKind.Array ||
                fieldDocument.RootElement.GetArrayLength() > 32)
                throw Invalid("Kolektor wymaga tablicy do 32 pól.");

            // Names are deduplicated ignoring case, so "Name" and "name" in one list are rejected
            // as a repeat.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            List<SourcePhotoField> declared = [];
            foreach (JsonElement item in fieldDocument.RootElement.EnumerateArray())
            {
                Dictionary<string, JsonElement> source = Object(item, "pole",
                    "name", "caption", "type", "mtype", "default", "visible", "enabled",
                    "update_where", "options");
                string name = Scalar(source, "name"), caption = Scalar(source, "caption", name);
                string mtype = Scalar(source, "mtype");
                // When type is absent, it copies mtype only for int, double, date, datetime or
                // editbox, and otherwise falls back to varchar. For example, mtype "checkbox"
                // gives type varchar, while mtype "int" gives type int.
                string type = Scalar(source, "type", mtype is "int" or "double" or "date" or "datetime" or "editbox"
                    ? mtype : "varchar");
                // Without mtype, the editor equals the type, so a field declaring only type "date"
                // gets editor "date".
                string editor = Scalar(source, "mtype", type), fallback = Scalar(source, "default");
                // An editor differing from the type must be one of the four widget kinds. For
                // example, an explicit type "varchar" with mtype "date" is rejected.
                if (!FormCatalog.ValidIdentifier(name) || !seen.Add(name) ||
                    caption.Length > 300 || fallback.Length > 8192 ||
                    type is not ("varchar" or "editbox" or "text" or "date" or "int" or "double" or "datetime") ||
                    (editor != type &&
                     editor is not ("scanbarcode" or "checkbox" or "editbox" or "select")))
                    throw Invalid("Niepoprawne lub powtórzone pole kolektora: " + name + ".");
                // Returns an empty list for non-select fields, so ReadControls only compares
                // select values against options.
                IReadOnlyList<FormOption> options = ReadChoices(source, editor, name);
                // The visible, enabled and update_where flags each default to true when absent.
                declared.Add(new SourcePhotoField(name, caption, type, editor, fallback,
                    Flag(source, "visible", true), Flag(source, "enabled", true),
                    Flag(source, "update_where", true)) { Options = options });
            }

            List<string> methods = [];
            if (setting.TryGetValue("methods", out JsonElement methodsElement))
            {
                // Methods are optional. When given, there can be at most 16, and each must be a
                // valid identifier that is unique ignoring case.
                if (methodsElement.ValueKind != JsonValueKind.Array || methodsElement.GetArrayLength() > 16)
                    throw Invalid("Ustawienie methods wymaga tablicy do 16 nazw.");
                foreach (JsonElement methodElement in methodsElement.EnumerateArray())
                {
                    if (methodElement.ValueKind != JsonValueKind.String ||
                        methodElement.GetString() is not { } method ||
                        !FormCatalog.ValidIdentifier(method) ||
                        methods.Contains(method, StringComparer.OrdinalIgnoreCase))
                        throw Invalid("Niepoprawna lub powtórzona metoda kolektora.");
                    methods.Add(method);
                }
            }

            // max_size defaults to 1600. record_id defaults to empty, meaning no fixed record.
            string maximum = Scalar(setting, "max_size", "1600"), id = Scalar(setting, "record_id");
            bool update = Flag(setting, "update"), camera = Flag(setting, "autocamera");
            string destination = Scalar(setting, "type", "gallery"), output = Scalar(setting, "output");
            // NumberStyles.None allows digits only, with no sign or whitespace. record_id is
            // accepted only with update on, and only in canonical positive form: "007" parses to 7
            // but fails the round-trip comparison. Destination must be empty, gallery or
            // attachment; output must be empty or pdf.
            if (!int.TryParse(maximum, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int max) ||
                max is < 1 or > 8192 ||
                (id.Length > 0 && (!update ||
                    !long.TryParse(id, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out long numericId) ||
                    numericId <= 0 ||
                    id != numericId.ToString(System.Globalization.CultureInfo.InvariantCulture))) ||
                destination is not ("" or "gallery" or "attachment") ||
                output is not ("" or "pdf"))
                throw Invalid("Niepoprawny rozmiar, rekord lub miejsce zapisu zdjęć.");

            // An empty record id is stored as null and an empty destination becomes "gallery", so
            // an explicit empty type still yields gallery.
            return new SourcePhotoPlan(expectedTable, max, camera, update,
                id.Length == 0 ? null : id, destination.Length == 0 ? "gallery" : destination, output,
                declared.ToArray(), methods.ToArray());
        }
        catch (JsonException exception)
        {
            // IsValidation marks this as a client input error, like the errors built by Invalid.
            throw new RalroRen.Web.Database.ApiException(422, "source_photo_collector_json",
                "Niepoprawny JSON pól lub ustawień w cloudmultiaddphotorecord.", exception)
            { IsValidation = true };
        }
    }

    /// <summary>Applies only declared editable source fields; hidden fields retain current values.</summary>
    internal Dictionary<string, string> ReadControls(
        IReadOnlyDictionary<string, string> submitted,
        IReadOnlyDictionary<string, string>? owned = null)
    {
        // Each submitted key must name an editable declared field exactly. The comparison here is
        // ordinal, so case differences are rejected.
        if (submitted.Keys.Any(name => !Fields.Any(field => field.Name == name && field.Editable)))
            throw Invalid("Przesłano pole spoza bieżącego kolektora albo pole ukryte lub wyłączone.");
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        foreach (SourcePhotoField field in Fields)
        {
            // Editable fields take the submitted value or their default. Non-editable fields
            // ignore the client and take the owned value when present, otherwise the default.
            string value = field.Editable
                ? submitted.GetValueOrDefault(field.Name, field.Default)
                : owned?.GetValueOrDefault(field.Name, field.Default) ?? field.Default;
            // The same 8192-character cap and NUL ban apply to every value, whether it came from
            // the client, the owned row or a default.
            if (value is null || value.Length > 8192 || value.Contains('\0'))
                throw Invalid("Niepoprawna wartość pola: " + field.Caption + ".");
            // A select value must equal one option exactly. This includes a default, so a select
            // with an empty default and no empty option fails unless a value is submitted.
            if (field.Editor == "select" &&
                !field.Options.Any(option => option.Value == value))
                throw Invalid("Wybierz dostępną opcję pola: " + field.Caption + ".");
            result.Add(field.Name, value);
        }
        return result;
    }

    /// <summary>
    /// Binds every declared source field to a persisted, writable field of the
    /// form; when updating without a record id, declared matching fields form
    /// the key of the row.
    /// </summary>
    internal SourcePhotoValues BindValues(XmlForm form, IReadOnlyDictionary<string, string> submitted,
        IReadOnlyDictionary<string, string>? owned = null)
    {
        // The table name is compared ordinally here, unlike the case-insensitive check in Read.
        if (form.Table != Table) throw Invalid("Formularz nie należy do bieżącego kolektora.");
        Dictionary<string, string> controls = ReadControls(submitted, owned);
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object?> match = new(StringComparer.OrdinalIgnoreCase);
        foreach (SourcePhotoField declared in Fields)
        {
            string value = controls[declared.Name];
            // Fields of type editbox are checked by ReadControls but never bound to a form field
            // or stored.
            if (declared.Type == "editbox") continue;
            // SingleOrDefault throws if two persisted form fields share this name.
            FormField? field = form.Fields.SingleOrDefault(item => item.Name == declared.Name && item.Persist);
            // Editable fields must be visible on the form unless they are selects. The id and
            // row_status columns, and fields SourcePrivateFields.Expose refuses, can never be
            // bound.
            if (field is null || field.ReadOnly || !field.Rules.Enabled ||
                (declared.Editable && !field.Visible && declared.Editor != "select") ||
                field.Name is "id" or "row_status" || !SourcePrivateFields.Expose(form, field.Name) ||
                !CompatibleType(declared, field.Type))
                throw Invalid("Brak zapisywalnego pola XML zgodnego z kolektorem: " + declared.Name + ".");
            // Empty values still require a writable form field but are left out of both values and
            // match.
            if (value.Length == 0) continue;
            // NumberStyles.Integer allows a leading sign and surrounding whitespace. The value
            // must fit in a long.
            if (declared.Type == "int" && !long.TryParse(value,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                throw Invalid("Wpisz liczbę całkowitą w polu: " + declared.Caption + ".");
            // Normalization and temporal conversion happen before the length and validation rules,
            // so those rules see the final stored string.
            value = SourceFieldRules.NormalizeValue(field, value);
            if (field.Type is "date" or "datetime")
                value = FormLifecyclePlan.NativeTemporalValue(field, value);
            if (field.Rules.MaxLength is { } maximum && value.Length > maximum ||
                !SourceFieldRules.Valid(field.Rules.Validation, value))
                throw Invalid("Wartość narusza regułę pola XML: " + field.Caption + ".");
            // Storage supplies the typed key value. For non-Unix date fields it is replaced below
            // by a DateTime.
            object? parsed = SourceFieldRules.Storage(field, value);
            if (field.Type is "date" or "datetime" && !SourceTemporalFields.UnixMask(field))
            {
                // Date fields accept only yyyy-MM-dd. Datetime fields also accept the same pattern
                // with HH:mm:ss.
                if (!DateTime.TryParseExact(value, field.Type == "date"
                        ? ["yyyy-MM-dd"] : ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"],
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime storedDate))
                    throw Invalid("Niepoprawna data w polu kolektora: " + field.Caption + ".");
                parsed = storedDate;
            }
            values.Add(field.Name, value);
            // Key values are collected only for an update without a fixed record id.
            if (Update && RecordId is null && declared.Match)
                match.Add(field.Name, parsed);
        }
        return new SourcePhotoValues(values, match);
    }

    /// <summary>
    /// Maps a declared type to the physical types it may bind to. A varchar select with options "1"
    /// and "2" may bind to an int column, but one with option "a" may not.
    /// </summary>
    private static bool CompatibleType(SourcePhotoField source, string physical) => source.Type switch
    {
        "varchar" or "text" => physical is "varchar" or "text" or "char" or "mediumtext" or "longtext" ||
            (source.Editor == "select" &&
             physical is "int" or "integer" or "smallint" or "bigint" or "tinyint" &&
             source.Options.All(option => long.TryParse(option.Value,
                 System.Globalization.NumberStyles.AllowLeadingSign,
                 System.Globalization.CultureInfo.InvariantCulture, out _))),
        "int" => physical is "int" or "integer" or "tinyint" or "boolean" or "decimal" or "numeric" or
            "smallint" or "checkbox" or "currency" or "bigint" or "double" or "bool" or "float",
        "double" => physical is "double" or "float" or "decimal" or "numeric" or "currency",
        "date" or "datetime" => physical is "date" or "datetime",
        _ => false
    };

    /// <summary>
    /// Options are allowed only for selects, and a select must have between 1 and 200 of them.
    /// </summary>
    private static IReadOnlyList<FormOption> ReadChoices(Dictionary<string, JsonElement> field, string editor,
        string name)
    {
        if (editor != "select" && !field.ContainsKey("options"))
            return Array.Empty<FormOption>();
        if (editor != "select" ||
            !field.TryGetValue("options", out JsonElement element) ||
            element.ValueKind != JsonValueKind.Array ||
            element.GetArrayLength() is < 1 or > 200)
            throw Invalid("Niepoprawny słownik pola kolektora: " + name + ".");

        // ToArray runs the projection at once, so duplicate or bad options fail during Read rather
        // than later.
        HashSet<string> values = new(StringComparer.Ordinal);
        return element.EnumerateArray().Select(option =>
        {
            Dictionary<string, JsonElement> source = Object(option, "opcja pola", "value", "caption");
            string value = Scalar(source, "value"), caption = Scalar(source, "caption", value);
            // The value key must be present. Caption falls back to the value, and values must be
            // unique by exact comparison.
            if (!source.ContainsKey("value") || value.Length > 256 || caption.Length > 300 ||
                value.Contains('\0') || !values.Add(value))
                throw Invalid("Niepoprawna lub powtórzona opcja pola: " + name + ".");
            return new FormOption(value, caption);
        }).ToArray();
    }

    /// <summary>
    /// Keys are matched ordinally. A key repeated in the JSON fails TryAdd and is rejected just
    /// like an unknown key.
    /// </summary>
    private static Dictionary<string, JsonElement> Object(JsonElement element, string subject,
        params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw Invalid("Niepoprawna definicja kolektora: " + subject + ".");
        Dictionary<string, JsonElement> result = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
            if (!allowed.Contains(property.Name, StringComparer.Ordinal) ||
                !result.TryAdd(property.Name, property.Value))
                throw Invalid("Nieobsługiwane lub powtórzone ustawienie kolektora: " + property.Name + ".");
        return result;
    }

    private static string Scalar(Dictionary<string, JsonElement> source, string name,
        string fallback = "")
    {
        if (!source.TryGetValue(name, out JsonElement value)) return fallback;
        // Arrays, objects and null are rejected. ToString gives a string's content, a number's raw
        // JSON text, and True or False for booleans.
        if (value.ValueKind is not JsonValueKind.String and not JsonValueKind.Number
            and not JsonValueKind.True and not JsonValueKind.False)
            throw Invalid("Niepoprawna wartość ustawienia kolektora: " + name + ".");
        return value.ToString();
    }

    /// <summary>
    /// Accepts 1, 0, true or false in any letter case, whether written as a JSON string, number or
    /// boolean. Anything else, such as "yes", is rejected.
    /// </summary>
    private static bool Flag(Dictionary<string, JsonElement> source, string name, bool fallback = false) =>
        Scalar(source, name, fallback ? "true" : "false").ToLowerInvariant() switch
        {
            "1" or "true" => true,
            "0" or "false" => false,
            _ => throw Invalid("Niepoprawna flaga kolektora: " + name + ".")
        };

    /// <summary>
    /// Every rule violation in this type reports status 422 with the same error code.
    /// </summary>
    internal static RalroRen.Web.Database.ApiException Invalid(string message) => new(422, "source_photo_collector",
        message)
    { IsValidation = true };
}
