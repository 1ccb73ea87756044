using System.Text.Encodings.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Mail;

namespace RalroRen.Web.Printing;
/// <summary>Legacy frontend print-form email-field declarations.</summary>
internal static class SourcePrintMail
{
    /// <summary>Matches legacy form_show_field::send in writing and querying.</summary>
    internal static bool Declared(LegacyFormLayoutField field)
        => field.Attributes.GetValueOrDefault("sendemail") == "true";
    /// <summary>Returns the single legacy email field and its submitted recipients.</summary>
    internal static string? Recipient(LegacyFormLayout layout, Func<string, string?> value)
    {
        // When several visible, editor-supported fields are declared for e-mail, the one with the
        // highest Order wins.
        var emailField = layout.Fields
            .Where(field => Declared(field) && !field.Hidden && field.EditorSupported)
            .MaxBy(field => field.Order);
        // Null means the form has no e-mail field; an empty string means the field exists but
        // yields no recipients.
        if (emailField is null)
            return null;
        var addresses = value(emailField.Name)?.Trim();
        // Whitespace-only input trims to empty and counts as no recipients.
        if (string.IsNullOrEmpty(addresses))
            return "";
        try
        {
            // Only "mail_recipient" errors are swallowed; any other ApiException still propagates.
            return LocalMailboxClient.Addresses(addresses, true).ToString();
        }
        catch (ApiException exception) when (exception.Code == "mail_recipient")
        {
            // Malformed addresses do not block printing.
            return "";
        }
    }
}
/// <summary>A fully rendered row preview in the legacy source-print layout.</summary>
public sealed record SourcePrintTable(string Caption,
    IReadOnlyList<LegacyChildPhysicalColumn> Columns, RowPreview Data,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> DisplayValues)
{
    internal LegacyFormShowTable? Source { get; init; }
    internal int QuantityPrecision { get; init; } = 2;
}
/// <summary>The declarative source form rendering before HTML and PDF output.</summary>
public sealed record SourceRecordPrintResult(string Title, string Html, bool Landscape);
