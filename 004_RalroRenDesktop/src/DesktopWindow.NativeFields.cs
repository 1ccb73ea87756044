using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RalroRen.Web.Database;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// What a form field hands to Windows: a web, mail or phone address opened by its program, and
    /// a file, folder or image chosen in a dialog.
    /// </summary>
    private void MapNativeFieldActions(WebApplication app)
    {
        app.MapPost("/api/desktop/native-field/external", (HttpContext context, NativeFieldExternalRequest request) =>
        {
            RejectHelpQuery(context);
            var value = request.Value?.Trim() ?? "";
            // Only an absolute http or https address is opened. An email needs 3 to 254
            // characters, an @, and no space, ?, &, CR or LF, so nothing can be added to the
            // mailto address. A phone number has up to 32 digits, +, spaces, dashes or
            // parentheses, and its spaces are dropped: "+48 (12) 345" opens as "tel:+48(12)345".
            // Anything else is 422.
            var target = request.Kind switch
            {
                "url" when Uri.TryCreate(value, UriKind.Absolute, out var web) && web.Scheme is "http" or "https" => web.AbsoluteUri,
                "email" when value.Length is > 2 and <= 254 && value.Contains('@') && value.IndexOfAny([' ', '?', '&', '\r', '\n']) < 0 => "mailto:" + value,
                "phone" when value.Length is > 0 and <= 32 && value.All(c => char.IsDigit(c) || c is '+' or ' ' or '-' or '(' or ')') => "tel:" + value.Replace(" ", ""),
                _ => throw new ApiException(422, "native_field_value", "Tej wartości nie można otworzyć w systemie Windows.")
            };
            // Checked after the value is validated, so an invalid value gets 422 even while the
            // window closes.
            if (_shutdownInProgress || IsDisposed) throw new ApiException(409, "desktop_not_ready", "Okno aplikacji jest zamykane.");
            // A missing handler program shows up as Win32Exception and is reported as 422.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                throw new ApiException(422, "native_field_open", "Windows nie ma programu do otwarcia tego adresu.");
            }
            return Results.Json(new { ok = true });
        });
        app.MapPost("/api/desktop/native-field/path", async (HttpContext context, NativeFieldPathRequest request, CancellationToken ct) =>
        {
            RejectHelpQuery(context);
            var path = request.Kind switch
            {
                "file" or "folder" => await PickStorageFolderAsync(request.Kind, ct),
                "image" => await ChooseImageFileAsync(ct),
                _ => throw new ApiException(422, "native_field_kind", "Nieznany rodzaj wyboru ścieżki.")
            };
            // A dismissed dialog is not an error: the reply has cancelled true and a null path.
            return Results.Json(new { cancelled = path is null, path });
        });
    }
}
