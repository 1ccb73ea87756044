using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// An address a script or a field action opens in the browser: absolute HTTP or HTTPS, with no
/// user name or password in it. Empty text stays empty (nothing to open).
/// </summary>
internal static class SourceExternalUrl
{
    internal static string Normalize(string? url)
    {
        var text = (url ?? "").Trim();
        if (text.Length == 0) return "";
        if (text.Length > 2048 || text.Any(char.IsControl)
            || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length != 0 || uri.Host.Length == 0)
            throw new PascalRuntimeException([new PascalDiagnostic("source_external_url",
                "Adres do otwarcia musi być pełnym adresem HTTP lub HTTPS, bez danych logowania.")]);
        return uri.AbsoluteUri;
    }
}
