using System.Data.Common;
using System.Net;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// The general print of one saved record: every field the layout shows, with its caption and
    /// the form's current value, in the system print document. The stored row must still be at
    /// the version the print was asked for, otherwise the print fails with 409.
    /// </summary>
    private async Task<SourceDefaultPrintSnapshot> ReadDefaultPrintSnapshotAsync(XmlForm form,
        LegacyFormLayout layout, string module, string key, string id, DbConnection c,
        DbTransaction tx, ConnectionInfo info, LicenseStatus? license,
        IReadOnlyDictionary<string, string> hostValues, Dictionary<string, string> values,
        string expectedVersion, CancellationToken token)
    {
        var stored = await ReadRecord(c, tx, info.Database, form.Table, id, false, token)
            ?? throw new ApiException(404, "record_missing", "Rekord już nie istnieje.");
        if (Version(stored) != expectedVersion)
            throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia. Wczytaj go ponownie.");
        var body = new StringBuilder("<main class='record-print'><h1>")
            .Append(WebUtility.HtmlEncode(form.Caption)).Append("</h1><table class=fields><tbody>");
        // Fields hidden by the layout, by a script or by the private-field rules stay out of the
        // print; legacy empty dates print as empty cells.
        foreach (var placed in layout.Fields.Where(placed => !placed.Hidden &&
            hostValues.GetValueOrDefault("field:" + placed.Name + ":Visible") is not ("false" or "0") &&
            SourcePrivateFields.Expose(form, placed.Name)).OrderBy(placed => placed.Order))
        {
            var field = form.Fields.FirstOrDefault(field => field.Name == placed.Name);
            if (field is null) continue;
            var value = values.GetValueOrDefault(field.Name) ?? "";
            body.Append("<tr><th>").Append(WebUtility.HtmlEncode(field.Caption)).Append("</th><td>")
                .Append(SourceTemporalFields.IsLegacyEmptyDate(value) ? "" : WebUtility.HtmlEncode(value))
                .Append("</td></tr>");
        }
        body.Append("</tbody></table></main>");
        var rendered = new SourceRecordPrintResult(form.Caption,
            SystemPrintDocument.Render(form.Caption, body.ToString(), false), false);
        return StyleSystemPrint(form, rendered, c, tx, info, token) with
        {
            MailRecipient = SourcePrintMail.Recipient(layout, name => values.GetValueOrDefault(name))
        };
    }
}
