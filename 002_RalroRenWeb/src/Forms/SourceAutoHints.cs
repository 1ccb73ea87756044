/*
 * Drives source-defined autohint suggestions for one text field of a form, using host flags and
 * Pascal hook scripts. OpenPrompt records the prompt state in context.HostValues, and ReadPrompt
 * later rebuilds it only while that state still matches the field. Search runs the fonautohint
 * hook and parses its text into at most 100 rows. Select then hides the prompt and passes the
 * chosen row to the fonautohintrunext and fonautohintrun hooks. Prepared callbacks are cached per
 * FormLifecyclePlan, and RequireControl's layout checks guard every prompt read.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public static class SourceAutoHints
{
    /// <summary>
    /// Exactly one field may match by name, visibility, editability, enabled rules and a text
    /// column type, so two qualifying fields with the same name give a count of 2 and return false.
    /// </summary>
    public static bool SupportsField(XmlForm form, string field) =>
        (InvoiceFormPascalHost.Supports(form) || SourceRecordForms.Supports(form)) &&
        form.Fields.Count(candidate => candidate.Name == field && candidate.Visible && !candidate.ReadOnly &&
            candidate.Rules.Enabled && candidate.Type is "varchar" or "text" or "longtext" or "mediumtext") == 1;

    internal static void RequireField(XmlForm form, LegacyFormLayout layout, PascalExecutionContext context, string field)
    {
        if (!SupportsField(form, field))
        {
            throw Unavailable();
        }

        RequireControl(form, layout, context, field);
    }

    internal static void RequireControl(XmlForm form, LegacyFormLayout layout, PascalExecutionContext context, string field)
    {
        // The conditional exists only to throw: any policy, blocking or read-only host flag, or a
        // disabled form or field, ends the request with 403.
        _ = !form.Fields.Any(item => item.Name == field && item.Visible && !item.ReadOnly && item.Rules.Enabled) ||
            context.HostValues.GetValueOrDefault("policy:read-only") == "true" ||
            context.HostValues.ContainsKey("policy:blocked:" + field) ||
            Disabled(context, "field:$form") || Disabled(context, "field:" + field) ||
            context.HostValues.GetValueOrDefault("field:" + field + ":ReadOnly") is "true" or "1"
                ? throw Unavailable()
                : 0;
        var definition = layout.Fields.SingleOrDefault(item => item.Name == field);
        if (definition is null || definition.Hidden || !definition.EditorSupported)
        {
            throw Unavailable();
        }

        // Walks up the panel chain through ParentIdentity, and every ancestor must exist, be
        // visible and not be disabled. The set catches a cycle such as A to B to A, which would
        // otherwise loop forever.
        var panelId = definition.PanelIdentity; var path = new HashSet<string>(StringComparer.Ordinal);
        while (panelId is not null)
        {
            if (!path.Add(panelId))
            {
                throw Unavailable();
            }

            var panel = layout.Panels.SingleOrDefault(item => item.SourceIdentity == panelId);
            if (panel is null || panel.Hidden || Disabled(context, "panel:" + panel.Name))
            {
                throw Unavailable();
            }

            panelId = panel.ParentIdentity;
        }

        // Pages are looked up in both the horizontal sections and the optional vertical sections,
        // and a hidden or disabled page that holds the field blocks it.
        if (definition.PageIdentity is not null &&
            layout.Sections.Concat(layout.Vertical?.Sections ?? Array.Empty<LegacyFormSection>()).SelectMany(section => section.Pages)
                .Any(page => page.SourceIdentity == definition.PageIdentity && (page.Hidden || Disabled(context, "page:" + page.Name))))
        {
            throw Unavailable();
        }

        if (definition.SectionIdentity is not null && layout.Sections.Concat(layout.Vertical?.Sections ?? Array.Empty<LegacyFormSection>())
            .Any(section => section.SourceIdentity == definition.SectionIdentity && (section.Hidden || Disabled(context, "section:" + section.Name))))
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// Only an explicit "false" or "0" for Visible, Enabled or EditorEnabled disables the item, so
    /// absent keys leave it enabled.
    /// </summary>
    private static bool Disabled(PascalExecutionContext context, string prefix) =>
        context.HostValues.GetValueOrDefault(prefix + ":Visible") is "false" or "0" ||
        context.HostValues.GetValueOrDefault(prefix + ":Enabled") is "false" or "0" ||
        context.HostValues.GetValueOrDefault(prefix + ":EditorEnabled") is "false" or "0";

    /// <summary>
    /// Drops scripts whose diagnostics are all missing-source ones, then cuts each remaining script
    /// down to the one hook. The 422 message quotes at most three diagnostics.
    /// </summary>
    private static IReadOnlyList<FormPreparedScript> Scripts(IReadOnlyList<FormPreparedScript> source, string hook, int count, bool required)
    {
        var sliced = source.Where(script => !PascalMissingSource.OnlyMissing(script.Script.Analysis.Diagnostics))
            .Select(script => new FormPreparedScript(script.Name, script.Script.ForHooks(hook))).ToArray();
        var failures = sliced.Where(script => !script.Script.Analysis.IsSupported).SelectMany(script => script.Script.Analysis.Diagnostics).ToArray();
        if (failures.Length > 0)
        {
            throw new ApiException(422, "source_hint_callback", "Nie można przygotować funkcji podpowiedzi " + hook + ". " + string.Join(" ", failures.Take(3).Select(failure => failure.Message)), new PascalRuntimeException(failures));
        }

        var signatures = sliced.SelectMany(script => script.Script.HookSignatures.Values).ToArray();
        // The && binds first: the error fires when a required hook has no signature, or when any
        // signature has the wrong arity or a by-reference or non-string parameter.
        if (required && signatures.Length == 0 || signatures.Any(signature => signature.ArgumentCount != count ||
                    signature.Parameters.Any(parameter => parameter.ByReference || !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase))))
        {
            throw new ApiException(422, "source_hint_callback", "Podpowiedzi wymagają źródłowej funkcji " + hook + " z " + count + " argumentami tekstowymi i obsługiwanymi wywołaniami Pascala.");
        }

        return sliced;
    }

    internal static Callbacks PrepareCallbacks(IReadOnlyList<FormPreparedScript> source)
    {
        // The search hook is required with four arguments. The two selection hooks take three
        // arguments each and are individually optional, but at least one of them must be defined.
        var search = Scripts(source, "fonautohint", 4, true); var extended = Scripts(source, "fonautohintrunext", 3, false); var selected = Scripts(source, "fonautohintrun", 3, false);
        return extended.Concat(selected).Any(script => script.Script.HookSignatures.Count > 0)
            ? new Callbacks(search, extended, selected)
            : throw new ApiException(422, "source_hint_callback", "Brak źródłowej funkcji wyboru fonautohintrun lub fonautohintrunext.");
    }

    /// <summary>
    /// Keyed weakly by plan, so a cached entry goes away with its plan. Lazy in its default mode
    /// prepares once even under concurrent calls and caches a thrown ApiException, so that
    /// exception repeats for the same plan.
    /// </summary>
    private static readonly ConditionalWeakTable<FormLifecyclePlan, Lazy<Callbacks>> Prepared = new();
    private static Callbacks CallbacksFor(FormLifecyclePlan plan) => Prepared.GetValue(plan, key => new Lazy<Callbacks>(() => PrepareCallbacks(key.Scripts))).Value;
    /// <summary>
    /// Forces preparation so a bad hook script fails early with 422 rather than during a search.
    /// </summary>
    internal static void RequireCallbacks(FormLifecyclePlan plan) => CallbacksFor(plan);

    internal static Prompt ReadPrompt(FormLifecyclePlan plan, PascalExecutionContext context, string field)
    {
        RequireField(plan.Form, plan.Layout, context, field);
        // The prompt must be visible and of kind "source", must target this same field and must
        // carry a token written by OpenPrompt. A product prompt or a prompt for another field is
        // rejected with 403.
        if (context.HostValues.GetValueOrDefault("autohint:Visible") != "true" || context.HostValues.GetValueOrDefault("autohint:Kind") != "source" ||
            context.HostValues.GetValueOrDefault("native:autohint:Field") != field || !context.HostValues.TryGetValue("native:autohint:Ticket", out var ticket))
        {
            throw Unavailable();
        }

        return new Prompt(field, context.HostValues.GetValueOrDefault("native:autohint:Table", ""),
            context.HostValues.GetValueOrDefault("native:autohint:Condition", ""),
            ticket);
    }

    internal static void OpenPrompt(PascalExecutionContext context, string table, string field, string condition, bool product)
    {
        // An empty table is accepted. The condition is limited to 20,000 characters and must not
        // contain NUL.
        if (table.Length > 0 && !FormCatalog.ValidIdentifier(table) || condition.Length > 20_000 || condition.Contains('\0'))
        {
            throw new ApiException(422, "source_hint_prompt", "Niepoprawna tabela lub warunek podpowiedzi.");
        }

        context.HostValues["native:autohint:Field"] = field; context.HostValues["native:autohint:Table"] = table; context.HostValues["native:autohint:Condition"] = condition;
        // Each open stores a new 48-character hex token made from 24 random bytes.
        context.HostValues["native:autohint:Ticket"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        context.HostValues["autohint:Kind"] = product ? "product" : "source"; context.HostValues["autohint:Field"] = field; context.HostValues["autohint:Query"] = context.Values.GetValueOrDefault(field, "");
        // NumberStyles.None rejects signs and spaces, so a missing, malformed or long.MaxValue
        // counter restarts at 1. For example, "7" becomes "8".
        context.HostValues["autohint:Sequence"] = (long.TryParse(context.HostValues.GetValueOrDefault("autohint:Sequence"), NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) && sequence is >= 0 and < long.MaxValue ? sequence + 1 : 1).ToString(CultureInfo.InvariantCulture);
        context.HostValues["autohint:Visible"] = "true";
    }

    /// <summary>
    /// Keys are sorted ordinally before serializing, so the SHA-256 hex depends only on the keys
    /// and values, not on insertion order.
    /// </summary>
    internal static string ValuesIdentity(PascalExecutionContext context) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(context.Values.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray())));
    /// <summary>
    /// Returns false only while a visible source prompt is open for this field.
    /// </summary>
    internal static bool ProductContextAvailable(PascalExecutionContext context, string field) =>
        context.HostValues.GetValueOrDefault("autohint:Kind") != "source" || context.HostValues.GetValueOrDefault("native:autohint:Field") != field ||
        context.HostValues.GetValueOrDefault("autohint:Visible") is not ("true" or "1");

    /// <summary>
    /// SourceId is the first cell and Csv is the indexed text sent to fonautohintrunext. Identity
    /// is the JSON array of all cells, and Public carries a random id and the visible cells.
    /// </summary>
    internal sealed record Row(SourceHintChoice Public, string SourceId, string Csv, string Identity);

    internal sealed record Prompt(string Field, string Table, string Condition, string Ticket);

    internal sealed record Callbacks(IReadOnlyList<FormPreparedScript> Search, IReadOnlyList<FormPreparedScript> Extended, IReadOnlyList<FormPreparedScript> Selected);

    internal static IReadOnlyList<Row> Search(FormLifecyclePlan plan, PascalExecutionContext context, Prompt prompt, string query) =>
        Search(CallbacksFor(plan), context, prompt, query);

    internal static IReadOnlyList<Row> Search(Callbacks callbacks, PascalExecutionContext context, Prompt prompt, string query)
    {
        // Search must not change form values. The snapshot is compared after the hook runs, and
        // assignments belong in the selection hooks.
        var before = ValuesIdentity(context);
        List<HookRun> runs = [];
        FormLifecyclePlan.Run(callbacks.Search, "fonautohint", context, runs, [prompt.Table, prompt.Field, query, prompt.Condition]);
        if (ValuesIdentity(context) != before)
        {
            throw new ApiException(422, "source_hint_search_changed", "Funkcja wyszukiwania zmieniła pola formularza. Przenieś przypisania do funkcji wyboru podpowiedzi.");
        }

        List<Row> rows = [];
        // Total hook output across all runs is capped at 2,000,000 characters.
        long rendered = 0;
        foreach (var run in runs)
        {
            rendered += run.Result.Length;
            if (rendered > 2_000_000)
            {
                throw InvalidRows();
            }

            // Rows are split on "!@#" and cells on ';', and each cell is "value" or "value##flag".
            // For example, "12;Name##1;Code##0" gives the values [12, Name, Code].
            foreach (var raw in run.Result.Split("!@#", StringSplitOptions.RemoveEmptyEntries))
            {
                var cells = raw.Split(';').Select(cell => cell.Split("##", 2)).ToArray(); var values = cells.Select(cell => cell[0]).ToArray();
                // Each row needs 2 to 64 cells, and no value may exceed 32,000 characters.
                if (values.Length is < 2 or > 64 || values.Any(cell => cell.Length > 32_000))
                {
                    throw InvalidRows();
                }

                // Rows with an empty first cell or a header id of "ID" are skipped.
                if (values[0].Length == 0 || values[0].Equals("ID", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For the example above, the result is "0=12!@#1=Name!@#2=Code!@#".
                var csv = string.Concat(values.Select((cell, index) => index.ToString(CultureInfo.InvariantCulture) + "=" + cell + "!@#"));
                // The id cell is never public. A cell is hidden when the text before the first '#'
                // of its flag trims to "0", so "Code##0" is hidden and "Name##1" is shown.
                var public_values = cells.Skip(1).Where(cell => cell.Length == 1 || cell[1].Split('#', 2)[0].Trim() != "0")
                    .Select(cell => cell[0]).ToArray();
                // A row with no visible cells is dropped silently rather than failing.
                if (public_values.Length == 0)
                {
                    continue;
                }

                rows.Add(new Row(new SourceHintChoice(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), public_values), values[0], csv, JsonSerializer.Serialize(values)));
                // The 101st accepted row throws, so at most 100 rows are returned.
                if (rows.Count > 100)
                {
                    throw InvalidRows();
                }
            }
        }

        return rows;
    }

    internal static void Select(FormLifecyclePlan plan, PascalExecutionContext context, Prompt prompt, Row row, List<HookRun> runs) =>
        Select(CallbacksFor(plan), context, prompt, row, runs);

    internal static void Select(Callbacks callbacks, PascalExecutionContext context, Prompt prompt, Row row, List<HookRun> runs)
    {
        // Hiding the prompt first means ReadPrompt rejects it afterwards. fonautohintrunext
        // receives the indexed Csv before fonautohintrun receives the id.
        context.HostValues["autohint:Visible"] = "false";
        FormLifecyclePlan.Run(callbacks.Extended, "fonautohintrunext", context, runs, [prompt.Table, prompt.Field, row.Csv]);
        FormLifecyclePlan.Run(callbacks.Selected, "fonautohintrun", context, runs, [prompt.Table, prompt.Field, row.SourceId]);
    }

    /// <summary>
    /// Every availability failure in this flow shares this single 403 response.
    /// </summary>
    internal static ApiException Unavailable() => new(403, "source_hint_unavailable", "Podpowiedzi nie są dostępne dla tego pola w bieżącym formularzu.");
    private static ApiException InvalidRows() => new(422, "source_hint_rows", "Źródłowe podpowiedzi przekroczyły limit lub mają niepoprawny format wierszy.");
}
