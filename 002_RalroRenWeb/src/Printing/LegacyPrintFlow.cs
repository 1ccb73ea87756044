/*
 * Runs the script's print hooks and turns the fonprint reply into a print plan. PrepareAsync calls
 * fonprintbefore and then fonprint, each only when the host reports the function exists, and hands
 * the reply to InterpretResult; NotifyPrintedAsync calls fonprinted afterwards. A reply starting
 * with false means the script handled the print itself; otherwise it may name a new template
 * followed by pipe-separated name=value pairs.
 */
using System.Linq;

namespace RalroRen.Web.Printing;

public sealed record LegacyPrintPreparation(
    bool HandledByScript,
    LegacyPrintCompletion Completion,
    string Template,
    IReadOnlyList<KeyValuePair<string, string>> Variables,
    string RawHookResult);

/// <summary>
/// Runs the script print hooks. The fonprint result may replace the template
/// and values, or report that the script handled the print itself.
/// </summary>
public sealed class LegacyPrintFlow(ILegacyPrintHookHost host)
{
    public async ValueTask<LegacyPrintPreparation> PrepareAsync(
        string template,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (host.FunctionExists("fonprintbefore"))
            await host.InvokeAsync("fonprintbefore", [template, ""], cancellationToken);
        // A missing fonprint or a null reply becomes an empty string, which InterpretResult turns
        // into the unchanged template with no values.
        string result = host.FunctionExists("fonprint")
            ? await host.InvokeAsync("fonprint", [template], cancellationToken) ?? ""
            : "";

        return InterpretResult(template, result);
    }

    public static LegacyPrintPreparation InterpretResult(
        string template,
        string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.StartsWith("false", StringComparison.Ordinal))
        {
            // Skips the five letters and one separator: "false|2" gives suffix "2" and SavedFile,
            // while "false" alone gives "" and Unspecified.
            string suffix = value.Length > 6
                ? value[6..] : "";
            return new LegacyPrintPreparation(
                true,
                suffix switch
                {
                    "" or "0" => LegacyPrintCompletion.Unspecified,
                    "1" => LegacyPrintCompletion.Printed,
                    "2" => LegacyPrintCompletion.SavedFile,
                    "3" => LegacyPrintCompletion.SavedPdf,
                    "4" => LegacyPrintCompletion.SentMail,
                    _ => LegacyPrintCompletion.Other
                },
                template,
                [],
                value);
        }

        string[] parts = value.Split('|');
        // An empty first part keeps the caller's template: "|a=1|b" keeps it, adds a=1 and drops
        // b, which has no equals sign.
        if (parts[0].Length > 0)
            template = parts[0];

        var variables = new List<KeyValuePair<string, string>>();
        foreach (string pair in parts.Skip(1))
        {
            int equals = pair.IndexOf('=');
            if (equals >= 0)
                variables.Add(new(
                    pair[..equals].Trim()
                        .Replace("\r\n", "#13#10", StringComparison.Ordinal),
                    pair[(equals + 1)..].Trim()
                        .Replace("\r\n", "#13#10", StringComparison.Ordinal)));
        }

        return new LegacyPrintPreparation(
            false,
            LegacyPrintCompletion.Unspecified,
            template,
            variables,
            value);
    }

    public async ValueTask NotifyPrintedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (host.FunctionExists("fonprinted"))
            await host.InvokeAsync("fonprinted", [], cancellationToken);
    }
}
