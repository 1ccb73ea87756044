/*
 * Records the FTP endpoints exchange as JSON: the install request, the reported server state and a
 * transfer test's outcome.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Desktop.Ftp;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FtpInstallationRequest(string Directory, string Username, string Password, int Port, bool AutoStart)
{
    /// <summary>
    /// Replaces the generated ToString so the password never appears in logs or string output.
    /// </summary>
    public override string ToString() => "FtpInstallationRequest { hasło ukryte }";
}

public sealed record FtpInstallationState(bool Installed, bool Running, string Host, int Port, string Directory, string Username, bool HasPassword, bool AutoStart, string Message);
public sealed record FtpTransferTest(bool Connected, bool Uploaded, bool Downloaded, bool Verified, bool Removed, string Message);
