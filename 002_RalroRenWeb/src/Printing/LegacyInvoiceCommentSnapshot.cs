/*
 * Converts positioned invoice comments into XML elements, one per non-blank comment, in input
 * order. The element name is picked by Position, and any {_datagodzina_} placeholder is replaced
 * with a timestamp taken from the required clock value.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Printing;

/// <summary>
/// Holds the five source comment slots independently. A blank slot is omitted
/// while every other comment carries forward; it must not force the whole
/// snapshot down the no-comments branch.
/// </summary>
public sealed record LegacyInvoiceCommentSnapshot(int Position, string Text)
{
    /// <summary>
    /// Indexed directly by Position: 0 maps to the first name and 4 to the last.
    /// </summary>
    private static readonly string[] Nodes = ["komentarz_pod_podpisie", "komentarz_przed_podpisem", "komentarz_pod_nr_dok", "komentarz_przed_dok", "komentarz_za_dok"];
    public static IReadOnlyList<XElement> Build(IReadOnlyList<LegacyInvoiceCommentSnapshot> comments, DateTimeOffset? preparedAt)
    {
        // An empty list returns before the clock check, so a null preparedAt is allowed when there
        // are no comments.
        if (comments.Count == 0) return Array.Empty<XElement>();
        // The lengths are summed as long so the 1,000,000-character total cannot overflow int.
        if (comments.Count > 200 || comments.Sum(comment => (long)comment.Text.Length) > 1_000_000L)
            throw new LegacyStandardInvoiceException("CommentsLimit", "Źródłowe komentarze przekraczają limit snapshotu.");
        if (preparedAt is null) throw new LegacyStandardInvoiceException("CommentClock", "Komentarze wymagają jawnego źródłowego zegara GetNow.");
        // Uses the server's local time zone. For example, 10:00:00Z on a host at UTC+2 stamps "…
        // 12:00:00".
        var stamped = preparedAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var result = new List<XElement>();
        foreach (var comment in comments)
        {
            // Position is checked before the blank skip, so a blank comment with a bad position
            // still throws.
            if (comment.Position is < 0 or > 4)
                throw new LegacyStandardInvoiceException("CommentPosition", "Nieobsługiwane położenie aktywnego komentarza dokumentu.");
            if (comment.Text == "") continue;
            var text = comment.Text.Replace("{_datagodzina_}", stamped, StringComparison.OrdinalIgnoreCase);
            result.Add(new(Nodes[comment.Position], text));
        }
        return result;
    }
}
