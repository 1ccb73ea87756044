using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace RalroRen.Web.Forms;

// Another version's ObjectForContextAsync moved whole from FormService.MenuSelectionAndNavigationForms.cs (BrowserCapabilityPlanner,
// FormLayoutCommands, BrowserStateSnapshot, BrowserNotificationHandler and the layout-override store exist nowhere
// here); FormService.MenuSelectionAndNavigationForms now runs this version's object commands (FormService.ObjectCommands.cs). Kept out of the build.
public sealed partial class FormService
{
    internal async Task<FormObjectResult> ObjectForContextAsync(
        FormLifecyclePlan plan, PascalExecutionContext context, FormSessionScope scope,
        FormObjectRequest request, SourceBrowserStore browsers, string ownerTable,
        CancellationToken ct, string? printVersion = null, string? parentPrintVersion = null)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(plan.Form, license);
        var module = plan.Form.Module;
        var button = SourceXmlButtons.ObjectButton(request.Button, request.ButtonItem, context, plan.Layout);
        var handler = request.ButtonItem is { } itemIndex
            ? button.Items.Single(i => i.Index == itemIndex).Handler
            : button.Handler;
        if (context.HostValues.GetValueOrDefault($"button:{button.Name}:Visible") == "false"
            || context.HostValues.GetValueOrDefault($"button:{button.Name}:Enabled") == "false")
            throw new ApiException(422, "form_button_unavailable",
                "Przycisk został ukryty lub wyłączony.");
        // A layout save writes the override, then applies any browser state snapshot under the
        // same operation id. Both happen inside a single mutation, after write and capability
        // checks.
        if (request.SaveLayout)
            return await _database.MutateAsync(_configuration, async (c, tx, info, token) =>
            {
                await ownerTable.ToLowerInvariant().AssertSafeObjectWriteAccess(module, c, tx, info, license, token);
                var table = SourceXmlButtons.ObjectTable(handler, context, ownerTable);
                foreach (var capability in BrowserCapabilityPlanner
                    .PlanPersistent(context.BrowserStates.Values, table))
                    await _configuration.RequireCapability(capability, module, license, c, tx, info, token);
                var transition = await _database.SaveLayoutOverrideAsync(c, tx, info, token);
                browsers.SetPendingOperation(transition.OperationId, scope);
                var result = FormLayoutCommands.ToResult(plan, transition, context);
                var snapshot = BrowserStateSnapshot.FromContext(context);
                Task? change = snapshot is null ? null : browsers.ApplyStateAsync(transition.OperationId, snapshot, module, license, c, tx, info, token);
                if (change is not null) await change;
                return result;
            }, true, ct);
        // Client notifications remain read-only. Any LayoutEditSave write is
        // reachable only through the validated Object pipeline branch above.
        return await _database.QueryAsync((c, tx, info, token) => BrowserNotificationHandler.ProcessAsync(
            plan, context, button, handler, scope, browsers, module, license, c, tx, info, token), ct);
    }
}
