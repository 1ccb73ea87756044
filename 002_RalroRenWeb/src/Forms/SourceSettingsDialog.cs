/*
 * Prepares the settings dialog question from a source call and, separately, enforces who may use
 * restricted settings options. Question maps one page argument to a page id in Pages.
 * RequireAccess takes a user status and a forbidden flag.
 */
using System.Globalization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Builds the native settings dialog question and checks access to the settings.</summary>
internal static class SourceSettingsDialog
{
    internal static readonly IReadOnlySet<string> Pages = new HashSet<string>(StringComparer.Ordinal)
    {
        "basic", "printing", "devices", "mail", "folders", "database", "attachments", "advanced", "speech"
    };

    internal static NativeSourceQuestion Question(IReadOnlyList<object?> arguments, Pascal.PascalHostCallSite site)
    {
        if (site is null)
        {
            throw new ApiException(422, "settings_context", "Ustawienia wymagają aktywnego wywołania źródłowego.");
        }

        // Only a single argument is read. Zero or several arguments, or any unmatched value, fall
        // back to basic.
        string arg = arguments.Count == 1
            ? Convert.ToString(arguments[0], CultureInfo.InvariantCulture)?.ToLowerInvariant() ?? ""
            : "";
        string page = arg switch
        {
            "drukowanie" => "printing",
            "urzadzenia" => "devices",
            "poczta" => "mail",
            "katalogi" => "folders",
            "baza" => "database",
            "zaawansowane" => "advanced",
            "synteza" => "speech",
            _ => "basic"
        };
        return new NativeSourceQuestion("", "Ustawienia", site)
        {
            InputType = "settings", DefaultValue = page, CancelValue = ""
        };
    }

    internal static void RequireAccess(string status, string forbidden)
    {
        // Status must parse as a non-negative integer, otherwise the call fails with 403
        // settings_identity. A status of 0 then passes whatever the flag says.
        if (!int.TryParse(status, NumberStyles.Integer, CultureInfo.InvariantCulture, out int admin) || admin < 0)
        {
            throw new ApiException(403, "settings_identity", "Nie można potwierdzić uprawnień zalogowanego użytkownika do ustawień.");
        }

        // Any other status is refused only when the flag, trimmed and ignoring case, is true or 1;
        // status 2 with " TRUE " fails.
        if (admin != 0 && forbidden.Trim().ToLowerInvariant() is "true" or "1")
        {
            throw new ApiException(403, "settings_forbidden", "Tylko administrator może użyć tej opcji.");
        }
    }
}
