/*
 * Opens the one selected scenario from a navigation list in the scenario editor, and runs the
 * warehouse document list's foninitialize script before that list is shown. Both paths do their
 * work inside a database callback. There they re-read the catalog entry and fail with 409 when its
 * source no longer matches the definition the caller holds. The warehouse path builds a Pascal
 * execution context bound to the callback's connection and transaction. It reports executed,
 * hook_absent, missing or unsupported, and returns null when maintenance does not apply or writes
 * are not authorized. The remaining static members are lookup tables and capability snapshots kept
 * beside these methods.
 */
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MailKit;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using SourceAutoHints = global::RalroRen.Web.Forms.SourceAutoHints;
using LicenseStatus = global::RalroRen.Web.Licensing.LicenseStatus;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Builds an unsupported refresh result that carries only the given diagnostics, with empty
    /// output and no messages.
    /// </summary>
    private static ModuleLifecycleResult RefreshFailure(IReadOnlyList<PascalDiagnostic> diagnostics) =>
        new ModuleLifecycleResult("unsupported", "modules/refresh.pas", "buttonrefresh", "", diagnostics, Array.Empty<PascalMessage>());

    private Task<NavigationContextResult> OpenListScenarioEditorAsync(NavigationItem definition,
        NavigationContextAction action, NavigationContextRequest request, FormSessionScope scope,
        CancellationToken owner, CancellationToken ct)
    {
        // The open must be a fresh one-shot request with exactly one valid physical row selected.
        // Any input, answer or dialog token marks it as a continuation, so it is rejected with
        // 400, as is a missing forms service.
        if (forms is null || request.SelectedIds is not { Count: 1 } || !SourceListRow.ValidPhysical(request.SelectedIds[0]) ||
            request.InputToken is not null || request.Answer is not null || request.DialogToken is not null)
        {
            throw new ApiException(400, "scenario_editor_selection", "Wybierz jeden scenariusz do edycji.");
        }
        // The edit check is exact and case-sensitive, so "Edit" in the actions does not enable
        // editing.
        if (!definition.Actions.Contains("edit", StringComparer.Ordinal))
            throw new ApiException(403, "scenario_editor_restricted", "Źródłowa lista wyłącza edycję scenariusza.");
        string id = request.SelectedIds[0];
        // Everything below runs inside the list script operation, which supplies the connection,
        // transaction and current session state used to issue the editor command.
        return database!.ListScriptOperationAsync(configuration!, definition, action, request.SelectedIds,
            request.Panels, scope, async (connection, transaction, info, current, token) =>
            {
                LicenseStatus licence = await licenses!.StatusAsync(token);
                NavigationItem fresh = catalog!.GetCurrent(definition.Module, definition.Menu, definition.Name);
                // The entry is re-read while the operation runs. If the source differs, or its
                // prepared handler script no longer needs a handoff to the scenario editor, the
                // user must reopen the option.
                if (!NavigationCatalog.SameSource(definition, fresh) ||
                    !SourceScenarioListEditor.NeedsHandoff(PrepareScript(fresh, action.Handler, licence)))
                {
                    throw new ApiException(409, "list_source_changed", "Źródło scenariusza zmieniło się. Otwórz opcję ponownie.");
                }
                // The permission check comes after the source check, so a changed source is
                // reported as 409 before any 403.
                if (!PascalPermissionScope.Check(2, definition.Table, id))
                    throw new ApiException(403, "scenario_editor_restricted", "Bieżące konto nie może edytować tego scenariusza.");
                // The owner token is passed apart from the operation token, and the issued command
                // goes back to the caller through OpenRequested.
                FormOpenCommand command = await forms.IssueScenarioEditorAsync(current, id, connection,
                    transaction, info, licence, owner, token);
                return new NavigationContextResult(true, false, Array.Empty<PascalMessage>()) { OpenRequested = command };
            }, ct);
    }

    private async Task<ModuleLifecycleResult?> InitializeWarehouseListAsync(NavigationItem definition,
        CancellationToken ct, SourceThreadListWindow? threadWindow = null)
    {
        // Lists that don't match the warehouse document shape skip initialization entirely and
        // yield null.
        if (!HasWarehouseMaintenance(definition))
            return null;
        // Declared outside the callback so that the second delegate passed to
        // WarehouseMaintenanceAsync can read the outcome after the callback returns.
        ModuleLifecycleResult? result = null;
        try
        {
            return await database!.WarehouseMaintenanceAsync(configuration!, definition, async (connection, transaction,
                info, application, token) =>
            {
                LicenseStatus licence = await licenses!.StatusAsync(token);
                SourceFormProgramAccess.Require(configuration!, programs, licence, definition.Module,
                    definition.Table, "dk_magazyn_lista", "dk_magazyn_lista_kat_rel");
                // Access to the list tables and to the system updates table is required before any
                // script runs.
                SourceFormProgramAccess.Require(configuration!, programs, licence, "00_system", "dk_updates");
                // The comparison with false means a null programs service skips the module check,
                // while a definite refusal aborts with 409.
                if (programs?.AllowsModule(definition.Module, licence, true) == false ||
                    !NavigationCatalog.SameSource(definition, catalog!.GetCurrent(definition.Module, definition.Menu, definition.Name)))
                {
                    throw new ApiException(409, "list_source_changed", "Menu lub program zmienił się przed uruchomieniem listy. Otwórz ją ponownie.");
                }
                PascalExecutionContext context = new(new Dictionary<string, string>(), "0", definition.Table, "List")
                {
                    LoginIdentity = new PascalLoginIdentity(application.User.Id, application.Branch?.Id)
                };
                // Binds the optional thread window to the context before the host is built on it.
                database.BindSourceListWindow(context, definition, threadWindow);
                context.HostValues["list:developer"] = licence.Developer ? "true" : "false";
                // Every SQL statement the script issues passes through
                // WarehouseListWrites.Validate with this same context.
                context.Host = new NavigationPascalHost(context, connection, transaction, info, Array.Empty<string>(),
                    true, token, null, sql => WarehouseListWrites.Validate(context, sql), configuration, licence,
                    null, null, null, null, 200) { Buffers = database.SourceBuffers };
                try
                {
                    PascalPreparedScript script = PrepareScript(definition, "foninitialize", licence);
                    // Checks whether the prepared script declares foninitialize. Without it the
                    // result is hook_absent with empty output, and only a present hook is executed
                    // and has its messages collected.
                    result = script.ForHooks("foninitialize").HookSignatures.ContainsKey("foninitialize")
                        ? new ModuleLifecycleResult("executed", "03_magazyn/lista_dok.pas", "foninitialize",
                            ExecuteHook(script, "foninitialize", context), Array.Empty<PascalDiagnostic>(), context.Messages.ToArray())
                        : new ModuleLifecycleResult("hook_absent", "03_magazyn/lista_dok.pas", "foninitialize", "",
                            Array.Empty<PascalDiagnostic>(), Array.Empty<PascalMessage>());
                    // When execution flagged the transaction for rollback, the failure built from
                    // the context is thrown instead of returning a result.
                    if (context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
                        throw PascalDatabaseHost.SourceAbortFailure(context);
                }
                catch (PascalRuntimeException exception)
                {
                    // Any diagnostic with code source_missing makes the result missing. Other
                    // runtime failures become unsupported, with the diagnostics kept and no
                    // messages.
                    result = new ModuleLifecycleResult(exception.Diagnostics.Any(d => d.Code == "source_missing")
                        ? "missing" : "unsupported", "03_magazyn/lista_dok.pas", "foninitialize", "", exception.Diagnostics,
                        Array.Empty<PascalMessage>());
                }
                return result;
            }, () => result?.Executed == true, ct);
        }
        catch (ApiException exception) when (exception.Code is "write_not_authorized" or "application_write_role")
        {
            return null;
        }
    }

    /// <summary>
    /// Matches only when module and table fit, there are no lifecycle diagnostics, and the list
    /// pattern holds exactly one script, 03_magazyn/lista_dok.pas. A second script makes it false.
    /// </summary>
    internal static bool HasWarehouseMaintenance(NavigationItem definition) =>
        definition is { Module: "03_magazyn", Table: "dk_dokumenty", ListLifecycleDiagnostics.Count: 0, ListScripts: [
            { Module: "03_magazyn", File: "lista_dok.pas" } ] };

    /// <summary>
    /// NumberStyles.None accepts digits only. For example, "42" gives 42, while "-5", " 7", "",
    /// null or a value beyond long range all give 0.
    /// </summary>
    internal static long ParseHandle(string? id) => long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long value) ? value : 0L;

    /// <summary>
    /// A snapshot of the navigation host capabilities with one extra function signature added to
    /// it.
    /// </summary>
    private static readonly PascalHostCapabilities TaskReminderCapabilities =
        NavigationPascalHost.Capabilities.Snapshot(new Dictionary<string, PascalHostFunctionSignature>
        {
            ["fwyslijEmailSi"] = new("string", 3, 3, true)
        });

    /// <summary>
    /// Each pair links a field name to a table name.
    /// </summary>
    private static readonly (string Field, string Table)[] AllegroPolicies =
    [
        ("id_szab_wysylki", "dk_allegro_szab_w"),
        ("id_reklamacji", "dk_allegro_rekl"),
        ("id_gwarancji", "dk_allegro_gwar"),
        ("id_zwrotu", "dk_allegro_zwroty")
    ];

    /// <summary>
    /// The delete hook names, kept in the order listed.
    /// </summary>
    private static readonly string[] DeleteHooks =
        ["fondeletebefore", "fondelete", "fondeleteafter", "fondeleteend"];
    /// <summary>
    /// Function names are matched case-insensitively, so a script may call "trim" or "TRIM".
    /// </summary>
    private static readonly HashSet<string> ResourceCallbackFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "GetTable", "GetValue", "GetValueTSL", "FieldExists", "TableExists", "ModuleExists", "CheckPermisions",
        "LoginUserID", "LoginUserOddzial", "GetUserName", "ActiveTableName", "ActiveHomeTableName", "GetFormID", "GetFormIDName",
        "GetVariable", "GetVariables", "GetConfig", "GetOptions", "GetBA", "SetBA", "GetProgramName", "GetProgramVersion",
        "TStringList.Create", "FreeAndNil", "Explode", "ExplodeString", "ExplodeStringParams", "GetStringParam", "Copy", "Trim",
        "UpperCase", "LowerCase", "StringReplace", "SR", "Pos", "PosEx", "Length", "IntToStr", "FloatToStr", "StrToInt", "StrToIntDef",
        "StrToFloat", "StrToFloatDef", "FormatFloat", "FormatDateTime", "DateTimeToStr", "DateToStr", "DateTimeToUnix",
        "UnixToDateTime", "Date", "Now", "GetDate", "GetNow", "StrToDate", "StrToDateTime", "StrToDateDef", "StrToDateTimeDef",
        "YearOf", "MonthOf", "DayOf", "DayOfWeek", "DayOfTheWeek", "DaysInMonth", "DaysInAMonth", "WeekOf", "StartOfTheWeek",
        "EncodeDate", "EncodeDateTime", "DecodeDate", "DecodeTime", "MinutesBetween", "SecondsBetween", "MilliSecondsBetween",
        "DaysBetween", "YearsBetween", "IncDay", "IncMonth", "IncD", "IncM", "IncY", "IncH", "IncMin", "IncSec", "IncMS", "SM",
        "SME", "ShowMessage", "ShowMessageInfo", "ShowMessageError", "ShowMessageTime", "SMEX", "Toast", "BH", "BalloonHint",
        "MyMessageBox", "MessageBox", "MyInputBox", "InputBox", "ShowConfirm"
    };
    /// <summary>
    /// The database lookup names, also matched case-insensitively. This set adds GetValue2 and
    /// GetValue3, which the function set lacks.
    /// </summary>
    private static readonly HashSet<string> ResourceCallbackDatabase = new(StringComparer.OrdinalIgnoreCase)
    {
        "GetTable", "GetValue", "GetValue2", "GetValue3", "GetValueTSL", "FieldExists", "TableExists"
    };
    /// <summary>
    /// These records are private and immutable. A photo choice set carries its field, kind,
    /// optional key code, input values and hint rows.
    /// </summary>
    private sealed record PhotoLinkedValue(string Field, string Anchor, string Value);
    private sealed partial record PhotoChoiceSet(string Field, string Kind, int? KeyCode,
        IReadOnlyDictionary<string, string> Input, IReadOnlyList<global::RalroRen.Web.Forms.SourceAutoHints.Row> Rows);
}
