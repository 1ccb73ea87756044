/*
 * Decides whether invoice code may use a named table. Evaluate checks the name, existence, SQL
 * access and license, then confirms that an installed module's config.xml declares the table
 * before it consults legacy restrictions. Registration comes either from a RegistrySnapshot built
 * once by ReadRegistry, which is reused only for the same IConfiguration instance, or from a live
 * scan of the module catalog. The live scan keeps per-configuration hints that map a catalog root
 * and table to the module that last declared it. A later lookup can then read one config.xml
 * before falling back to every module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

/// <summary>Snapshot registered invoice-module catalogs for one evaluation run.</summary>
public static class InvoiceModuleAvailability {
    /// <summary>
    /// Lookups are keyed by the full catalog root path, a newline and the relation name, compared
    /// case-insensitively. The lock lets concurrent evaluations share one instance.
    /// </summary>
    private sealed class RegistryHints {
        private readonly object _gate = new();
        private readonly Dictionary<string, string> _modules =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the module name last recorded for this root and table, or null when none is
        /// known.
        /// </summary>
        internal string? Find(string root, string table) {
            lock (_gate) {
                return _modules.GetValueOrDefault(Path.GetFullPath(root) + "\n" + table);
            }
        }

        internal void Observe(string root, string module, System.Xml.Linq.XDocument document) {
            var rootKey = Path.GetFullPath(root) + "\n";
            var names = Relations(document).Select(element =>
                (string?)element.Attribute("name")).Where(name => name != null &&
                FormCatalog.ValidIdentifier(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            lock (_gate) {
                foreach (var name in names) {
                    // Caps the map at 16384 entries. A new key arriving when the map is full
                    // evicts whichever key the dictionary enumerates first. Overwriting an
                    // existing key never evicts anything.
                    if (_modules.Count >= 16384 && !_modules.ContainsKey(rootKey + name))
                        _modules.Remove(_modules.Keys.First());
                    // When two modules declare the same name, the module observed last wins.
                    _modules[rootKey + name] = module;
                }
            }
        }
    }
    /// <summary>
    /// An immutable registry result bound to the configuration object it was read from. A non-null
    /// incomplete exception means at least one source failed, so absence from the map proves
    /// nothing.
    /// </summary>
    internal sealed class RegistrySnapshot(IConfiguration configuration,
        Dictionary<string, HashSet<string>> tableModules, Exception? incomplete,
        IReadOnlyList<MainTableEntry>? mainTables = null) {
        private readonly IReadOnlyList<MainTableEntry> _mainTables =
            Array.AsReadOnly((mainTables ?? Array.Empty<MainTableEntry>()).ToArray());

        /// <summary>
        /// Uses reference identity, so an equal but separately built configuration does not match.
        /// </summary>
        internal bool Matches(IConfiguration candidate) =>
            ReferenceEquals(configuration, candidate);

        /// <summary>
        /// Refuses to return the list when any source failed, because the list could be missing
        /// entries.
        /// </summary>
        internal IReadOnlyList<MainTableEntry> MainTables(IConfiguration candidate) {
            if (!Matches(candidate)) throw new IOException(
                    "Katalog tabel należy do innej konfiguracji modułów.");
            if (incomplete != null) throw new IOException(
                    "Nie można zwrócić kompletnej listy tabel głównych: katalog modułów zawiera błędy źródeł.",
                    incomplete);
            return _mainTables;
        }

        /// <summary>
        /// A hit is trusted even in an incomplete snapshot. A miss only returns false when every
        /// source was read, and otherwise throws with the first recorded failure as the inner
        /// exception.
        /// </summary>
        internal bool Contains(string table) {
            if (tableModules.ContainsKey(table)) return true;
            if (incomplete != null) throw new IOException(
                "Nie można ustalić rejestracji tabeli w niekompletnym katalogu: " + table + ".",
                incomplete);
            return false;
        }

        /// <summary>
        /// Unlike Contains, this returns false on a miss even when the snapshot is incomplete.
        /// </summary>
        internal bool HasVisibleDeclaration(string table, Func<string, bool> moduleVisible) =>
            tableModules.TryGetValue(table, out var modules) &&
            modules.Any(moduleVisible);
    }

    internal sealed record MainTableEntry(string Module, string Name);
    /// <summary>
    /// Keyed weakly by configuration, so each configuration object gets its own hints and they can
    /// be collected along with it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IConfiguration, RegistryHints>
        Hints = [];
    /// <summary>
    /// Collects table elements under any tables element and view elements under any views element,
    /// at any depth.
    /// </summary>
    private static IEnumerable<System.Xml.Linq.XElement> Relations(System.Xml.Linq.XDocument document) =>
        document.Descendants("tables").Elements("table").Concat(
            document.Descendants("views").Elements("view"));

    /// <summary>
    /// Lets other readers of module documents feed the hints. A blank root records nothing.
    /// </summary>
    internal static void Observe(IConfiguration? configuration, string? root, string module,
        System.Xml.Linq.XDocument document) {
        if (!string.IsNullOrWhiteSpace(root)) Hints.GetValue(
            configuration!, _ => new RegistryHints()).Observe(root, module, document);
    }

    /// <summary>
    /// Builds a snapshot by reading every module's registered relations. Cancellation is checked
    /// before each module and is not caught, so it ends the load.
    /// </summary>
    internal static RegistrySnapshot ReadRegistry(IConfiguration configuration,
        CancellationToken ct = default) {
        using var _ = OperationTrace.Measure("module.registry-session-load");
        var tableModules = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var mainTables = new List<MainTableEntry>();
        Exception? incomplete = null;
        try {
            using var catalog = new FormCatalog(configuration);
            if (string.IsNullOrWhiteSpace(catalog.MergedRoot) ||
                !Directory.Exists(catalog.MergedRoot))
                    throw new IOException("Brak zainstalowanego katalogu modułów.");
            var modules = catalog.Modules();
            // Failures outside the per-module try, such as a missing root or more than 10000
            // modules, still return a snapshot, but it is empty and marked incomplete.
            if (modules.Count > 10000) throw new IOException(
                "Katalog modułów przekracza obsługiwany zakres.");
            using var includeCache = ModuleXmlIncludes.CacheRegistry(catalog.MergedRoot);
            using var validationPass = ModuleXmlIncludes.ValidationPass();
            foreach (var module in modules) {
                ct.ThrowIfCancellationRequested();
                // A failure inside one module keeps only the first error and moves on to the next
                // module. This includes the 100000-entry limits, because they throw inside this
                // try, and any relations that module added before the failure stay in the maps.
                try {
                    var path = Path.Combine(catalog.MergedRoot, module.Name, "config.xml");
                    foreach (var relation in ModuleXmlIncludes.ReadRegisteredRelations(path)) {
                        // Relations with invalid identifiers are skipped silently rather than
                        // marking the snapshot incomplete.
                        if (!FormCatalog.ValidIdentifier(relation.Name)) continue;
                        if (!tableModules.TryGetValue(relation.Name, out var owners)) {
                            if (tableModules.Count >= 100000) throw new IOException(
                                "Rejestr tabel modułów przekracza obsługiwany zakres.");
                            tableModules.Add(relation.Name, owners = new(StringComparer.OrdinalIgnoreCase));
                        }
                        owners.Add(module.Name);
                        if (relation.Main) {
                            if (mainTables.Count >= 100000) throw new IOException(
                                "Katalog tabel głównych przekracza obsługiwany zakres.");
                            mainTables.Add(new(module.Name, relation.Name));
                        }
                    }
                } catch (Exception ex) when (ex is IOException or
                    UnauthorizedAccessException or System.Xml.XmlException or ApiException) {
                    incomplete ??= ex;
                }
            }
        } catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or System.Xml.XmlException or ApiException) {
            incomplete ??= ex;
        }
        return new(configuration, tableModules, incomplete, mainTables);
    }
    /// <summary>
    /// Without a snapshot, every call falls back to the live scan.
    /// </summary>
    public static bool Evaluate(string table, bool tableExists, IConfiguration? configuration,
        LicenseStatus license) => Evaluate(table, tableExists, configuration, license, null);

    internal static bool Evaluate(string table, bool tableExists, IConfiguration? configuration,
        LicenseStatus license, RegistrySnapshot? registry) {
        if (!FormCatalog.ValidIdentifier(table)) throw Unsupported("Niepoprawna nazwa tabeli.");
        // The order matters. A missing table returns false before the null configuration and
        // license checks, so those only throw for tables that exist and pass SQL access.
        if (!tableExists) return false;
        if (!ModuleSqlAccess.Allows(table)) return false;
        if (configuration == null || license == null)
            throw Unsupported("Brak bieżącego katalogu lub licencji.");
        if (!license.CanUse) return false;
        // Catalog read and XML failures from either registry path are rethrown as the
        // unsupported_invoice_host runtime error with the cause attached. Errors built by
        // Unsupported are not in the filter and pass through unchanged.
        try {
            bool registered = registry != null && registry.Matches(configuration)
                ? registry.Contains(table) : RegisteredLive(table, configuration);
            if (!registered) return false;
            // Developer and trial licenses skip the edition range check. For example, trial mode
            // with edition 9 continues, while a regular license with edition 9 throws.
            if (!license.Developer && license.Mode != "trial" &&
                license.Edition is not (>= 0 and <= 5))
                    throw Unsupported("Nieznany oryginalny poziom licencji.");
            return LegacyRestrictions.ForConfiguration(
                configuration, license.Product).Allows("table", table, license);
        } catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or System.Xml.XmlException or ApiException) {
            throw new PascalRuntimeException([new("unsupported_invoice_host",
                "Nie można zweryfikować katalogu lub ograniczeń ModuleExists.", 0, 0)], ex);
        }
    }

    /// <summary>
    /// Returns true as soon as any module declares the table, and returns false only after a scan
    /// with no read failures.
    /// </summary>
    private static bool RegisteredLive(string table, IConfiguration configuration) {
        using var catalog = new FormCatalog(configuration);
        if (string.IsNullOrWhiteSpace(catalog.MergedRoot) ||
            !Directory.Exists(catalog.MergedRoot))
                throw Unsupported("Brak zainstalowanego katalogu modułów.");
        var modules = catalog.Modules();
        if (modules.Count > 10000) throw Unsupported(
            "Katalog modułów przekracza obsługiwany zakres.");
        var registered = false;
        Exception? incomplete = null;
        var hints = Hints.GetValue(configuration, _ => new RegistryHints());
        var candidate = hints.Find(catalog.MergedRoot, table);
        // The hinted module is used only if it is still listed under that exact, case-sensitive
        // name. Otherwise the full scan runs.
        if (candidate != null && modules.Any(module => module.Name == candidate)) {
            try {
                using var _ = OperationTrace.Measure("module.registry-candidate");
                var document = ModuleFiles.ReadXml(Path.Combine(
                    catalog.MergedRoot, candidate, "config.xml"));
                registered = Relations(document).Any(relation => string.Equals(
                    (string?)relation.Attribute("name"), table,
                    StringComparison.OrdinalIgnoreCase));
            } catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or System.Xml.XmlException or ApiException) {
                // A failed candidate read is remembered. Because the scan below uses ??=, this
                // error stays the reported cause.
                incomplete = ex;
            }
        }
        // A stale or missing hint leads to a scan of all modules in catalog order.
        if (!registered) {
            using var _ = OperationTrace.Measure("module.registry-scan");
            foreach (var module in modules) {
                System.Xml.Linq.XDocument document;
                try {
                    document = ModuleFiles.ReadXml(Path.Combine(
                        catalog.MergedRoot, module.Name, "config.xml"));
                } catch (Exception ex) when (ex is IOException or
                    UnauthorizedAccessException or System.Xml.XmlException or ApiException) {
                    incomplete ??= ex;
                    continue;
                }
                // A document that reads without an exception but has no root aborts the whole
                // lookup instead of being skipped.
                if (document.Root == null)
                    throw Unsupported("Niepoprawny dokument modułu.");
                // Every document read during the scan refreshes the hints, including modules that
                // do not declare the table, so later lookups for other tables benefit.
                hints.Observe(catalog.MergedRoot, module.Name, document);
                if (Relations(document).Any(relation => string.Equals(
                    (string?)relation.Attribute("name"), table,
                    StringComparison.OrdinalIgnoreCase))) {
                        registered = true;
                        break;
                }
            }
        }
        // If the table was not found and any module could not be read, the answer is unknown, so
        // this throws an IOException that Evaluate wraps.
        if (!registered) {
            if (incomplete != null) throw new IOException(
                "Nie można ustalić rejestracji tabeli w niekompletnym katalogu: " + table + ".",
                incomplete);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Prefixes the detail with ModuleExists and uses zero for both position values.
    /// </summary>
    private static PascalRuntimeException Unsupported(string detail) => new([
        new("unsupported_invoice_host", "ModuleExists: " + detail, 0, 0)]);
}

public sealed record InvoiceSymbolIdentity(string UserName, string Initials,
    string UserShortcut, string BranchName, string BranchShortcut);

public sealed record InvoiceSymbolSelection(string Field, string Series, string DateField,
    IReadOnlyDictionary<string, string> DuplicateScope) {
    /// <summary>
    /// Defaults to an empty string and can be set only in an initializer inside this assembly.
    /// </summary>
    internal string Suffix { get; init; } = "";
}
