namespace RalroRen.Web.Licensing;

/// <summary>
/// Maps legacy edition names and numbers; several names are accepted as spellings of the same
/// edition. Also derives the effective edition and seat count from a license status.
/// </summary>
public static class LegacyLicensePolicy
{
    public static int? Edition(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "free" => 0,
        "standard" or "start" => 1,
        "professional" or "pro" => 2,
        "business" or "biznes" => 3,
        "maks" or "max" or "enterprise" => 4,
        "ultra" => 5,
        _ => null
    };

    public static string EditionName(int edition) => edition switch
    {
        0 => "FREE",
        1 => "START",
        2 => "PRO",
        3 => "BIZNES",
        4 => "MAX",
        5 => "ULTRA",
        _ => "Niedostępna"
    };

    /// <summary>
    /// Developer status overrides everything and defaults to edition 5. -1 means no edition. A
    /// trial without an edition falls back to TrialEdition.
    /// </summary>
    public static int EffectiveEdition(LicenseStatus status) => status.Developer
        ? status.DeveloperEdition ?? 5
        : !status.CanUse ? -1 : status.Edition ?? (status.Mode is "trial" or "trial-expired" ? status.TrialEdition : -1);

    /// <summary>
    /// Developer gets 999 seats and a usable licence without a count gets 1. Otherwise the result
    /// is 0.
    /// </summary>
    public static int EffectiveSeats(LicenseStatus status) => status.Developer ? 999 : status.CanUse ? status.Seats ?? 1 : 0;
}

/// <summary>
/// The edition numbers of LegacyLicensePolicy, named for the places that switch on them.
/// </summary>
public static class GemsEditions
{
    public const int Gratis = 0;
    public const int Start = 1;
    public const int Pro = 2;
    public const int Biznes = 3;
    public const int Max = 4;
    public const int Ultra = 5;
}
