/*
 * Builds an in-memory set of edition-based restriction rules from one or more XML sources chosen
 * by configuration, and answers license queries against it. ForConfiguration seeds implicit
 * modulehidden rules, gets an ordered path list from Sources, parses each document's items and
 * passes them through Add, so a later source replaces an earlier rule with the same key. Allows,
 * AllowsBookmark, Limits and ResolveVariant compare each rule's license text, normalized by
 * Edition, with the license's effective edition. DesktopProgramAssignment separately carries
 * program ids, a one-slot semaphore, a revision counter and callbacks for an operator check and a
 * change scope.
 */
namespace RalroRen.Web.Programs;

using System.Buffers;
using System.Buffers.Binary;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;

public sealed class DesktopProgramAssignment
{
    /// <summary>
    /// Invoked on every read of CanManage, so the answer is never cached.
    /// </summary>
    private readonly Func<bool> _isDeveloperOperator;
    private readonly Func<IDisposable>? _beginProgramChange;

    public DesktopProgramAssignment(int? installerProgramId, Func<bool> isDeveloperOperator,
        Func<IDisposable>? beginProgramChange = null, int? shortcutProgramId = null)
    {
        (_isDeveloperOperator, _beginProgramChange, InstallerProgramId, ShortcutProgramId) =
            (isDeveloperOperator, beginProgramChange, installerProgramId, shortcutProgramId);
    }

    internal int? InstallerProgramId { get; }
    internal int? ShortcutProgramId { get; }
    internal bool CanManage => _isDeveloperOperator();
    /// <summary>
    /// Created with a single slot, so at most one caller holds it at a time until it is released.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);
    internal long Revision { get; set; }
    /// <summary>
    /// Returns null when no change callback was supplied, so callers must accept a null scope.
    /// </summary>
    internal IDisposable? BeginChange() => _beginProgramChange?.Invoke();
}

public sealed record LegacyRestriction(string License, string Type, string Name, int? Limit,
    string Interval, string? Variant, string? Where, string? From, string? To);
public sealed record SourceBookmark(IReadOnlyList<string> Roots, IReadOnlyList<string> Captions);

public sealed class LegacyRestrictions
{
    /// <summary>Load the executable restriction document selected for a numeric installation.</summary>
    /// <param name="configuration">Trusted runtime or Development configuration.</param>
    /// <param name="product">Numeric legacy product identifier.</param>
    /// <exception cref="ProgramCatalogException">No compiled restrictions document is
    /// available for the product.</exception>
    public static LegacyRestrictions ForConfiguration(
        Microsoft.Extensions.Configuration.IConfiguration configuration, int product,
        IEnumerable<string>? implicitHidden = null)
    {
        var restrictions = new LegacyRestrictions();
        // Seeded rules carry license "none", which Edition maps to -2. A modulehidden query for
        // such a name is therefore true unless a module rule for that name exists and allows the
        // license. File items with the same type and name replace them.
        foreach (var module in implicitHidden ?? Array.Empty<string>())
            restrictions.Add(new(
                "none",
                "modulehidden",
                module,
                default,
                "",
                null,
                null,
                null,
                null));
        // Order matters: rules from each later path overwrite matching rules from earlier ones.
        var sources = Sources(configuration, product);
        restrictions.SourcePaths = sources;
        foreach (var source in sources)
        {
        var parsed = ModuleFiles.ReadXml(ProgramCatalog.LocalPath(source));
        var document = parsed.Root ?? throw ProgramCatalog.Invalid("Pusty dokument ograniczeń.");
        var programs = document.Elements("program").ToArray();
        // When the root groups rules in program elements, the one whose id equals the product is
        // used. With no match the whole document is searched, and two matches make SingleOrDefault
        // throw.
        var root = programs.Length == 0
            ? document
            : programs.SingleOrDefault(p => (string?)p.Attribute("id") == product.ToString(
                  System.Globalization.CultureInfo.InvariantCulture)) ?? document;
        var restrictionsElement = root.Name == "restrictions"
            ? root
            : root.Element("restrictions");
        // Text containing "{$" marks an unexpanded template, so the source is refused instead of
        // being read as rules.
        if (restrictionsElement is null || restrictionsElement.Value.Contains(
                "{$", StringComparison.Ordinal))
            throw ProgramCatalog.Invalid("Brak skompilowanych ograniczeń w źródle.");
        foreach (var item in restrictionsElement.Elements("item"))
        {
            // Type, name, license and interval are lowercased, while idname, where, from and to
            // stay verbatim, so From still matches case-sensitively in ResolveVariant.
            var type = ((string?)item.Attribute("type") ?? "").ToLowerInvariant();
            var name = ((string?)item.Attribute("name") ?? "").ToLowerInvariant();
            if (type.Length == 0 || name.Length == 0)
                throw ProgramCatalog.Invalid("Niepoprawna reguła ograniczeń.");
            restrictions.Add(new(
                ((string?)item.Attribute("license") ?? "").ToLowerInvariant(),
                type,
                name,
                int.TryParse((string?)item.Attribute("limit"), out var limit)
                    ? limit : null,
                ((string?)item.Attribute("interval") ?? "").ToLowerInvariant(),
                (string?)item.Attribute("idname"),
                (string?)item.Attribute("where"),
                (string?)item.Attribute("from"),
                (string?)item.Attribute("to")));
        }
        }
        return restrictions;
    }

    public bool Allows(string type, string name, LicenseStatus license)
    {
        // A license that cannot be used denies everything, including modulehidden queries.
        if (!license.CanUse)
            return false;
        var hidden = type.Equals("modulehidden", StringComparison.OrdinalIgnoreCase);
        // With no rule, ordinary types are allowed and modulehidden answers false.
        if (!_rules.TryGetValue(type + ":" + name, out var rule))
            return !hidden;
        var required = Edition(rule.License);
        // Unrecognized license text gives -2. An ordinary rule then denies, and a modulehidden
        // rule answers true unless a module rule for the same name allows the license. That inner
        // call uses type module, so it recurses at most once.
        if (required == -2)
            return hidden
                && (!_rules.ContainsKey("module:" + name)
                    || !Allows("module", name, license));
        var current = OriginalEdition(license);
        // Example: rule license "business" gives 3, so edition 2 is denied and edition 4 allowed.
        // A trial rule (-1) or a trial license skips the comparison and falls back to !hidden.
        return required >= 0 && current != -1 ? current >= required : !hidden;
    }

    /// <summary>
    /// Returns only the table limits matching the license's original edition.
    /// </summary>
    public IReadOnlyList<LegacyRestriction> Limits(string table, LicenseStatus license) =>
        _entries.Where(entry => entry.Type == "tablelimit"
            && entry.Name.Equals(table, StringComparison.OrdinalIgnoreCase)
            && Edition(entry.License) == OriginalEdition(license)).ToArray();

    /// <summary>Applies ancestor-prefixed bookmark restrictions in original traversal order.</summary>
    public bool AllowsBookmark(SourceBookmark? bookmark, LicenseStatus license)
    {
        if (bookmark is null)
            return true;
        // Example: Roots ["Main","Alt"] and Captions ["Sales","Invoices"] check "main:sales" then
        // "alt:sales", then "main:sales:invoices" then "alt:sales:invoices". Only the first root
        // with a rule is judged at each depth, and any denied ancestor denies. Empty captions
        // allow.
        for (var depth = 1; depth <= bookmark.Captions.Count; depth++)
        {
            var suffix = string.Join(':', bookmark.Captions.Take(depth));
            var name = bookmark.Roots.Select(root => (root + ":" + suffix).ToLowerInvariant())
                .FirstOrDefault(name => _rules.ContainsKey("bookmark:" + name));
            if (name is not null && !Allows("bookmark", name, license))
                return false;
        }
        return true;
    }

    public string ResolveVariant(string table, string variant, LicenseStatus license)
    {
        if (!license.CanUse)
            return variant;
        // Add keeps one change_idname entry per table, edition and From, so the first match is the
        // one from the latest source.
        var rule = _entries.FirstOrDefault(entry => entry.Type == "change_idname"
            && entry.Name.Equals(table, StringComparison.OrdinalIgnoreCase)
            && Edition(entry.License) == OriginalEdition(license)
            && entry.From == variant);
        if (rule is null)
            return variant;
        // The target is validated only when a rule matches; an invalid To throws instead of
        // returning an unusable variant.
        if (!FormCatalog.ValidIdentifier(rule.To ?? ""))
            throw ProgramCatalog.Invalid("Niepoprawny docelowy wariant change_idname.");
        return rule.To!;
    }

    /// <summary>
    /// Edition of the license used when matching tablelimit and change_idname rules.
    /// </summary>
    public static int OriginalEdition(LicenseStatus license) => license.EffectiveEdition;

    /// <summary>
    /// Normalize known restriction edition spellings; unknown text yields -2.
    /// </summary>
    public static int Edition(string value) => value.ToLowerInvariant() switch
    {
        "trial" => -1,
        "free" => 0,
        "start" or "standard" => 1,
        "profesional" or "proffesional" or "professional" or "proffessional"
            or "profesjonalny" or "pro" => 2,
        "business" or "bussines" or "biznes" or "busines"
            or "bussiness" => 3,
        "maks" or "max" or "enterprise" => 4,
        "ultra" => 5,
        _ => -2
    };

    private void Add(LegacyRestriction rule)
    {
        // The check runs before any removal, so adding a replacing rule also fails once 10,000
        // entries are held.
        if (_entries.Count >= 10_000)
            throw ProgramCatalog.Invalid("Zbyt wiele ograniczeń programu.");
        if (rule.Type == "change_idname")
            _entries.RemoveAll(existing => existing.Type == rule.Type
                && existing.Name == rule.Name
                && Edition(existing.License) == Edition(rule.License)
                && existing.From == rule.From);
        // Table limits and variant changes can coexist per table, so only other types are
        // collapsed into a single rule per type and name, with the dictionary holding the latest.
        if (rule.Type is not ("tablelimit" or "change_idname"))
        {
            _entries.RemoveAll(existing => existing.Type == rule.Type
                && existing.Name == rule.Name);
            _rules[rule.Type + ":" + rule.Name] = rule;
        }
        _entries.Add(rule);
    }

    /// <summary>Select the release XML set without granting it authority.</summary>
    private static IReadOnlyList<string> Sources(
        Microsoft.Extensions.Configuration.IConfiguration configuration, int product)
    {
        var single = configuration["LegacyRestrictionsPath"];
        var multiple = configuration.GetSection("LegacyRestrictionsSources").GetChildren().ToArray();
        // A single path excludes the list form; configuring both throws rather than picking one.
        if (!string.IsNullOrWhiteSpace(single))
        {
            if (multiple.Length != 0)
                throw ProgramCatalog.Invalid("Skonfigurowano dwa niezależne źródła ograniczeń.");
            return new[] { single };
        }
        var root = ProgramCatalog.ResolveData(configuration);
        if (root is not null)
        {
            var global = Path.Combine(root, "restrictions.xml");
            // The global file is mandatory whenever a data directory resolves, even if a
            // product-specific file exists.
            if (!ModuleFiles.Exists(global))
                throw ProgramCatalog.Invalid(
                    "Brak globalnych ograniczeń w katalogu data.",
                    new("LegacyProgramDataPath", root, Directory.Exists(root),
                        new[] { global, Path.ChangeExtension(global, ".mtl") },
                        "Dostarcz globalny restrictions.xml lub restrictions.mtl z właściwej wersji modułów do wskazanego katalogu. Jeśli zasoby są przechowywane osobno, ustaw LegacyProgramDataPath na ich katalog data. Plik w podkatalogu produktu nie zastępuje globalnych ograniczeń.",
                        product));
            var product_path = Path.Combine(root,
                product.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "restrictions.xml");
            ProgramCatalog.EnsureLocalTree(root, product_path);
            // Global comes first so the product file's rules override it.
            return ModuleFiles.Exists(product_path) ? new[] { global, product_path } : new[] { global };
        }
        // The explicit list must hold between 1 and 16 entries.
        if (multiple.Length is > 16 or 0)
            throw ProgramCatalog.Invalid("Brak jawnych źródeł ograniczeń programu.");
        var paths = new List<string>();
        for (var index = 0; index < multiple.Length; index++)
        {
            // Keys must be exactly "0" to count-1. Keys "0" and "2" give a count of 2, so index 1
            // is missing and the load throws.
            var item = multiple.SingleOrDefault(item => item.Key == index.ToString(
                System.Globalization.CultureInfo.InvariantCulture))?.Value;
            if (string.IsNullOrWhiteSpace(item))
                throw ProgramCatalog.Invalid("Niejednoznaczna kolejność ograniczeń programu.");
            paths.Add(item);
        }
        return paths;
    }

    /// <summary>
    /// Holds the latest rule per "type:name" key, matched case-insensitively, for Allows and
    /// AllowsBookmark.
    /// </summary>
    private readonly Dictionary<string, LegacyRestriction> _rules = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every kept rule in load order, including all table limits and variant changes.
    /// </summary>
    private readonly List<LegacyRestriction> _entries = new();

    /// <summary>
    /// Returns a copy, so callers cannot change the stored rules.
    /// </summary>
    public IReadOnlyList<LegacyRestriction> Entries => _entries.ToArray();
    public int Count => _entries.Count;
    public IReadOnlyList<string> SourcePaths { get; private set; } = Array.Empty<string>();
}
