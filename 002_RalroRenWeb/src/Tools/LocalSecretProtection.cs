using Microsoft.AspNetCore.DataProtection;

namespace RalroRen.Web.Tools;

/// <summary>
/// Protects what the program keeps on this machine for the current user (mailbox and campaign
/// files, credentials, licence state, caches). The key ring lives in the user's local data folder,
/// so another user or another machine cannot read the protected bytes.
/// </summary>
public static class LocalSecretProtection
{
    private static readonly Lazy<IDataProtector> Protector = new(() =>
        DataProtectionProvider.Create(new DirectoryInfo(ProductIdentity.LocalPath("keys")))
            .CreateProtector("RalroRen.Web.Tools.LocalSecretProtection"));

    public static byte[] Protect(byte[] plain) => Protector.Value.Protect(plain);

    /// <summary>
    /// Throws CryptographicException when the bytes were changed or protected under another key
    /// ring.
    /// </summary>
    public static byte[] Unprotect(byte[] protectedBytes) => Protector.Value.Unprotect(protectedBytes);
}
