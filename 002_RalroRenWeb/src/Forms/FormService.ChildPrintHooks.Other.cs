using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using IO = System.IO;

namespace RalroRen.Web.Forms;

// Another version's ApplyChildSchemaAsync moved whole from FormService.ChildPrintHooks.cs (ReceiveSourceQueriesAsync exists
// nowhere here); FormService.ChildPrintHooks now authorises the repair as NavigationListActionService.NativeListAndDeleteChecks does. Kept out of the build.
public sealed partial class FormService
{
    private async Task ApplyChildSchemaAsync(SourceMenuSchemaWork work, CancellationToken ct)
    {
        // The plan must still be pending, must be this exact schema instance, and must be a
        // rebuild that has a flow attached.
        var pending = _childSourcePending.GetValueOrDefault(work.Token) ?? throw new ApiException(409, "child_context_expired", "Wygasł plan migracji.");
        if (!ReferenceEquals(pending.Schema, work.Schema) || pending.InputKind != "schema-rebuild" || pending.Flow == null)
            throw new ApiException(409, "menu_schema_scope", "Plan nie należy do tej operacji.");
        // The work stops when either the request or the pending flow is cancelled.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, pending.Flow.Context.Cancellation);
        try
        {
            using var lease = await _sessions.AcquireAsync(pending.Session, pending.Scope, cancellation.Token);
            await work.Schema.ApplyAsync(_database, _configuration, async (connection, transaction, info, objectName, token) =>
            {
                await ReceiveSourceQueriesAsync(pending.Flow, connection, transaction, info, lease.Scope.RecordId, false, true, token, ["/" + objectName, Path.GetFileNameWithoutExtension(lease.Scope.Module), "/sql", "/migracje"]);
            }, cancellation.Token);
            return;
        }
        catch { if (_childSourcePending.TryRemove(work.Token, out _)) pending.Flow.Dispose(); throw; }
    }
}
