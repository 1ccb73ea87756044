/*
 * Models Pascal arrays for the interpreter. TryShape parses a type text into a Shape holding the
 * element type, the bounds of each dimension and the cell count. A PascalArray keeps all its cells
 * in one flat object array sized from that Shape. Read and Write turn multi-dimensional indexes
 * into one offset through a single row-major mapping. Only dynamic arrays of the form "array of T"
 * can be resized, and a resize replaces both the storage and the Shape. LegacyPascalPaths
 * separately splits path strings at the last '\', '/' or ':'.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Pascal;

public static class LegacyPascalPaths
{
    /// <summary>
    /// With no separator the index is -1, so FileName returns the whole path and FilePath returns
    /// an empty string.
    /// </summary>
    public static string FileName(string path) => path[(path.LastIndexOfAny(new[] { '\\', '/', ':' }) + 1)..];

    public static string FilePath(string path) => path[..(path.LastIndexOfAny(new[] { '\\', '/', ':' }) + 1)];

    public static string FileDirectory(string path)
    {
        var length = path.LastIndexOfAny(new[] { '\\', '/', ':' }) + 1;
        // Drops the trailing separator unless a drive colon comes right before it: "C:\dir\a.txt"
        // gives "C:\dir", but "C:\a.txt" keeps "C:\".
        if (length > 1 && path[length - 1] is '/' or '\\' && path[length - 2] != ':') --length;
        return path[..length];
    }
}

internal sealed class PascalArray
{
    private object[] _values;

    internal sealed record Shape(string ElementType, (int First, int Last)[] Bounds, int Length, bool Dynamic = false);

    internal static bool TryShape(string type, out Shape? shape)
    {
        shape = null;
        if (!type.StartsWith("array", StringComparison.OrdinalIgnoreCase)) return false;
        var dynamic = Regex.Match(type, @"\Aarray\s+of\s+(?<type>[a-z_][a-z0-9_]*)\z", RegexOptions.IgnoreCase);
        if (dynamic.Success)
        {
            // Dynamic arrays start empty. Bounds (0, -1) make every index fail until Resize gives
            // the array a length.
            shape = new(dynamic.Groups["type"].Value.ToLowerInvariant(), new[] { (0, -1) }, 0, true);
            return true;
        }
        var match = Regex.Match(type,
            @"\Aarray\s*\[\s*(?<bounds>-?\s*\d+\s*\.\.\s*-?\s*\d+(?:\s*,\s*-?\s*\d+\s*\.\.\s*-?\s*\d+)*)\s*\]\s*of\s+(?<type>[a-z_][a-z0-9_]*)\z",
            RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        var bounds = new List<(int, int)>();
        long length = 1;
        foreach (var raw in match.Groups["bounds"].Value.Split(','))
        {
            var parts = Regex.Split(raw, @"\s*\.\.\s*");
            // Rejects bounds that overflow int, reversed ranges, any single dimension over 65,536
            // cells and a ninth dimension.
            if (!int.TryParse(Regex.Replace(parts[0], @"\s", ""), System.Globalization.CultureInfo.InvariantCulture, out var first)
                || !int.TryParse(Regex.Replace(parts[1], @"\s", ""), System.Globalization.CultureInfo.InvariantCulture, out var last)
                || last < first || (long)last - first + 1 > 65_536 || bounds.Count >= 8) return false;
            // The product is kept in a long so the 65,536 cap is checked before int overflow. For
            // example, "array[1..3, 0..4] of integer" gives 3 * 5 = 15 cells.
            length *= (long)last - first + 1;
            if (length > 65_536) return false;
            bounds.Add((first, last));
        }
        shape = new(match.Groups["type"].Value.ToLowerInvariant(), bounds.ToArray(), (int)length);
        return true;
    }

    internal Shape Type { get; private set; }
    internal PascalArray(Shape type, Func<string, object> initial)
    {
        Type = type;
        // Calls initial once per cell, so no two cells share one created value.
        _values = Enumerable.Range(0, type.Length).Select(_ => initial(type.ElementType)).ToArray();
    }

    private PascalArray(Shape type, object[] values)
    {
        Type = type;
        _values = values;
    }

    internal PascalArray Copy() => PascalValueState.CopyArray(this);
    internal IReadOnlyList<object> Values => _values;
    /// <summary>
    /// Keeps the same shape with every cell null, for callers that then fill the cells through
    /// SetCell.
    /// </summary>
    internal PascalArray EmptyCopy() => new(Type, new object[_values.Length]);
    internal void SetCell(int index, object value) => _values[index] = value;

    internal void Resize(int length, Func<string, object> initial)
    {
        if (!Type.Dynamic) throw new ArgumentException("SetLength wymaga jednowymiarowej tablicy dynamicznej.");
        if (length is < 0 or > 65_536) throw new ArgumentOutOfRangeException(nameof(length), "Rozmiar tablicy Pascal musi należeć do zakresu 0–65536.");
        if (length == _values.Length) return;
        var values = new object[length];
        // Growing keeps the existing cells and initialises only the new tail, while shrinking
        // drops the tail. Length 0 gives bounds (0, -1), the same as a fresh dynamic array.
        Array.Copy(_values, values, Math.Min(length, _values.Length));
        for (var index = _values.Length; index < length; index++) values[index] = initial(Type.ElementType);
        _values = values;
        Type = Type with { Bounds = [(0, length - 1)], Length = length };
    }

    internal object Read(IReadOnlyList<object> indexes) => _values[Position(indexes)];
    internal void Write(IReadOnlyList<object> indexes, object value) => _values[Position(indexes)] = value;

    private int Position(IReadOnlyList<object> indexes)
    {
        if (indexes.Count != Type.Bounds.Length) throw new ArgumentException("Nieprawidłowa liczba indeksów tablicy Pascal.");
        var position = 0;
        for (var dimension = 0; dimension < indexes.Count; dimension++)
        {
            var value = PascalEvaluator.Number(indexes[dimension]);
            var (first, last) = Type.Bounds[dimension];
            // Fractional indexes are rejected rather than truncated.
            if (value != decimal.Truncate(value) || value < first || value > last)
                throw new ArgumentOutOfRangeException(nameof(indexes), "Indeks poza granicami tablicy Pascal.");
            // Row-major order, so the last index varies fastest. With bounds (1,3),(0,4), indexes
            // [2,3] give 0*3+(2-1) = 1, then 1*5+(3-0) = 8.
            position = checked(position * (last - first + 1) + ((int)value - first));
        }
        return position;
    }
}
