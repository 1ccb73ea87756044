/*
 * Runs list-level actions for navigation lists. This part covers four things: the KSeF invoice
 * status refresh run through the invoice list's Pascal script under a narrow write filter, saving
 * and preparing envelope and label print layouts, building per-record address rows, and
 * recognising the Allegro draft action on the warehouse list. The fields keep pending dialog,
 * delete, trash, resource, training and photo-list state keyed by string, beside single-slot
 * semaphores and lock objects. RefreshKsefStatusesAsync hands a callback to DatabaseSession, which
 * supplies the connection, transaction and application identity and receives a predicate reporting
 * whether the script hook actually ran.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Mail;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Attachments;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService(
    NavigationCatalog catalog,
    DatabaseSession database,
    IConfiguration configuration,
    RalroRen.Web.Licensing.LicenseService licenses,
    ModuleStartupRuntime startup,
    ProgramSelection? programs,
    ErrorJournal errors,
    FormCatalog formCatalog,
    RalroRen.Web.Printing.PrintJobStore printJobs,
    RalroRen.Web.Forms.SourceBrowserStore browsers,
    FormService forms,
    ColumnSettings columns,
    RalroRen.Web.Modules.SourceArtifactCache cache,
    ReferenceCurrencyImport currencyImport,
    RalroRen.Web.Printing.SourceZplPrinter zpl,
    ColumnCatalog columnCatalog,
    GoogleCalendarConnection googleCalendar,
    GoogleContactsSync googleContacts,
    SourceGalvenoClient galveno,
    AttachmentFtp ftp,
    SourceTaskReminderDelivery? reminderDelivery)
{
    const string AllegroDraftTable = "dk_allegro";
    const string AllegroAccounts = "dk_allegro_konta";
    const string AllegroTemplates = "dk_allegro_szab";
    const string GoogleListLogin = "google-calendar-list-login";
    const string GoogleListToggle = "google-calendar-list-toggle";
    const string GoogleListToggleLogin = "google-calendar-list-toggle-login";
    const string GoogleContactsRun = "google-contacts-run";
    /// <summary>
    /// Uses the ordinal comparer, so keys differ by case.
    /// </summary>
    readonly Dictionary<string, PhotoListTicket> _photoLists = new(StringComparer.Ordinal);
    readonly object _photoListGate = new();
    readonly SourceScannerStore<ListScanner> _listScanners = new();
    const string DeclaredConfirmation = "xml-action-confirmation";
    readonly ConcurrentDictionary<string, RecordDialogPending> _recordDialogs = new();
    /// <summary>
    /// Created with one slot and a maximum of one, so only one holder at a time.
    /// </summary>
    readonly SemaphoreSlim _recordDialogSlots = new(1, 1);
    readonly ConcurrentDictionary<string, Pending> _pending = new();
    readonly object _inputGate = new();
    readonly SourceFileInputs _listFiles = new();
    int _warming;
    readonly ConcurrentDictionary<string, PendingDelete> _deletePending = new();
    readonly ConcurrentDictionary<string, PendingTrash> _trashPending = new();
    readonly ConcurrentDictionary<string, ResourcePending> _resourcePending = new();
    readonly Dictionary<string, ResourceReply> _resourceReplies = new();
    readonly SemaphoreSlim _resourceActionGate = new(1, 1);
    readonly ConcurrentDictionary<string, TrainingPending> _trainingPending = new();

    /// <summary>
    /// Only the dk_faktury list of module 04_faktury gets the KSeF status refresh.
    /// </summary>
    private static bool HasKsefStatusMaintenance(NavigationItem definition) =>
        definition.Module == "04_faktury" && definition.Table == "dk_faktury";

    /// <summary>
    /// Returns "executed" when the script hook ran, and "hook_absent" when access, licence or
    /// source checks fail, the hook is missing, or the user lacks write roles. It returns
    /// "unsupported" with diagnostics when the script breaks the write filter or another API error
    /// occurs.
    /// </summary>
    private async Task<ModuleLifecycleResult> RefreshKsefStatusesAsync(NavigationItem definition, CancellationToken ct)
    {
        // Captured by the callback and read through the () => completed predicate passed alongside
        // it; it becomes true only after the script finds its hook.
        var completed = false;
        try
        {
            return await database.RefreshInvoiceStatusesAsync(configuration, definition, async (connection, transaction,
                info, application, token) =>
            {
                var license = await licenses.StatusAsync(token);
                // Skips the run with "hook_absent" if the "modules" program is not configured,
                // either module is refused by the licence, or the catalog's current definition no
                // longer has the same source as the one passed in.
                if (!ProgramSelection.ConfiguredModule(configuration, "modules")
                    || programs?.AllowsModule("modules", license) == false
                    || programs?.AllowsModule(definition.Module, license, true) == false
                    || !NavigationCatalog.SameSource(definition,
                        catalog.GetCurrent(definition.Module, definition.Menu, definition.Name)))
                    return new("hook_absent", "04_faktury/faktury_list.pas", "buttonrefresh", "",
                        Array.Empty<PascalDiagnostic>(), Array.Empty<PascalMessage>());
                // The script runs on an empty row with record id "0" in List mode; KsefBatch and
                // the login identity come from the application session.
                var context = new PascalExecutionContext(new(), "0", "dk_faktury", "List")
                {
                    LoginIdentity = new(application.User.Id, application.Branch?.Id),
                    KsefBatch = true
                };
                // The licence's developer flag reaches the script as the string "true" or "false".
                context.HostValues["list:developer"] = license.Developer ? "true" : "false";
                // Set by the StageUpdateMarker handler below and read by the write filter, so
                // setupdate's write passes only after the matching marker was staged.
                string? updateMarker = null;
                // Each statement reaching the filter callback is checked by ValidateStatement for
                // the tables it writes. Only three single-table writes pass, each from one fixed
                // unit and routine: dk_faktury_ksef, dk_updates when the staged marker equals
                // "dk_variablesnawypadek1" plus the user id, and the dk_variables timestamp
                // updates. Anything else throws, and the catch below turns that into
                // "unsupported".
                var host = new NavigationPascalHost(context, connection, transaction, info, [], true, token, null,
                    sql =>
                    {
                        var writes = PascalDatabaseHost.ValidateStatement(sql, info.Database, true);
                        var caller = context.ActiveHostCallSite;
                        var unit = caller?.UnitName.ToLowerInvariant();
                        var routine = caller?.Routine.ToLowerInvariant();
                        if (writes is { Count: 1 } && writes[0] == "dk_faktury_ksef" && unit == "functions_ksef_desktop"
                            && routine == "synchronizujdk_faktury_status_ksef")
                            return;
                        if (writes is { Count: 1 } && writes[0] == "dk_updates" && unit == "functions_wspolne"
                            && routine == "setupdate" && updateMarker == "dk_variablesnawypadek1" + application.User.Id)
                            return;
                        if (writes is { Count: 1 } && writes[0] == "dk_variables" && unit == "functions_synch"
                            && routine == "synchronizujtabele" && IsKsefVariableTimestampUpdate(sql))
                            return;
                        throw new PascalRuntimeException([new(
                            "ksef_refresh_write_scope",
                            $"Odświeżanie KSeF może zapisać statusy faktur i znaczniki synchronizacji ustawień. Próba zapisu: {caller?.UnitName}.{caller?.Routine} → {string.Join(", ", writes!)}.")]);
                    },
                    configuration, license, null, null, null, null, 200)
                {
                    Buffers = database.SourceBuffers,
                    SourceModule = definition.Module
                };
                // The handler records the marker and returns false; the filter then uses that
                // marker to allow the setupdate write.
                host.Database.StageUpdateMarker = marker =>
                {
                    updateMarker = marker;
                    return false;
                };
                context.Host = host;
                // The plan is prepared only for the pobierzStatusyKsef entry of faktury_list.pas.
                var plan = startup.PrepareList(definition.Module, "faktury_list.pas", NavigationPascalHost.Capabilities,
                    ["pobierzStatusyKsef"]);
                var result = await plan.ExecuteAsync("pobierzStatusyKsef", context, "ksef_desktop_status_refresh");
                // A rollback request left by the script is thrown as a source abort failure
                // instead of being returned as a normal result.
                if (context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
                    throw PascalDatabaseHost.SourceAbortFailure(context);
                completed = result.HookFound;
                return new ModuleLifecycleResult(completed ? "executed" : "hook_absent",
                    "04_faktury/faktury_list.pas", "buttonrefresh", result.Result, Array.Empty<PascalDiagnostic>(),
                    context.Messages.ToArray());
            }, () => completed, new ModuleLifecycleResult("hook_absent", "04_faktury/faktury_list.pas",
                "buttonrefresh", "", Array.Empty<PascalDiagnostic>(), Array.Empty<PascalMessage>()), ct);
        }
        catch (PascalRuntimeException ex)
        {
            return new("unsupported", "04_faktury/faktury_list.pas", "buttonrefresh", "", ex.Diagnostics,
                Array.Empty<PascalMessage>());
        }
        catch (ApiException ex) when (ex.Code is "write_not_authorized" or "application_write_role")
        {
            return new("hook_absent", "04_faktury/faktury_list.pas", "buttonrefresh", "", Array.Empty<PascalDiagnostic>(),
                Array.Empty<PascalMessage>());
        }
        catch (ApiException ex)
        {
            return new("unsupported", "04_faktury/faktury_list.pas", "buttonrefresh", "",
                new[] { new PascalDiagnostic(ex.Code, ex.Message) }, Array.Empty<PascalMessage>());
        }
    }

    /// <summary>
    /// Lower-cased exact tokens must match one of two fixed shapes. For "UPDATE dk_variables SET
    /// synch_time=now() WHERE id IN (5,12)" the ids slice is ["5", ",", "12"]: its length of 3 is
    /// odd, positions 0 and 2 are positive longs and position 1 is a comma, so the result is true.
    /// "IN ()" gives length 0 and "IN (0)" fails id &gt; 0, so both return false.
    /// </summary>
    private static bool IsKsefVariableTimestampUpdate(string sql)
    {
        var tokens = PascalDatabaseHost.ExactTokens(sql).Select(token => token.ToLowerInvariant()).ToArray();
        if (tokens is ["update", "dk_variables", "set", "modyf_time", "=", "now", "(", ")", "where", "ifnull", "(",
            "modyf_time", ",", "'1999-12-30'", ")", "<", "'2000-12-30'"])
            return true;
        // NumberStyles.None rejects signs, spaces and separators inside an id token.
        if (tokens is ["update", "dk_variables", "set", "synch_time", "=", "now", "(", ")", "where", "id", "in", "(", .. var ids, ")"]
            && ids.Length % 2 == 1
            && ids.Select((value, index) => index % 2 == 1
                ? value == ","
                : long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0)
                .All(valid => valid))
            return true;
        return false;
    }

    /// <summary>Zapisuje jawnie wybrany układ koperty lub nalepek do kontekstu użytkownika i formatu.</summary>
    public async Task<object> SaveAddressLayoutAsync(string module, string menu, string item,
        RalroRen.Web.Printing.AddressLayoutSaveRequest? request, CancellationToken ct = default)
    {
        // Layout, scope, format and revision must all be present, the revision at most 64
        // characters, and the kind either envelopes or labels.
        if (request?.Layout is null || request.Scope is null || request.Format is null || request.Revision is null
            || request.Revision.Length > 64 || request.Kind is not ("envelopes" or "labels"))
            throw new ApiException(400, "address_layout", "Brak poprawnych ustawień układu.");
        request.Layout.Validate();
        // Envelopes are also checked against the size of a known envelope format. Labels are
        // checked through ValidateLabels with a one-record request built from the layout's width,
        // height and format.
        if (request.Kind == "envelopes")
        {
            if (!SourceObjectCommands.Envelopes.TryGetValue(request.Format, out var size))
                throw new ApiException(400, "envelope_options", "Niepoprawny format koperty.");
            request.Layout.Validate(size.W, size.H);
        }
        else ValidateLabels(new(["1"], request.Layout.Width, request.Layout.Height, 1, 0, 1, request.Format));
        // The list must be supported, have a table and not be navigate-only.
        var list = catalog.GetCurrent(module, menu, item);
        if (!list.Supported || list.Table is null || list.NavigateOnly)
            throw new ApiException(422, "labels_list", "Wybierz obsługiwaną listę.");
        // Exactly one context action may match the kind and format; SingleOrDefault throws if more
        // than one does.
        var action = list.ContextMenu.SingleOrDefault(a => a.Kind == request.Kind && a.PrintFormat == request.Format)
            ?? throw new ApiException(404, "labels_missing", "Lista nie definiuje tego wydruku.");
        // Program access is checked here and again inside the save through the callback, using the
        // save's own token.
        SourceFormProgramAccess.Require(configuration, programs, await licenses.StatusAsync(ct), module, [list.Table]);
        return new
        {
            Revision = await database.SaveAddressLayoutAsync(configuration, list, action, request,
                async token => SourceFormProgramAccess.Require(configuration, programs,
                    await licenses.StatusAsync(token), module, [list.Table]), ct)
        };
    }

    /// <summary>
    /// Record ids are paired with envelope rows by index, so ReadEnvelopeRows must return rows in
    /// the order of ids. For each id that parses as a long, one SELECT reads the layout's
    /// record-source columns that exist in the table and overwrites those row values. For ids ["7",
    /// "x"], only row 0 is queried with id=7. The cursor is freed even if reading fails.
    /// </summary>
    private IReadOnlyList<Dictionary<string, string>> AddressRows(PascalDatabaseHost sql,
        NavigationEnvelope envelope, string table, IReadOnlyList<string> ids, bool country, bool marking,
        string? sender)
    {
        var available = sql.Columns(table);
        var extra = RalroRen.Web.Printing.AddressPrintLayout.RecordSources
            .Where(available.ContainsKey).ToArray();
        return ReadEnvelopeRows(sql, envelope, table, ids).Select((row, index) =>
        {
            if (extra.Length != 0
                && long.TryParse(ids[index], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id))
            {
                var cursor = sql.Query("SELECT " + string.Join(',', extra.Select(f => "`" + f + "`"))
                    + " FROM `" + table + "` WHERE id=" + id.ToString(CultureInfo.InvariantCulture));
                try { if (!cursor.End) for (var i = 0; i < extra.Length; i++) row[extra[i]] = cursor.Cell(i); }
                finally { cursor.InvokeMember("Free"); }
            }
            return RalroRen.Web.Printing.AddressPrintLayout.SourceRow(envelope.Template,
                new PascalExecutionContext(row, ids[index], table, "List"), country, marking, sender);
        }).ToArray();
    }

    /// <summary>
    /// A requested layout takes precedence over the saved profile. Without design mode and with no
    /// layout at all it returns (null, null). In design mode a missing layout becomes the default
    /// one for the given size, flagged as an envelope when kind is "envelopes".
    /// </summary>
    private static async Task<(RalroRen.Web.Printing.AddressPrintLayout? Layout,
        RalroRen.Web.Printing.AddressPrintDesign? Design)> PrepareAddressLayoutAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, FormSessionScope scope, string kind, string format,
        decimal width, decimal height, RalroRen.Web.Printing.AddressPrintLayout? requested,
        bool design, Func<IReadOnlyList<Dictionary<string, string>>> readRows, CancellationToken ct)
    {
        var profile = await DatabaseSession.ReadAddressLayoutAsync(c, tx, info, scope, kind, format, ct);
        var layout = requested ?? profile.Layout;
        if (!design && layout is null) return (null, null);
        layout ??= RalroRen.Web.Printing.AddressPrintLayout.Default(width, height, kind == "envelopes");
        // Outside design mode a layout must match the chosen width and height exactly; for
        // example, a 110 × 220 layout used with 114 × 162 returns 422.
        if (!design && (layout.Width != width || layout.Height != height))
            throw new ApiException(422, "address_layout_size", $"Zapisany układ ma {layout.Width} × {layout.Height} mm. Wybierz te wymiary lub otwórz Edytuj układ.");
        // Label layouts in design mode are validated without size limits; every other case is
        // checked against width and height.
        layout.Validate(design && kind == "labels" ? null : width, design && kind == "labels" ? null : height);
        if (!design) return (layout, null);
        // readRows is called only in design mode and must return at least one row, because the
        // design is built from the first.
        return (layout, RalroRen.Web.Printing.AddressPrintLayout.Design(layout, readRows()[0], profile.Revision, scope));
    }

    /// <summary>
    /// Matches only list item1 of menu1 in 03_magazyn on dk_magazyn together with the writable,
    /// supported, non-toolbar Pascal action menu1/x9. The handler name is compared without regard
    /// to case.
    /// </summary>
    internal static bool AllegroDraftAction(NavigationItem? list, NavigationContextAction? action) =>
        list is { Module: "03_magazyn", Menu: "menu1", Name: "item1", Table: "dk_magazyn" }
        && action is
        {
            Key: "menu1/x9",
            Kind: "pascal",
            Toolbar: false,
            ReadOnly: false,
            Supported: true
        }
        && action.Handler.Equals("przeniesDoPrzygotowanych", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the hook search for the handler reports the status "missing-in-uses".
    /// </summary>
    internal static bool AllegroDraftFallback(NavigationContextAction action, PascalPreparedScript plan) =>
        plan.DescribeHookSearch(action.Handler).Status == "missing-in-uses";

    private static ApiException AllegroDraftAccess()
    {
        return new ApiException(
            403,
            "allegro_draft_access",
            "Brak dostępu do przygotowania ofert z zaznaczonych produktów lub ustawień Allegro.");
    }
}
