namespace RalroRen.Web.Licensing;

/// <summary>
/// Snapshot of the licence state: mode, trial, validity, edition and seats,
/// together with the developer flags.
/// </summary>
public sealed record LicenseStatus(
    string Mode,
    bool Developer,
    bool CanUse,
    int Product,
    int Series,
    int TrialDays,
    int DaysRemaining,
    DateTimeOffset? TrialStartedAt,
    DateOnly? ValidUntil,
    int? Edition,
    int? Seats,
    string MaskedSerial,
    string? Description)
{
    /// <summary>
    /// Edition used during the trial; defaults to 4.
    /// </summary>
    public int TrialEdition { get; init; } = 4;

    /// <summary>
    /// Read-only mode: the licence can be used, but write operations are not permitted.
    /// </summary>
    public bool ReadOnly { get; init; }

    /// <summary>
    /// Writing needs both a usable licence and the absence of read-only mode, so a read-only
    /// licence still reports CanUse but never CanWrite. Gating code that checks CanUse alone would
    /// let writes through in read-only mode. Both inputs are plain init values, so the result
    /// changes with any copy made by a with expression.
    /// </summary>
    public bool CanWrite => CanUse && !ReadOnly;

    /// <summary>Developer debug mode.</summary>
    public bool DebugMode { get; init; }

    /// <summary>Developer turbo mode.</summary>
    public bool Turbo { get; init; }

    /// <summary>Expiry of the developer mode, or null when none is set.</summary>
    public DateTimeOffset? DeveloperExpiresAt { get; init; }

    /// <summary>Edition granted by the developer mode, or null when none is set.</summary>
    public int? DeveloperEdition { get; init; }

    /// <summary>Edition the gating code uses, as resolved by the licence policy.</summary>
    public int EffectiveEdition => LegacyLicensePolicy.EffectiveEdition(this);

    /// <summary>Seat count the gating code uses, as resolved by the licence policy.</summary>
    public int EffectiveSeats => LegacyLicensePolicy.EffectiveSeats(this);

    /// <summary>"DEVELOPER" followed by the edition name when the developer mode
    /// grants an edition, "DEVELOPER" when it does not, otherwise the name of the
    /// effective edition.</summary>
    public string EditionName => Developer
        ? DeveloperEdition is { } edition ? $"DEVELOPER {LegacyLicensePolicy.EditionName(edition)}" : "DEVELOPER"
        : LegacyLicensePolicy.EditionName(EffectiveEdition);
}

/// <summary>A recorded error with its type and stack frames.</summary>
public sealed record DeveloperError(long Id, DateTimeOffset At, string Type, string[] Frames);
