/*
 * Declares an async authority that reports license status and session entitlement for a product
 * number, and both calls can be cancelled.
 */
namespace RalroRen.Web.Licensing;

public interface ISharedLicenseAuthority
{
    Task<LicenseStatus> StatusAsync(int product, CancellationToken ct);

    Task<LicenseSessionEntitlement> SessionEntitlementAsync(int product, CancellationToken ct);
}
