/*
 * Holds the chosen attachment storage and its connection details, and Validate checks them before
 * they are used.
 */
using RalroRen.Web.Database;
using System.Buffers;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Attachments;

public sealed record AttachmentSettings
{
    public string Mode { get; init; } = "0";
    public string Host { get; init; } = "";
    public int Port { get; init; } = 21;
    public string Username { get; init; } = "";
    public string? Password { get; init; }
    public string RemoteDirectory { get; init; } = "";
    public string LocalDirectory { get; init; } = "";
    [JsonIgnore]
    internal string? PreviousLocalDirectory { get; init; }
    public bool Tls { get; init; }
    public bool Verify { get; init; } = true;

    /// <summary>
    /// Keeps the password and user name out of string output such as logs.
    /// </summary>
    public override string ToString() => "AttachmentSettings { credentials hidden }";

    public void Validate(bool editing = false)
    {
        // && binds tighter than ||, so Mode is limited to 0 to 3 only when editing, while the
        // port, length and control-character checks always apply.
        if (editing && Mode is not ("0" or "1" or "2" or "3")
            || Port is < 1 or > 65_535
            || Host is null || Username is null
            || Host.Length > 253 || Username.Length > 256
            || Password?.Length > 4096
            || Host.Any(char.IsControl) || Username.Any(char.IsControl)
            || Password?.Any(char.IsControl) == true)
        {
            throw new ApiException(400, "attachment_settings",
                "Wybierz katalog lub FTP i sprawdź parametry połączenia.");
        }
        // Mode 2 checks the remote folder and, below, needs a recognizable host name and a login;
        // mode 3 checks the local root.
        if (Mode == "2") AttachmentPaths.Directory(RemoteDirectory);
        if (Mode == "3")
            AttachmentLocal.Root(LocalDirectory);
        if (Mode == "2"
            && (Uri.CheckHostName(Host) == UriHostNameType.Unknown || Username.Length == 0))
        {
            throw new ApiException(400, "attachment_ftp_settings",
                "W ustawieniach załączników uzupełnij nazwę serwera FTP, port i login. Nazwę serwera wpisz bez ftp://.")
            {
                IsUserNotice = true
            };
        }
    }
}
