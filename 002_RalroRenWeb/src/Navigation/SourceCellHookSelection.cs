/*
 * Turns a comma-separated stylesfields attribute into a case-insensitive set of field names; an
 * absent or blank attribute selects every field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRen.Web.Navigation;

internal readonly struct SourceCellHookSelection
{
    private readonly HashSet<string>? _fields;
    private SourceCellHookSelection(HashSet<string>? fields) => _fields = fields;
    internal static SourceCellHookSelection Read(IReadOnlyDictionary<string, string> attributes)
    {
        // The exact key is tried first, then a case-insensitive scan; if nothing matches, the
        // value is null.
        var value = attributes.TryGetValue("stylesfields", out var direct) ? direct : attributes.FirstOrDefault(pair => pair.Key.Equals("stylesfields", StringComparison.OrdinalIgnoreCase)).Value;
        if (string.IsNullOrWhiteSpace(value)) return default;
        // Strips all whitespace, so " a, b " becomes "a,b"; empty entries, such as the one in
        // "a,,b", stay in the set.
        string cleaned = new string(value.Where(c => c is not (' ' or '\t' or '\n' or '\r')).ToArray());
        if (cleaned.Length == 0) return default;
        return new SourceCellHookSelection(new HashSet<string>(cleaned.Split(','), StringComparer.OrdinalIgnoreCase));
    }
    internal bool Includes(string sourceField) => _fields is null || _fields.Contains(sourceField);
}
