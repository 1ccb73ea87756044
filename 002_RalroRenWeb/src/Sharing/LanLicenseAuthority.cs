/*
 * Shares the owner's license with client sessions. A fingerprint of the owner's status and session
 * entitlement is taken once at initialization, and later checks compare against it, so any change
 * in the owner's license makes shared use unavailable. StatusAsync recasts the owner's status as a
 * shared-mode status for a requested product. SessionEntitlementAsync hands out the owner's
 * entitlement only when that status allows use.
 */
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Sharing;

public sealed class LanLicenseAuthority(LicenseService owner) : ISharedLicenseAuthority
{
    private string? _initial;

    public async Task InitializeAsync(CancellationToken ct)
    {
        _initial = await FingerprintAsync(ct);
    }

    public async Task<bool> IsCurrentAsync(CancellationToken ct)
    {
        // Returns false before InitializeAsync has run, and also when computing the fingerprint
        // throws ApiException.
        try { return _initial is not null && _initial == await FingerprintAsync(ct); }
        catch (ApiException) { return false; }
    }

    private async Task<string> FingerprintAsync(CancellationToken ct)
    {
        var status = await owner.StatusAsync(ct, false);
        var session = await owner.SessionEntitlementAsync(ct);
        // The serial enters the fingerprint only as a SHA-256 hex digest. For a developer status
        // the product part is fixed at 0, so a product change alone does not alter it.
        var serial = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session.Serial)));
        return $"{status.CanUse}:{status.EffectiveEdition}:{session.Seats}:{session.Developer}:{(status.Developer ? 0 : status.Product)}:{serial}";
    }

    public async Task<LicenseStatus> StatusAsync(int product, CancellationToken ct)
    {
        var status = await owner.StatusAsync(ct, false);
        // Use requires that the owner can use its license, that it is a developer license or
        // matches this product, and that the fingerprint is unchanged since initialization.
        var available = status.CanUse && (status.Developer || status.Product == product) && await IsCurrentAsync(ct);
        return status with
        {
            Mode = "shared",
            Product = product,
            Developer = false,
            CanUse = available,
            Edition = status.EffectiveEdition,
            Seats = status.EffectiveSeats,
            DeveloperEdition = null,
            DeveloperExpiresAt = null,
            DebugMode = false,
            Turbo = false,
            Description = available ? (status.ReadOnly ? status.Description : "Licencja aplikacji udostępnionej przez komputer; obowiązuje jej limit stanowisk.") : "Komputer udostępniający nie ma aktywnej licencji dla tego programu."
        };
    }

    public async Task<LicenseSessionEntitlement> SessionEntitlementAsync(int product, CancellationToken ct)
    {
        var status = await StatusAsync(product, ct);
        if (!status.CanUse) throw new ApiException(403, "sharing_license", "Licencja komputera nie udostępnia tego programu.");
        var session = await owner.SessionEntitlementAsync(ct);
        return session;
    }
}
