using System.Net;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Withdrawing an agreement from the CRU register: the form that queues it, the checks made before
/// a withdrawal is queued, and the outcome the register reports.
/// </summary>
internal static class SourceCruWithdrawal
{
    /// <summary>The register's answer to a sent withdrawal.</summary>
    internal enum Outcome
    {
        Accepted,
        Rejected
    }

    /// <summary>Only the withdrawal variant of the agreement change form queues a withdrawal.</summary>
    internal static bool Matches(XmlForm form) =>
        form is { Module: "03_rejestr_umow", Key: "dk_rejestr_umow_cru_zmiany:wycofanie" };

    /// <summary>The register needs the reason a withdrawal is made.</summary>
    internal static void RequireReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new ApiException(422, "cru_withdraw_reason", "Podaj powód wycofania umowy z CRU.") { IsValidation = true };
    }

    /// <summary>
    /// The register's address (setting SourceCRU:Endpoint): absolute, with no user info, query or
    /// fragment, over HTTPS, or over plain HTTP only to a loopback IP address.
    /// </summary>
    internal static Uri Endpoint(IConfiguration configuration)
    {
        if (!Uri.TryCreate(configuration["SourceCRU:Endpoint"], UriKind.Absolute, out Uri? endpoint)
            || endpoint.UserInfo.Length != 0
            || endpoint.Query.Length != 0
            || endpoint.Fragment.Length != 0
            || endpoint.Scheme != Uri.UriSchemeHttps && (endpoint.Scheme != Uri.UriSchemeHttp
                || !IPAddress.TryParse(endpoint.DnsSafeHost, out IPAddress? address) || !IPAddress.IsLoopback(address)))
            throw new ApiException(422, "cru_configuration", "Skonfiguruj zaufany adres HTTPS usługi CRU.");
        return endpoint;
    }

    /// <summary>
    /// The access key kept in the program option "cru". It is sent on behalf of a logged-in user;
    /// without a key, or without a user, nothing is queued.
    /// </summary>
    internal static string Credential(string option, string? userId, bool administrator)
    {
        var key = option.Trim();
        if (key.Length == 0)
            throw new ApiException(422, "cru_credential", administrator
                ? "Uzupełnij klucz dostępu do CRU w opcjach programu."
                : "Brak klucza dostępu do CRU. Poproś administratora o uzupełnienie opcji programu.");
        if (string.IsNullOrEmpty(userId))
            throw new ApiException(403, "cru_credential_user", "Wycofanie z CRU wymaga zalogowanego użytkownika.");
        return key;
    }
}
