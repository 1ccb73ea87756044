/*
 * Maps Pascal wait and progress indicator calls onto string entries keyed "wait:*" and
 * "progress:*" in the context's HostValues. TryInvoke matches the routine name case-insensitively,
 * updates those keys and returns true; for any other name it returns false so the caller can try
 * other handlers. The result is always nil. Wait and progress each keep a Visible flag: info and
 * position updates are ignored while hidden, and hiding removes the dependent keys.
 */
using System.Globalization;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// Odwzorowanie wskaźników fasady wait.pas/progress.pas na ten sam,
/// skończony kontrakt wartości, od którego zależy istniejący stan hosta.
internal static class SourceIndicators
{
    internal static bool TryInvoke(PascalExecutionContext context, string name,
        IReadOnlyList<object?> arguments, out object? result)
    {
        result = PascalNil.Instance;
        // These helpers index the arguments without a count check, so each routine needs its
        // arguments present.
        string text(int i) => Convert.ToString(arguments[i], CultureInfo.InvariantCulture) ?? "";
        decimal number(int i) => Number(arguments[i]);
        switch (name.ToLowerInvariant())
        {
            case "showwait":
                // The message is used only when exactly one argument is passed; otherwise it is
                // empty.
                string message = arguments.Count == 1 ? text(0) : "";
                // On first show, stale info is cleared and the text is set. While already visible,
                // an empty message keeps the current text, and a non-empty one replaces it.
                if (context.HostValues.GetValueOrDefault("wait:Visible") != "true") context.HostValues.Remove("wait:Info");
                if (context.HostValues.GetValueOrDefault("wait:Visible") != "true" || message.Length != 0)
                    context.HostValues["wait:Text"] = message;
                context.HostValues["wait:Visible"] = "true";
                return true;
            case "showwaitinfo":
                if (context.HostValues.GetValueOrDefault("wait:Visible") == "true")
                    context.HostValues["wait:Info"] = text(0);
                return true;
            case "hidewait":
                context.HostValues["wait:Visible"] = "false";
                context.HostValues.Remove("wait:Text"); context.HostValues.Remove("wait:Info");
                return true;
            case "showprogress":
                // Casting truncates toward zero, so 9.7 becomes 9; a non-numeric argument makes
                // Decimal.Parse throw.
                int min = (int)number(0), max = (int)number(1);
                // An equal min and max is accepted.
                if (max < min) throw Unsupported("ShowProgress invalid range");
                if (context.HostValues.GetValueOrDefault("progress:Visible") != "true")
                {
                    context.HostValues["progress:Text"] = arguments.Count > 2 && text(2).Length != 0
                        ? text(2) : "Proszę czekać...";
                    // A fresh bar starts at 50 and is then clamped: 0..10 gives 10, and 100..200
                    // gives 100. An already visible bar keeps its position, clamped to the new
                    // range.
                    context.HostValues["progress:Position"] = "50";
                    context.HostValues.Remove("progress:Info");
                }
                context.HostValues["progress:Visible"] = "true";
                context.HostValues["progress:Min"] = min.ToString(CultureInfo.InvariantCulture);
                context.HostValues["progress:Max"] = max.ToString(CultureInfo.InvariantCulture);
                context.HostValues["progress:Position"] = Math.Clamp((int)Number(context.HostValues["progress:Position"]),
                    min, max).ToString(CultureInfo.InvariantCulture);
                return true;
            case "showprogresspos":
                if (context.HostValues.GetValueOrDefault("progress:Visible") == "true")
                    context.HostValues["progress:Position"] = ((int)number(0)).ToString(CultureInfo.InvariantCulture);
                return true;
            case "showprogressinfo":
                if (context.HostValues.GetValueOrDefault("progress:Visible") == "true")
                    context.HostValues["progress:Info"] = text(0);
                return true;
            case "hideprogress":
                context.HostValues["progress:Visible"] = "false";
                // Everything except Visible is removed; Visible stays as "false".
                foreach (var stable in new[] { "progress:Text", "progress:Info", "progress:Min", "progress:Max", "progress:Position" })
                    context.HostValues.Remove(stable);
                return true;
        }
        return false;
    }

    /// <summary>
    /// A comma is read as a decimal point, so "3,5" gives 3.5, but "1,000.5" becomes "1.000.5" and
    /// fails to parse.
    /// </summary>
    internal static decimal Number(object? value) => Decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!.Replace(',', '.'),
        NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds an exception with a single diagnostic that names the member; callers throw it.
    /// </summary>
    internal static PascalRuntimeException Unsupported(string member) => new([new PascalDiagnostic(
        "unsupported_invoice_host", "Nieobsługiwany adapter funkcji hosta: " + member)]);
}
