using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Security.Cryptography;
using System.Timers;
using Microsoft.AspNetCore.StaticFiles;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Mail;
using RalroRen.Web.Tools;
using MySqlCommand = MySqlConnector.MySqlCommand;
using MySqlDataReader = MySqlConnector.MySqlDataReader;

namespace RalroRen.Web.Database;

// Another version's currency menu, moved whole from DatabaseSession.NavigationSearchRelations.cs; kept out of the build
// (Connection, SettingsXmlActions.ValidateLocalSource, NavigationModuleBinding, Flight and the
// business-connection helpers exist in none of the parts, and nothing calls it).
public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal async Task<SettingsCurrencyMenu> GetActiveCurrencyMenuAsync(SettingsXmlActions.Source source, LicenseStatus license, CancellationToken token = default)
    {
        var info = Connection();
        SettingsXmlActions.ValidateLocalSource(source);
        var binding = NavigationModuleBinding.Authorize(NavigationNativeModule.Exchange, null, license, Flight);
        if (string.IsNullOrWhiteSpace(info.Database))
        {
            throw new ApiException(400, "database_required", "Wskaż bazę danych w ustawieniach połączenia.");
        }

        await using var connection = await OpenBusinessConnectionAsync(info, null, token);
        return await RunInLimitedBusinessTransactionAsync(connection, null, token, async (c, tx, info, token) =>
        {
            var context = await GetNavigationPermissionContextAsync(c, tx, info, token);
            // A read-only licence keeps the action visible but marks it unsupported with a reason,
            // so the menu still renders.
            Func<NavigationContextAction, NavigationContextAction> licensed = action => !license.ReadOnly
                ? action
                : action with
                {
                    Supported = false,
                    UnsupportedReason = "Bieżąca licencja pozwala tylko na podgląd."
                };
            var action = licensed(binding.Action);
            SettingsCurrencyMenu menu;
            try
            {
                menu = await SettingsXmlActions.ReadActiveCurrencyMenuAsync(
                    source,
                    c,
                    tx,
                    info.Database,
                    action,
                    token,
                    binding.Table);
            }
            catch (InvalidOperationException error)
            {
                throw new ApiException(409, "currency_menu_shape", error.Message);
            }
            // The codes are taken before filtering so visibility is judged against the full menu.
            var codes = menu.Currencies.Select(currency => currency.Code).ToArray();
            return menu with
            {
                Currencies = NavigationModuleVisibility.FilterVisibleItems(
                    menu.Currencies,
                    item => item.Code,
                    codes,
                    _programs?.VisibleBookmarks(NavigationNativeModule.Exchange, license),
                    license,
                    context,
                    binding.Table)
            };
        });
    }
}
