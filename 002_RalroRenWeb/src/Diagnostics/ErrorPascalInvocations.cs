/*
 * Attaches a redacted record of the Pascal hook call that was running when an exception arose to
 * that exception, and lets later code read it back or add an action key and caption. Records live
 * in a ConditionalWeakTable keyed by the exception, so they go away with the exception and do not
 * keep it alive. Attach replaces any earlier record. Action only amends an existing one, so it has
 * effect only after Attach.
 */
using System.Runtime.CompilerServices;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Diagnostics;

public static class ErrorPascalInvocations
{
    private static readonly ConditionalWeakTable<Exception, ErrorPascalInvocation> Captured = new();
    public static void Attach(Exception error, PascalHookSignature signature, IReadOnlyList<object?> arguments)
    {
        // Only the first four parameters are kept, each paired with the argument at the same
        // index. A name matching the pattern has its value replaced outright. Other values go
        // through Value and are cut to 300 characters, and Truncated is set when the rendered text
        // is longer (a 450-character string gives true). A parameter with no argument yields null
        // text and Truncated false.
        var values = signature.Parameters.Take(4).Select((parameter, index) =>
            new ErrorPascalArgument(ErrorRedaction.Text(parameter.Name, 100), ErrorRedaction.Text(parameter.Type, 80),
                System.Text.RegularExpressions.Regex.IsMatch(parameter.Name,
                    "password|passwd|pwd|haslo|hasło|secret|token|authorization|credential|connectionstring",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    ? "[dane poufne usunięte]"
                    : ErrorRedaction.Text(index < arguments.Count ? Value(arguments[index]) : null, 300))
            { Truncated = index < arguments.Count && Value(arguments[index]).Length > 300 }).ToArray();
        // The table's Add throws if the key exists, so each Remove-then-Add pair runs under this
        // lock to stay atomic against concurrent Attach or Action calls.
        lock (Captured)
        {
            Captured.Remove(error);
            // ArgumentsTruncated flags signatures with more than four arguments: a six-argument
            // call keeps four values and sets it to true.
            Captured.Add(error, new ErrorPascalInvocation(ErrorRedaction.Text(signature.UnitName, 150),
                ErrorRedaction.Text(signature.Name, 100), values)
            { ArgumentsTruncated = signature.ArgumentCount > 4 });
        }
    }
    public static ErrorPascalInvocation? Get(Exception error)
        => Captured.TryGetValue(error, out var value) ? value : null;
    /// <summary>
    /// Uses the invariant culture so the text does not depend on server settings. Objects of any
    /// other type are never rendered, only marked as omitted.
    /// </summary>
    private static string Value(object? value) => value switch
    {
        null => "null",
        string text => text,
        bool flag => flag ? "true" : "false",
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        byte or short or int or long or decimal or float or double => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
        PascalNil => "nil",
        _ => "[obiekt — wartość pominięta]"
    };
    public static void Action(Exception error, string key, string caption)
    {
        lock (Captured)
        {
            var current = Get(error);
            if (current is null) return;
            Captured.Remove(error);
            // The record's with expression copies all captured call data and changes only the two
            // redacted fields.
            Captured.Add(error, current with { ActionKey = ErrorRedaction.Text(key, 200), Caption = ErrorRedaction.Text(caption, 200) });
        }
    }
}
