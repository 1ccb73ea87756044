/*
 * Immutable record holding a user's login state, integration flags, editions and lookup tables for
 * deciding navigation permissions. Instances are set through init properties or copied from
 * Unbound with a with-expression, and only public, non-ignored properties are written by
 * System.Text.Json.
 */
namespace RalroRen.Web.Navigation;

public sealed record NavigationPermissionContext(
    bool LoggedIn,
    bool? HidePurchasePrices = null,
    System.Collections.Generic.IReadOnlySet<string>? ExistingTables = null,
    bool? MultipleBranches = null)
{
    /// <summary>
    /// This is nullable but defaults to 0, so it is null only when an initializer assigns null.
    /// </summary>
    public int? UserStatus { get; init; } = 0;

    /// <summary>
    /// JsonIgnore keeps this public value out of serialized output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? BranchId { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public ModuleAccessSnapshot ModuleAccess { get; init; } = ModuleAccessSnapshot.Empty;

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.IReadOnlyDictionary<string, string>? UserOptions { get; init; }

    /// <summary>
    /// System.Text.Json skips internal members by default, so this group is never serialized.
    /// </summary>
    internal bool BranchLimitedProfile { get; init; }

    internal bool BranchRestricted { get; init; }

    internal string? StartupMenuId { get; init; }

    internal System.Collections.Generic.IReadOnlyDictionary<string, SourceMenuCount>? MenuCounters { get; init; }

    internal System.Collections.Generic.IReadOnlyDictionary<string, string>? MenuTableKinds { get; init; }
    internal System.Collections.Generic.IReadOnlySet<string>? CatalogViews { get; init; }
    internal System.Func<string, bool>? TableRegisteredInVisibleModule { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlySet<string>>? Columns { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.IReadOnlySet<string>? EnabledModules { get; init; }

    public string? CurrentTable { get; init; }

    public bool OnlyMail { get; init; }

    /// <summary>
    /// The path is read from AppContext.BaseDirectory as each instance is created, unless an
    /// initializer supplies one.
    /// </summary>
    public string ApplicationPath { get; init; } = System.AppContext.BaseDirectory;

    public bool Cloud { get; init; }

    public string? CloudId { get; init; }

    public string? MobileClient { get; init; }

    public bool SmsIntegration { get; init; }

    public bool GalvenoIntegration { get; init; }

    /// <summary>
    /// Both editions default to -1 rather than 0, so an unset edition differs from an explicit 0.
    /// </summary>
    public int ShopEdition { get; init; } = -1;

    public int AllegroEdition { get; init; } = -1;

    public bool OnlyCms { get; init; }

    public bool MeteorytInstalled { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.IReadOnlyDictionary<string, string>? Variables { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.IReadOnlyDictionary<string, string>? FieldValues { get; init; }
    public bool? Editor { get; init; }

    /// <summary>
    /// One shared instance with LoggedIn false and every other member at its default; since all
    /// members are init-only, changes are made on with-expression copies.
    /// </summary>
    public static NavigationPermissionContext Unbound { get; } = new(LoggedIn: false);
}
