using System.Data;
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Devices;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial class AddressLayoutWritePlan
    {
        public DatabaseSession owner = null!;
        public NavigationItem list = null!;
        public NavigationContextAction action = null!;
        public Printing.AddressLayoutSaveRequest request = null!;
        public Func<CancellationToken, Task> requireProgram = null!;

        public async Task<string> ExecuteAsync(
            DbConnection c,
            DbTransaction? transaction,
            ConnectionInfo info,
            CancellationToken token)
        {
            var scope = await owner.RequireFormScopeAsync(
                c,
                transaction,
                info,
                list.Module,
                $"{list.Menu}/{list.Name}",
                "List",
                request.Scope,
                token);

            await requireProgram(token);
            // Print permission and table access are checked before any catalog or license read, so
            // a rejected user costs no further queries.
            await owner.RequireApplicationPrintAsync(c, transaction, info, token);
            await owner.RequireTableAllowedAsync(list.Table, token, true);

            var catalog = await ReadCatalogAsync(
                c,
                transaction,
                info.Database,
                token);
            var context = await owner.ReadNavigationPermissionContextAsync(
                c,
                transaction,
                info.Database,
                catalog,
                scope.UserId,
                ct: token);
            var license = await owner._licenses.StatusAsync(token);
            // Context is evaluated with CurrentTable set to the list's table, and Single throws
            // unless exactly one action has the requested key.
            var action = NavigationContextMenus.Context(
                    list.ContextMenu,
                    license,
                    context with { CurrentTable = list.Table })
                .Single(a => a.Key == this.action.Key);
            // Any of an unusable license, a hidden or unsupported action, or a failed list
            // condition rejects with 403 before the layout is written.
            if (!license.CanUse
                || !action.Visible
                || !action.Supported
                || NavigationConditions.Rejection(list.Conditions, license, context)
                    is not null)
            {
                throw new ApiException(
                    403,
                    "labels_restricted",
                    "Brak bieżącego prawa konfiguracji tego wydruku.");
            }

            return await WriteAddressLayoutAsync(
                c,
                transaction,
                info,
                scope,
                request.Kind,
                request.Format,
                request.Layout,
                request.Revision,
                token);
        }
    }
}
