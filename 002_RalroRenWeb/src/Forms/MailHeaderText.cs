namespace RalroRen.Web.Forms;

/// <summary>
/// Text placed in a mail header, such as a display name: control characters (line breaks
/// included, so nothing can start a new header) become spaces, runs of white space collapse to one
/// space and the ends are trimmed.
/// </summary>
internal static class MailHeaderText
{
    internal static string Clean(string? value) => string.Join(' ',
        new string((value ?? "").Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
