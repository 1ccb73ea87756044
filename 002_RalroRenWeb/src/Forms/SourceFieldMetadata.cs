/*
 * Finds the XML declaration of a table's field and returns the field's attributes as "name=value"
 * lines. The lookup tries the caller's origin module first, then the module last found for that
 * table, then every catalog module, reading each module's config at most once. The found module is
 * cached per table in a map tied to the configuration instance, so the cache lives only as long as
 * that instance. Read failures are collected while the scan continues and are rethrown only if no
 * module declares the table.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

/// <summary>Reads a field's XML attributes from the module that declares its table.
/// The module found for a table is remembered and tried first on the next lookup.</summary>
public static class SourceFieldMetadata
{
    private static readonly ConditionalWeakTable<IConfiguration, Dictionary<string, string>> Hints = [];

    /// <summary>Returns the field's attributes as name=value lines; an empty list when the table has no such field.</summary>
    public static PascalStringList Read(IConfiguration configuration, string table, string field,
        string? origin = null, CancellationToken ct = default)
    {
        if (!FormCatalog.ValidIdentifier(table) || !FormCatalog.ValidIdentifier(field))
        {
            throw PascalDatabaseHost.Failure("GetFieldInfo wymaga nazwy tabeli i pola.");
        }

        // When a Primary callback is set, it is invoked with the table name before any module
        // config is read.
        ModuleSqlAccess.Primary?.Invoke(table);

        using var catalog = new FormCatalog(configuration);
        // The caller's origin and a remembered source module hint are tried
        // first; an exhaustive all-module scan remains the fallback.
        var modules = catalog.Modules();
        var hints = Hints.GetValue(configuration, static _ => new(StringComparer.OrdinalIgnoreCase));
        string? hint;
        lock (hints) { hint = hints.GetValueOrDefault(table); }
        // Nulls are dropped and duplicates removed while order is kept: origin "a", hint "b" and
        // modules [b, c] give [a, b, c].
        var attempted = new[] { origin, hint }.Where(name => name is not null).Concat(
            modules.Select(module => module.Name)).Distinct(StringComparer.Ordinal).ToArray();
        Exception? refreshFailure = null;
        foreach (var module in attempted)
        {
            ct.ThrowIfCancellationRequested();
            // An origin or a cached hint that names no module in the current catalog is skipped.
            if (!modules.Any(candidate => candidate.Name == module)) continue;
            System.Xml.Linq.XDocument document;
            // Only the first read failure is kept as the inner exception, and the scan moves on to
            // the next module.
            try { document = catalog.ReadConfig(module!); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Xml.XmlException or ApiException)
            { refreshFailure ??= exception; continue; }
            var table_ = document.Descendants("tables").Elements("table")
                .FirstOrDefault(node => string.Equals((string?)node.Attribute("name"), table, StringComparison.OrdinalIgnoreCase));
            if (table_ is null) continue;

            // The module is remembered as soon as it declares the table, even if the field turns
            // out to be missing.
            lock (hints)
            {
                // When the cache is full and the table is new, the first key in enumeration order
                // is evicted before the insert.
                if (hints.Count >= 16384 && !hints.ContainsKey(table))
                {
                    hints.Remove(hints.Keys.First());
                }
                hints[table] = module!;
            }
            var result = new PascalStringList();
            // Fields of type "category" are replaced by their panel fields, so nested fields are
            // searched too; the first case-insensitive name match wins.
            var node = table_
                .Elements("field")
                .SelectMany(node => (string?)node.Attribute("type") == "category" ? node.Elements("panel").Elements("field") : [node])
                .FirstOrDefault(node => string.Equals((string?)node.Attribute("name"), field, StringComparison.OrdinalIgnoreCase));
            // A table without the field yields an empty list at once; no other module is tried.
            if (node is null) return result;

            var attributes = node.Attributes().ToArray();
            // More than 1000 attributes, or more than 1,000,000 characters of values, aborts the
            // call instead of building the list.
            if (attributes.Length > 1000 || attributes.Sum(attribute => attribute.Value.Length) > 1_000_000)
                throw PascalDatabaseHost.Failure("GetFieldInfo: metadane pola przekraczają limit.");
            foreach (var attribute in attributes)
            {
                // Each value is trimmed, so value " x " becomes "name=x".
                result.InvokeMember("Add", [attribute.Name.LocalName + "=" + attribute.Value.Trim()]);
            }
            return result;
        }
        // This is reached only when no module declared the table; without any read failure an
        // empty list is returned.
        if (refreshFailure is not null)
        {
            throw new IOException("GetFieldInfo: nie można ustalić źródła tabeli " + table + " w niekompletnym katalogu XML.", refreshFailure);
        }
        return new PascalStringList();
    }
}
