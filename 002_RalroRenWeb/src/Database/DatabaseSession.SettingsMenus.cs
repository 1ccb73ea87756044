using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Reads the currency settings menu in a read transaction. A null scope opens the menu; a scope
    /// given back by the client must still be the current one.
    /// </summary>
    internal Task<SettingsCurrencyMenu> CurrencySettingsMenuAsync(NavigationItem definition, LicenseStatus license, string? scope, CancellationToken ct) =>
        QueryAsync((c, tx, info, token) => ReadSettingsCurrencyMenuAsync(c, tx!, info, scope, definition, license, token), ct);
}
