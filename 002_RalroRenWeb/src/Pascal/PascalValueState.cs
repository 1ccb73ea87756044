/*
 * Measures, copies and validates Pascal runtime values held as object graphs of arrays, records
 * and open arrays. Each walker caps depth at 64 and visited cells at 262,144, and tracks
 * containers by reference identity, so shared or cyclic containers are handled once. Size
 * estimates bytes, the Clone family duplicates containers while keeping aliasing between the
 * duplicates, and Validate checks allowed types and a total string budget. Size and Clone throw
 * ArgumentException when a cap is passed, while Validate returns false.
 */
using System.Linq;

namespace RalroRen.Web.Pascal;

internal static class PascalValueState
{
    internal static long Size(System.Collections.Generic.IEnumerable<object?> values)
    {
        var seen = new System.Collections.Generic.HashSet<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        int cells = 0;
        // All roots share one seen set, so a container reachable from two variables is counted
        // once. For an array holding "ab" and "cde" the result is 16 + (16 + 2) + (16 + 3) = 53.
        return values.Sum(value => SizeOf(value, 0));

        long SizeOf(object? value, int depth)
        {
            // Every call counts as a cell, scalars included, so wide flat arrays also reach the
            // 262,144 limit.
            if (depth > 64 || ++cells > 262144)
            {
                throw new System.ArgumentException("Stan wartości Pascal przekracza limit.");
            }
            if (value is string text)
            {
                return text.Length;
            }
            // Scalars add nothing here, because their parent already charged 16 per element; a
            // container seen before returns 0, which also ends cycles.
            if ((value is not PascalArray and not PascalRecord and not PascalOpenArray) || !seen.Add(value))
            {
                return 0;
            }
            long children = value switch
            {
                PascalArray array => array.Values.Sum(item => 16L + SizeOf(item, depth + 1)),
                PascalRecord record => record.Values.Values.Sum(item => 16L + SizeOf(item, depth + 1)),
                PascalOpenArray open => open.Values.Sum(item => 16L + SizeOf(item, depth + 1)),
                _ => 0
            };
            return 16L + children;
        }
    }

    /// <summary>
    /// Non-snapshot mode: dynamic arrays and open arrays inside the value are shared by reference,
    /// while static arrays and records are copied deeply.
    /// </summary>
    internal static object? CopyValue(object? value) =>
        Clone([new System.Collections.Generic.KeyValuePair<string, object?>("", value)], false)[0].Value;

    /// <summary>
    /// copyRootArray forces the root array to be copied even when it is dynamic, while dynamic
    /// arrays nested inside it stay shared.
    /// </summary>
    internal static PascalArray CopyArray(PascalArray value) =>
        (PascalArray)Clone([new System.Collections.Generic.KeyValuePair<string, object?>("", value)], false, true)[0].Value!;

    /// <summary>
    /// Snapshot mode copies every container, dynamic ones included, so the result does not change
    /// when the originals are mutated later.
    /// </summary>
    internal static System.Collections.Generic.KeyValuePair<string, object?>[] Snapshot(
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object?>> source) =>
        Clone(source, true);

    private static System.Collections.Generic.KeyValuePair<string, object?>[] Clone(
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object?>> source,
        bool snapshot,
        bool copyRootArray = false)
    {
        // A single map spans all source pairs, so two variables aliasing one container still alias
        // one copy in the result.
        var copies = new System.Collections.Generic.Dictionary<object, object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        int cells = 0;
        return source.Select(pair => new System.Collections.Generic.KeyValuePair<string, object?>(
            pair.Key,
            Copy(pair.Value, 0))).ToArray();

        object? Copy(object? value, int depth)
        {
            if (depth > 64 || ++cells > 262144)
            {
                throw new System.ArgumentException("Stan wartości Pascal przekracza limit kopii.");
            }
            if (value is not PascalArray and not PascalRecord and not PascalOpenArray)
            {
                return value;
            }
            // Depth 0 is the root; copyRootArray exempts only the root from sharing.
            bool shared = !snapshot
                && (!copyRootArray || depth != 0)
                && value is PascalArray { Type.Dynamic: true } or PascalOpenArray;
            if (shared)
            {
                return value;
            }
            // Returning the registered copy preserves shared references and ends cycles.
            if (copies.TryGetValue(value, out object? existing))
            {
                return existing;
            }
            switch (value)
            {
                case PascalArray array:
                {
                    PascalArray copy = array.EmptyCopy();
                    // Registering the copy before its children are copied lets a cycle point back
                    // to this partially filled copy instead of recursing forever.
                    copies.Add(value, copy);
                    for (int index = 0; index < array.Values.Count; index++)
                    {
                        copy.SetCell(index, Copy(array.Values[index], depth + 1));
                    }
                    return copy;
                }
                case PascalRecord record:
                {
                    PascalRecord copy = record.EmptyCopy();
                    copies.Add(value, copy);
                    foreach (System.Collections.Generic.KeyValuePair<string, object?> pair in record.Values)
                    {
                        copy.SetCell(pair.Key, Copy(pair.Value, depth + 1));
                    }
                    return copy;
                }
                case PascalOpenArray open:
                {
                    var items = new object?[open.Values.Count];
                    // The read-only wrapper views items, so cells filled afterwards appear in
                    // copy, which is registered first for the same cycle reason.
                    var copy = new PascalOpenArray(System.Array.AsReadOnly(items));
                    copies.Add(value, copy);
                    for (int index = 0; index < items.Length; index++)
                    {
                        items[index] = Copy(open.Values[index], depth + 1);
                    }
                    return copy;
                }
                default: break;
            }
            throw new System.InvalidOperationException();
        }
    }
    /// <summary>
    /// existingText adds characters already counted elsewhere to the 2,000,000 budget. Any depth,
    /// cell, type or text failure returns false rather than throwing.
    /// </summary>
    internal static bool Validate(System.Collections.Generic.IEnumerable<object?> values, long existingText = 0L)
    {
        int cells = 0;
        long text = existingText;
        var visited = new System.Collections.Generic.HashSet<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        return values.All(value => Check(value, 0));

        bool Check(object? value, int depth)
        {
            if (depth > 64 || ++cells > 262144)
            {
                return false;
            }
            if (value is string characters)
            {
                // Strings are not deduplicated, so each occurrence counts. With existingText at
                // 1,999,990, an 11-character string brings the total to 2,000,001 and fails.
                text += characters.Length;
                return text <= 2000000L;
            }
            // PascalSet values are accepted without looking inside them.
            if (value is decimal or int or long or double or bool or char or System.DateTime or PascalNil or PascalSet)
            {
                return true;
            }
            if (value is not PascalArray and not PascalRecord and not PascalOpenArray)
            {
                return false;
            }
            // A revisited container passes without being walked again, so cycles end and shared
            // cells are counted only once.
            if (!visited.Add(value))
            {
                return true;
            }
            return value switch
            {
                PascalArray array => array.Values.All(item => Check(item, depth + 1)),
                PascalRecord record => record.Values.Values.All(item => Check(item, depth + 1)),
                PascalOpenArray open => open.Values.All(item => Check(item, depth + 1)),
                _ => false
            };
        }
    }
}
