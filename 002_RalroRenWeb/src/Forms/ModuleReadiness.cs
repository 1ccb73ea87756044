/*
 * Computes and caches a readiness summary for each module: form count, forms whose save hooks
 * analyse as supported, schema table count, schema validity, and up to twelve diagnostics. Get
 * stores the first inspection per exact name. Check confirms the module is listed, invalidates the
 * catalog entry, inspects again and overwrites the cached item. Inspect builds a lifecycle plan
 * for each form using a Pascal runtime chosen by profile. Plans share prepared scripts through one
 * keyed dictionary per inspection.
 */
using System.Collections.Concurrent;
using System.Xml;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Forms;

public sealed class ModuleReadiness
{
    private readonly FormCatalog catalog;
    private readonly PascalRuntime pascal;
    private readonly XmlSchemaPlanner planner;
    /// <summary>
    /// Keys compare ordinally, so names differing only in case are cached separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, ModuleReadinessItem> _results = new(StringComparer.Ordinal);

    public ModuleReadiness(FormCatalog catalog, PascalRuntime pascal, XmlSchemaPlanner planner)
    {
        this.catalog = catalog;
        this.pascal = pascal;
        this.planner = planner;
    }

    public IReadOnlyList<ModuleReadinessItem> All()
        => catalog.Modules().Select(m => Get(m.Name)).ToArray();

    public ModuleReadinessItem Get(string name)
        => _results.GetOrAdd(name, module => Inspect(module, new(StringComparer.OrdinalIgnoreCase)));

    public ModuleReadinessItem Check(string name)
    {
        catalog.RequireProgramModule(name);
        // The exact-case name must also be among the listed modules; otherwise a 404 is thrown
        // before any cache is touched.
        if (!catalog.Modules().Any(module => module.Name.Equals(name, StringComparison.Ordinal)))
        {
            throw new ApiException(404, "unknown_module", "Brakuje definicji modułu w katalogu scalonych XML.", null);
        }
        // Invalidation comes before Inspect so the new item is not built from data the catalog
        // already held for this module.
        catalog.InvalidateModule(name);
        var result = Inspect(name, new(StringComparer.OrdinalIgnoreCase));
        _results[name] = result;
        return result;
    }

    /// <summary>
    /// Snapshots live only for one inspection, so prepared scripts are reused across that module's
    /// forms and never between calls.
    /// </summary>
    private ModuleReadinessItem Inspect(string name, Dictionary<string, PascalPreparedScript> snapshots)
    {
        try
        {
            var forms = catalog.ForModule(name).Select(SourceSetupForms.Constrain).ToArray();
            var schema = planner.Load(name);
            var schemaIssues = schema.Issues.Concat(schema.Tables.SelectMany(table => table.Variants ?? [])
                .SelectMany(variant => variant.Issues)).ToArray();
            var source = catalog.ReadConfig(name);
            var plans = forms.Select(form =>
            {
                // The first matching host wins, in the order invoice, setup, record, then strict.
                var profile = InvoiceFormPascalHost.Supports(form) ? "invoice"
                    : SourceSetupForms.Supports(form) ? "setup"
                    : SourceRecordForms.Supports(form) ? "record" : "strict";
                var engine = profile is "invoice" or "record" ? InvoiceFormPascalHost.CreateRuntime(pascal, null)
                    : profile == "setup" ? SetupFormPascalHost.CreateRuntime(pascal) : pascal;
                return new FormLifecyclePlan(form, source, engine, null, (path, hooks) =>
                {
                    // The key joins profile, absolute path and the deduplicated, sorted,
                    // lowercased hooks with NUL separators. For example, hooks [OnSave, onsave,
                    // Init] and [init, OnSave] both end in "init\0onsave", so they reuse one
                    // prepared script.
                    var key = profile + "\0" + Path.GetFullPath(path) + "\0" + string.Join("\0",
                        hooks.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
                        .Select(hook => hook.ToLowerInvariant()));
                    if (!snapshots.TryGetValue(key, out var prepared)) snapshots[key] = prepared = engine.Prepare(path, hooks);
                    return prepared;
                }, null, null);
            }).ToArray();
            var sourceScripts = plans.Select(plan => new
            {
                plan.Form,
                Analyses = plan.Scripts.Select(s => s.Script.ForHooks("fonsavebefore", "fonsaveafter")).ToArray()
            }).ToArray();
            // Merges schema errors with caption-prefixed hook-analysis and save-preflight
            // messages, then drops duplicates and keeps at most twelve.
            var diagnostics = schemaIssues.Where(i => i.Severity == "error").Select(i => i.Message)
                .Concat(sourceScripts.SelectMany(f => f.Analyses.SelectMany(a => a.Analysis.Diagnostics)
                .Select(d => f.Form.Caption + ": " + d.Message)))
                .Concat(plans.SelectMany(plan => SourceSaveDiagnostics(plan).Select(message => plan.Form.Caption + ": " + message))).Distinct().Take(12).ToArray();
            return new ModuleReadinessItem(name, forms.Length,
                sourceScripts.Count(f => f.Analyses.All(a => a.Analysis.IsSupported)), schema.Tables.Count,
                !schemaIssues.Any(i => i.Severity == "error"), diagnostics)
            {
                LifecycleSupported = plans.Count(plan => plan.Supported),
                SourceSavePreflightSupported = plans.Count(plan => !SourceSaveDiagnostics(plan).Any())
            };
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException or ApiException)
        {
            // Only these exception types become a not-ready item with zero counts and one generic
            // message; any other exception propagates.
            return new ModuleReadinessItem(name, 0, 0, 0, false, ["Nie można wczytać definicji modułu. Sprawdź zestaw scalonych XML."]);
        }
    }

    private static IEnumerable<string> SourceSaveDiagnostics(FormLifecyclePlan plan)
    {
        foreach (var diagnostic in plan.Diagnostics) yield return diagnostic;
        // Unsupported options contribute their diagnostics, except on a native host where the form
        // has a matching non-required field.
        foreach (var option in plan.Options.Where(option => !option.Supported && (!plan.NativeHost || !plan.Form.Fields.Any(field =>
            field.Name.Equals(option.Field, StringComparison.OrdinalIgnoreCase) && !field.Required))))
        {
            foreach (var diagnostic in option.Diagnostics) yield return diagnostic;
        }
        // The fiscal invoice variant always yields a message, so it never counts toward
        // SourceSavePreflightSupported.
        if (plan.Form.Table == "dk_faktury" && plan.Form.Variant == "faktura_fiskalna")
        {
            yield return "Sprzedaż detaliczna wymaga adaptera numeracji i dokumentów fiskalnych; formularz jest tylko do odczytu.";
        }
    }
}
