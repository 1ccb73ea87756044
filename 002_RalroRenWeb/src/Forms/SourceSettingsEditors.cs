/*
 * Carries the result of resolving a settings editor, and finds the visible system-module form that
 * edits a settings table for a given kind.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Resolves settings editors through existing form lineage and honors its write contract.</summary>
public sealed record SourceSettingsEditor(
    bool CanEdit, string Kind, string Table, string Module, string FormKey, string RecordId,
    string? Reason = null)
{
    public bool CanCreate { get; init; }
}

public static class SourceSettingsEditors
{
    /// <summary>
    /// Only these nine kinds allow creating records.
    /// </summary>
    public static bool AllowsCreate(string kind)
        => kind is "users" or "numbering" or "positions" or "reminders"
            or "notifications" or "notifications-recurring" or "document-locks"
            or "currencies" or "branches";

    public static XmlForm? Resolve(FormCatalog catalog, string kind, string table)
    {
        if (kind == "message-choices")
        {
            return null;
        }

        XmlForm[] forms = catalog.ForModule("00_system").Where(form => form.Table == table && !form.Hidden).ToArray();
        string variant = kind switch { "users" => "podstawowe", "current-user" => "uzytkownik", _ => "default" };
        // Visible forms are matched by variant first, and SingleOrDefault throws if two share it.
        // For kind users and table t, the variant is podstawowe and the fallback key is
        // t:podstawowe.
        XmlForm? primary = forms.SingleOrDefault(form => form.Variant == variant);
        if (primary is not null)
        {
            return primary;
        }

        // The fallback is a catalog lookup by its table:variant key. Only an unknown_form
        // ApiException becomes null, and other exceptions propagate. A hidden fallback also gives
        // null.
        try
        {
            XmlForm fallback = catalog.Get("00_system", table + ":" + variant);
            return fallback.Hidden ? null : fallback;
        }
        catch (ApiException exception) when (exception.Code == "unknown_form")
        {
            return null;
        }
    }
}
