using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Caches exact source compilation and logic-only hot instantiation.</summary>
/// <remarks>The public singleton is local only. Horizontal web instances do not share these memory entries.</remarks>
public sealed class FormPreparation(FormCatalog catalog, PascalRuntime pascal, ErrorJournal? errors = null)
{
    /// <summary>
    /// A form is cached only while fewer than 48 entries and 48,000,000 estimated bytes are held.
    /// </summary>
    private const int MaximumEntries = 48;
    private const int MaximumBytes = 48_000_000;
    // Data-bound source layouts grow with fields and can legitimately exceed
    // twice the broad editable-layout cap. Keep the memory bound while making
    // the cache effective for their exact raw source text.
    private const int MaximumSourceCharacters = 1_000_000;
    private readonly object _gate = new();
    private readonly Dictionary<string, (PreparedForm Value, int Bytes, long Access)> _entries = new(StringComparer.Ordinal);
    private long _access;
    // New daemon builds cannot change source within the daemon lifetime; the
    // module fingerprint and cheap cache-dependency stamp still guard edits.
    private readonly ConditionalWeakTable<XmlForm, VerifiedKey> _verifiedKeys = new();

    private sealed record VerifiedKey(string Fingerprint, string CacheKey);

    public PreparedForm Prepare(
        XmlForm form,
        IReadOnlyDictionary<string, string>? defaults = null,
        FormLifecyclePlan? verifiedSnapshot = null,
        CancellationToken cancellationToken = default,
        string? parentRelationId = null,
        bool defaultsFromSource = false)
        => Prepare(
            form,
            defaults,
            verifiedSnapshot,
            cancellationToken,
            parentRelationId,
            defaultsFromSource,
            verifiedModuleFingerprint: null);

    internal PreparedForm Prepare(
        XmlForm form,
        string verifiedModuleFingerprint,
        CancellationToken cancellationToken)
        => Prepare(form, defaults: null, verifiedSnapshot: null, cancellationToken, parentRelationId: null,
            defaultsFromSource: false, verifiedModuleFingerprint);

    private PreparedForm Prepare(
        XmlForm form,
        IReadOnlyDictionary<string, string>? defaults,
        FormLifecyclePlan? verifiedSnapshot,
        CancellationToken cancellationToken,
        string? parentRelationId,
        bool defaultsFromSource,
        string? verifiedModuleFingerprint)
    {
        // Cancellation is checked before work, before runtime creation and before caching, so a
        // cancelled request never stores a result.
        cancellationToken.ThrowIfCancellationRequested();
        using var cacheMeasurement = OperationTrace.Measure("form.prepare-plan");
        form = SourceSetupForms.Constrain(form);
        parentRelationId ??= verifiedSnapshot?.ParentRelationId;
        bool buffersLayout = catalog.BuffersFormLayouts && form.BufferWindow;
        // Remembered keys apply only to catalog-backed buffered forms without a parent relation or
        // explicit defaults, the cases whose key depends on the source alone.
        bool rememberVerifiedKey = form.RuntimeSource is null && buffersLayout
            && parentRelationId is null
            && defaults is not { Count: > 0 };

        if (rememberVerifiedKey && _verifiedKeys.TryGetValue(form, out var verified))
        {
            string fingerprint;
            using (OperationTrace.Measure("form.prepare-verify-module"))
            {
                catalog.RequireProgramModule(form.Module);
                fingerprint = verifiedModuleFingerprint ?? catalog.ReadConfigFingerprint(form.Module);
            }
            // The shortcut is taken only when the current fingerprint equals the remembered one
            // and the entry is still cached; otherwise the source is read as usual.
            if (fingerprint == verified.Fingerprint
                && Lookup(verified.CacheKey, verifiedSnapshot, cancellationToken) is { } verifiedCached)
                return verifiedCached;
        }

        XDocument source;
        string? dependencyStamp;
        using (OperationTrace.Measure("form.prepare-source-xml"))
            source = catalog.ReadFormConfig(form, out dependencyStamp);
        if (parentRelationId is not null && !source.Descendants("tables").Elements("table").Any(table =>
            (string?)table.Attribute("name") == form.Table
            && ((string?)table.Attribute("idname") ?? "default") == form.Variant
            && ((string?)table.Attribute("default"))?.Contains("$:relid:", StringComparison.Ordinal) == true))
        {
            // Associated DB array rows must use the child table's own vector,
            // unless a legacy definition deliberately opts into the parent
            // afterpost value with an exact $:relid: copy rule.
            parentRelationId = null;
        }
        // Only source-exact copies may be shared. Parameterized, setup-DB and
        // one-shot runtime forms still compile a fresh object graph per request.
        string? sourceSnapshot = parentRelationId is null && buffersLayout
            && (defaultsFromSource || defaults is null || defaults.Count == 0)
            ? source.ToString(SaveOptions.DisableFormatting) : null;
        // Defaults enter the key only when present, so an empty or null dictionary hashes the same
        // as no defaults.
        string defaultsSnapshot = sourceSnapshot is not null && defaults is { Count: > 0 }
            ? JsonSerializer.Serialize(defaults) : "";
        // No key is formed for shared-ineligible forms or sources over the character cap, and such
        // forms are never cached or looked up.
        string? cacheKey = sourceSnapshot is not null && sourceSnapshot.Length <= MaximumSourceCharacters
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
                form.Module, form.Key, string.Join('\n', form.Scripts), form.AdditionalFieldsVersion,
                JsonSerializer.Serialize(form.Fields), defaultsSnapshot, sourceSnapshot)))) : null;
        // The remembered key is paired with the dependency stamp so a later call can skip reading
        // and hashing the source while that stamp still matches.
        if (dependencyStamp is not null && cacheKey is not null && rememberVerifiedKey)
            _verifiedKeys.AddOrUpdate(form, new VerifiedKey(dependencyStamp, cacheKey));
        if (cacheKey is not null && Lookup(cacheKey, verifiedSnapshot, cancellationToken) is { } cached) return cached;

        cancellationToken.ThrowIfCancellationRequested();
        // Setup forms get their own runtime host, invoice and source-record forms share the
        // invoice host, and all others use the injected runtime.
        PascalRuntime runtime = SourceSetupForms.Supports(form) ? SetupFormPascalHost.CreateRuntime(pascal)
            : InvoiceFormPascalHost.Supports(form) || SourceRecordForms.Supports(form)
            ? InvoiceFormPascalHost.CreateRuntime(pascal, form)
            : pascal;
        // A supplied snapshot is expanded for this form rather than building a plan from scratch.
        FormLifecyclePlan plan = verifiedSnapshot is null
            ? new FormLifecyclePlan(form, source, runtime, defaults, errors, parentRelationId)
            : verifiedSnapshot.ExpandSourceForm(form, source, defaults, parentRelationId);
        var prepared = new PreparedForm(plan, plan.Options);
        cancellationToken.ThrowIfCancellationRequested();
        if (cacheKey is not null)
        {
            lock (_gate)
            {
                // Each entry is costed as two bytes per UTF-16 character of the source and
                // defaults snapshots, e.g. a 400,000-character source is charged 800,000 bytes
                // against the 48,000,000 total.
                _entries[cacheKey] = (prepared, (sourceSnapshot!.Length + defaultsSnapshot.Length) * 2, ++_access);
                // Eviction drops the entry with the lowest access stamp until both the count and
                // byte limits hold, so the entry just inserted stays unless it alone exceeds the
                // byte limit.
                while (_entries.Count > MaximumEntries || _entries.Values.Sum(entry => (long)entry.Bytes) > MaximumBytes)
                    _entries.Remove(_entries.MinBy(entry => entry.Value.Access).Key);
            }
        }
        return prepared;
    }

    private PreparedForm? Lookup(string key, FormLifecyclePlan? verifiedSnapshot, CancellationToken cancellationToken)
    {
        (PreparedForm Value, int Bytes, long Access) entry;
        // The lock covers only the dictionary read; the reload below runs unlocked.
        lock (_gate) if (!_entries.TryGetValue(key, out entry)) return null;
        using var mapMeasurement = OperationTrace.Measure("form.prepare-cache-hit");

        // Cached source documents may already contain #require/#insert directives.
        // Reload only source-backed snapshots; sources without directives are unchanged.
        var current = verifiedSnapshot is not null && entry.Value.Plan.SameScriptSnapshot(verifiedSnapshot)
            ? entry.Value.Plan
            : entry.Value.Plan.ReloadSources();
        cancellationToken.ThrowIfCancellationRequested();
        // A plan that reload returned unchanged keeps the same PreparedForm instance instead of
        // wrapping it again.
        var value = ReferenceEquals(current, entry.Value.Plan) ? entry.Value
            : new PreparedForm(current, current.Options);
        lock (_gate)
        {
            // During an unlocked stat/read another caller may have pruned this
            // generation. Do not resurrect it with a stale numeric limit.
            if (_entries.TryGetValue(key, out var currentEntry) && ReferenceEquals(currentEntry.Value, entry.Value))
                _entries[key] = (value, entry.Bytes, ++_access);
        }
        return value;
    }
}
