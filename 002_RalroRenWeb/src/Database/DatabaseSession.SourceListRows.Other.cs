using System.Buffers.Text;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;

// The other version's planner cron tick (session-request host, SMS queue): kept out of the build;
// this version's planner occurrence is DatabaseSession.Workers.cs.
public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal Task<bool> RunSourcePlannerCronTickAsync(
        FormSessionScope owner, DateTime now, CancellationToken ct,
        SourcePlannerCronJob? scheduled = null)
    {
        if (!SourcePlannerCronAvailable()) return Task.FromResult(false);
        var job = scheduled ?? SourcePlannerCronJob.Sms;
        // Only known jobs are accepted. A job passed from outside the catalogue is refused rather
        // than run.
        if (!SourcePlannerCronJob.All.Contains(job))
            throw new ArgumentOutOfRangeException(nameof(scheduled));
        var configuration = _schemaConfiguration;
        var messages = new List<PascalMessage>();
        return MutateAsync(
            configuration,
            async (c, tx, info, innerCt) =>
            {
                // Messages already gathered by earlier attempts are kept. Only those added during
                // this attempt are rolled back when it is skipped.
                var before = messages.Count;
                bool domain;
                try
                {
                    await QueueSourcePlannerEmailsAsync(c, tx, info, owner, now, id =>
                    {
                        var host = new InvoiceFormPascalHost(this, info, _schemaConfiguration, owner,
                            _sourcePlannerCronCatalog!.BindingSnapshot());
                        host.HandleSessionRequest(
                            new PascalHostRequest(PascalHostOperation.OpenList, GooglePlanner, null, 1,
                                [new PascalHostInputValue { Name = "docprim", Type = "0", Value = id }]));
                        return (new PascalExecutionContext(host), host);
                    }, context =>
                    {
                        for (var index = before; index < messages.Count; index++)
                            context.ToastMessages!.Add(messages[index]);
                    }, innerCt);
                    domain = await QueueSourcePlannerSmsAsync(c, tx, info, owner,
                        configuration, now, innerCt);
                }
                catch (ApiException ex)
                {
                    // A domain error skips the tick instead of failing it. The delegate returns
                    // false, and the messages it produced are dropped.
                    Debug.WriteLine($"Skipped scheduled planner cron {job.Name}: {ex.Message}");
                    messages.RemoveRange(before, messages.Count - before);
                    return false;
                }
                return domain;
            },
            true, ct, IsolationLevel.ReadCommitted, null,
            () =>
            {
                // Messages are published only after the mutation completes, then cleared so a
                // later run does not send them again.
                PublishCronToasts(messages, true);
                messages.Clear();
            });
    }
}
