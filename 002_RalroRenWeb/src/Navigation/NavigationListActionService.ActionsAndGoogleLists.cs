/*
 * Validates and runs list-level work for navigation items: counting a selection, starting a list
 * action, summarising a failed list script as a warning, and driving the Google Calendar, Google
 * Contacts and photo-list flows. Each entry point reads the current licence and refuses items or
 * programs it does not allow before it touches the database or a script. The Google flows take two
 * steps. The first call runs the list's Pascal handler against a narrow host and stores a
 * short-lived pending entry. The client answers with that entry's token, and the pending entry,
 * the list definition and its window must still match before any import, logout or contacts run.
 * Photo lists are kept as tokens too, and a review swaps the old token for a new one under a
 * shared lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ExcelDataReader;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// A list that is not sortable keeps its column layout but loses any sort: the column is
    /// cleared and the direction reset to ascending, so a saved sort cannot reach the query. A null
    /// layout stays null either way.
    /// </summary>
    internal static ColumnLayout? SortableLayout(NavigationItem definition, ColumnLayout? layout) => definition.Sortable ? layout : layout is null ? null : layout with { SortColumn = null, SortDescending = false };

    /// <summary>
    /// Counts the rows a set of panel filters would select. It refuses items that cannot carry a
    /// countable list with 422, including navigate-only items, dashboards, resource planners and
    /// modules the licence does not allow.
    /// </summary>
    public async Task<long> CountSelectionAsync(
        string module,
        string menu,
        string item,
        NavigationSelectionCountRequest request,
        CancellationToken ct
    ) {
        var definition = catalog.GetCurrent(module, menu, item);
        var license = await licenses.StatusAsync(ct);
        // Checked before the supported test, so a licence that lacks the item's bookmark fails
        // here rather than with the 422 below.
        programs?.RequireBookmark(definition.Bookmark, license);
        if (
            !definition.Supported
            || definition.NavigateOnly
            || definition.Table is null
            || definition.ViewKind is "dashboard" or "resource-planner"
            || programs?.AllowsModule(module, license, true) == false
        )
            throw new ApiException(
                422,
                "navigation_item_unsupported",
                definition.UnsupportedReason ?? "Ta pozycja nie zawiera obsługiwanej listy."
            );
        SourceFormProgramAccess.Require(configuration, programs, license, module, definition.Table);
        return await database.CountNavigationSelectionAsync(definition, license, request.Panels, ct);
    }

    /// <summary>
    /// A null definition makes the core look the item up in the catalog; callers that already hold
    /// the current definition go through the core directly.
    /// </summary>
    public Task<NavigationListActionResult> ActionAsync(string module, string menu, string item, NavigationListActionRequest request, CancellationToken ct = default) => ActionCoreAsync(module, menu, item, request, null, ct);

    private async Task<NavigationListActionResult> ActionCoreAsync(string module, string menu, string item, NavigationListActionRequest request, NavigationItem? currentDefinition, CancellationToken ct)
    {
        var definition = currentDefinition ?? catalog.GetCurrent(module, menu, item);
        var license = await licenses.StatusAsync(ct);
        programs?.RequireBookmark(definition.Bookmark, license);
        // Unlike the count check, navigate-only items pass here; the read refuses them with the
        // group message.
        if (
            !definition.Supported
            || definition.Table is null
            || definition.ViewKind is "dashboard" or "resource-planner"
            || programs?.AllowsModule(module, license, true) == false
        )
            throw new ApiException(
                422,
                "navigation_item_unsupported",
                definition.UnsupportedReason ?? "Ta pozycja nie zawiera obsługiwanej listy."
            );
        SourceFormProgramAccess.Require(configuration, programs, license, module, definition.Table);
        // Checked after the item and program checks, so a blank action on an unsupported item
        // reports the unsupported item first.
        if (string.IsNullOrWhiteSpace(request.Action))
            throw new ApiException(400, "navigation_action_required", "Nie podano czynności listy.");
        return await ActionWithDatabaseCancellationAsync(module, menu, item, definition, request, license, ct);
    }

    /// <summary>
    /// Builds the user-facing warning from a lifecycle report using only its first diagnostic. The
    /// hook chooses the opening sentence, and any diagnostic message is appended after a space.
    /// </summary>
    private static NavigationListScriptWarning? DescribeScriptWarning(ModuleLifecycleResult report)
    {
        var first = report.Diagnostics.FirstOrDefault();
        var diagnostic = first is null ? null : PascalErrorDescription.Diagnostic(first);
        var subject = report.Hook switch
        {
            "foninitialize" => "Nie wykonano czynności uruchamianej przy otwarciu listy.",
            "fonrefresh" or "buttonrefresh" => "Nie ukończono czynności wykonywanej przy odświeżaniu listy.",
            "prepare" => "Nie udało się przygotować skryptu listy.",
            var hook when hook.StartsWith("fongetcell_", StringComparison.OrdinalIgnoreCase) => "Nie udało się sformatować części komórek.",
            _ => "Nie udało się wykonać skryptu listy.",
        };
        var message = diagnostic is null ? subject : subject + " " + diagnostic.Message;
        // For these two task-list scripts, a stop at the path-modules host call inside the e-mail
        // routine gets its own message, which replaces the general sentence and the diagnostic
        // text.
        if (report.Hook == "foninitialize" && report.Source is "02_zaplanowane_zadania/zadania_list.pas" or "02_zaplanowane_zadania_valvonia/zadania_list.pas"
            && diagnostic?.Code == "unsupported_list_host" && diagnostic.HostFunction == "_PATH_MODULES" && string.Equals(diagnostic.Routine, "fwyslijEmailSi", StringComparison.OrdinalIgnoreCase))
        {
            message = "Nie ukończono sprawdzania cyklicznych przypomnień e-mail o zadaniach. Skrypt zatrzymał się przy ustalaniu ścieżki do szablonu wiadomości.";
        }
        var sourcePath = string.IsNullOrEmpty(diagnostic?.SourcePath) ? report.Source : diagnostic.SourcePath;
        // Keeps only the part after the last forward or back slash, for example "a/b\c.pas" gives
        // Max(1, 3) + 1 = 4 and so "c.pas". A path with no slash gives -1 + 1 = 0 and is kept
        // whole.
        var file = sourcePath[(Math.Max(sourcePath.LastIndexOf('/'), sourcePath.LastIndexOf('\\')) + 1)..];
        // The file name is reported only for ".pas" sources, and the line only when it is
        // positive. Hook and file go through ErrorRedaction.Identifier with a limit of 100.
        return new(message, ErrorRedaction.Identifier(report.Hook, 100), diagnostic?.Code, file.EndsWith(".pas", StringComparison.OrdinalIgnoreCase) ? ErrorRedaction.Identifier(file, 100) : null, diagnostic?.Routine, diagnostic?.Line is > 0 ? diagnostic.Line : null, report.ErrorId);
    }

    /// <summary>
    /// Accepts a Google login token only if it is exactly 64 characters long, names a pending entry
    /// of one of the two login kinds, and has not expired. The entry's form scope must also equal
    /// the scope rebuilt from the current database status, so a token from another user, branch or
    /// record is refused with 409. The result is true for the toggle login.
    /// </summary>
    internal async Task<bool> RequireGoogleListLoginAsync(string token, CancellationToken ct)
    {
        if (token.Length != 64
            || !_pending.TryGetValue(token, out var login)
            || login.InputKind is not (GoogleListLogin or GoogleListToggleLogin)
            || login.Expires <= DateTimeOffset.UtcNow)
            throw InvalidGoogleListLogin();
        var status = await database.GetStatusAsync(ct);
        if (FormSessionScope.From(status, login.Scope.Module, login.Scope.FormKey, login.Scope.RecordId) != login.Scope)
            throw InvalidGoogleListLogin();
        return login.InputKind == GoogleListToggleLogin;
    }

    /// <summary>
    /// Marked as a validation error so the client can show it as a message, telling the user to
    /// reopen the sync.
    /// </summary>
    private static ApiException InvalidGoogleListLogin() => new(409, "google_calendar_list_login", "Logowanie Google nie odpowiada tej opcji listy. Otwórz synchronizację ponownie.") { IsValidation = true };

    /// <summary>
    /// Runs a Google Calendar list action. There are two paths. The toggle path connects or
    /// disconnects the calendar after a yes/no question. The sync path imports the primary
    /// calendar's events over the range the script sets, or asks for a Google login first.
    /// </summary>
    private async Task<NavigationContextResult> SyncGoogleCalendarListAsync(
        NavigationItem list,
        NavigationContextAction action,
        NavigationContextRequest request,
        FormSessionScope scope,
        Func<NavigationItem> current,
        SourceThreadListWindow? window,
        Pending? confirmed,
        Action requireConfirmation,
        string? googleLoginToken,
        CancellationToken ct
    ) {
        if (googleCalendar is null) throw SourceGoogleCalendarSyncHost.Invalid();
        // The work stops when the request is cancelled or when the thread window's collector is
        // cancelled. Without a window, the database's source continuation token is used instead.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, window?.Collector.Cancellation ?? database.SourceContinuationCancellation);
        var token = cancellation.Token;
        var license = await licenses.StatusAsync(token);
        SourceFormProgramAccess.Require(
            configuration,
            programs,
            license,
            list.Module,
            list.Table
        );
        var source = list.ListScripts[0];
        var toggle = SourceGoogleCalendarSyncHost.MatchesToggle(list, action);
        var capabilities = toggle ? SourceGoogleCalendarToggleHost.Capabilities : SourceGoogleCalendarSyncHost.Capabilities;
        // Only the clicked handler is prepared, with the toggle or sync capabilities, so the
        // script can reach just that host.
        var script = startup.PrepareList(source.Module, source.File, capabilities, [action.Handler]);
        // The confirmed entry is compared with the script's source hashes before the script runs
        // again.
        RequireConfirmationSources(confirmed, script.SourceHashes);
        // The list definition and its window must be unchanged after the script ran; a stale list
        // is refused like a stale confirmation.
        void RequireFreshList()
        {
            if (!NavigationCatalog.SameSource(list, current())) throw InvalidConfirmation();
            database.RequireCurrentSourceListWindow(list, window);
        }
        // A question or a login step is a pending entry bound to this list, selection, window and
        // script; the login kinds are what RequireGoogleListLoginAsync accepts.
        string ConfirmationToken(string kind, string? stamp) => IssueInput(new Pending(request, list, scope,
            script.SourceHashes, [], DateTimeOffset.UtcNow.AddMinutes(5))
        { InputKind = kind, GoogleConnectionStamp = stamp, ThreadWindowBinding = window?.Token });
        NavigationContextResult ConfirmationRequired(string kind) => new(false, false, [], null, ConfirmationToken(kind, null))
        { OpenGoogleCalendarSync = true, ConnectGoogleCalendarOnly = kind == GoogleListToggleLogin };
        var status0 = await googleCalendar.StatusAsync(token, scope, googleLoginToken);
        // A login token that the calendar service does not report as ready for the list is
        // refused, so a half-finished login cannot continue the flow.
        if (googleLoginToken is not null && !status0.ListLoginReady) throw InvalidGoogleListLogin();
        var state = new PascalExecutionContext(
            new Dictionary<string, string>(),
            "0",
            list.Table,
            "List"
        ) {
            LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
            Cancellation = token,
        };
        if (toggle) {
            var host0 = new SourceGoogleCalendarToggleHost();
            state.Host = host0;
            script.Execute(action.Handler, state, [""]);
            // A handler that never asked for the toggle is treated as an invalid host call, and
            // nothing is connected or disconnected.
            if (!host0.Requested) throw SourceGoogleCalendarSyncHost.Invalid();
            RequireFreshList();
            // Coming back with a login token means the connection just succeeded, so no question
            // is asked.
            if (googleLoginToken is not null)
                return new(true, false, [new("info", "Połączono Kalendarz Google.")]);
            if (confirmed?.InputKind != GoogleListToggle) {
                // The buttons return "6" for yes and "7" for no, and closing the box counts as
                // "7". The wording depends on whether the profile is already connected.
                var input = new NavigationInput("Kalendarz Google", status0.Connected ? "Odłączyć Kalendarz Google w tym profilu?" : "Połączyć Kalendarz Google i zezwolić na odczyt zdarzeń?", "", [new("6", "Tak"), new("7", "Nie")]) { Kind = "messagebox", MessageIcon = "question", CloseValue = "7" };
                // The connection stamp seen when asking goes into the pending entry, so the answer
                // can be matched to the same connection state.
                return new(false, false, [], input, ConfirmationToken(GoogleListToggle, status0.ConnectionStamp));
            }
            // If the connection changed between question and answer, the stamps differ and the
            // answer is refused.
            if (confirmed.GoogleConnectionStamp != status0.ConnectionStamp) throw InvalidConfirmation();
            // With no stamp the profile is not connected, so a yes opens a connect-only Google
            // login instead of a logout.
            if (status0.ConnectionStamp is null) return ConfirmationRequired(GoogleListToggleLogin);
            await googleCalendar.LogoutAsync(token, scope, status0.ConnectionStamp);
            return new(true, false, [new("info", "Odłączono Kalendarz Google.")]);
        }
        // Calendars are listed only when reading events is allowed. Otherwise the host sees an
        // empty list.
        var calendars = status0.EventsAllowed ? await googleCalendar.ListAsync(token, scope) : [];
        var host = new SourceGoogleCalendarSyncHost(state, status0, calendars);
        state.Host = host;
        script.Execute(action.Handler, state, [""]);
        RequireFreshList();
        // The script may ask for the settings window, and the user then goes through the Google
        // login step instead of an import.
        if (host.OpenSettings) return ConfirmationRequired(GoogleListLogin);
        if (host.Range is not { } range || status0.GrantStamp is not { } status) throw SourceGoogleCalendarSyncHost.Invalid();
        // Take(2) is enough to tell exactly one primary calendar from none or several, without
        // counting them all.
        var selected = calendars.Where(calendar => calendar.Primary).Take(2).ToArray();
        if (selected.Length != 1)
            throw new ApiException(502, "google_calendar_provider", "Google nie zwrócił jednego głównego kalendarza do synchronizacji.");
        var batch = await googleCalendar.ReadEventsAsync(selected[0].Id, range.From, range.Until, scope, status, token);
        // The event grant wraps the whole database mutation.
        var imported = await googleCalendar.WithEventGrantAsync(batch, scope, token => database.MutateAsync(configuration, async (c, tx, info, cancel) =>
        {
            // The import runs in its own transaction with the licence and program access read
            // again, so the rows it writes commit or roll back together.
            var importLicense = await licenses.StatusAsync(cancel, false);
            SourceFormProgramAccess.Require(configuration, programs, importLicense, list.Module, list.Table);
            return await database.ImportGoogleCalendarAsync(c, tx, info, scope, importLicense, batch.Events, cancel);
        }, true, token), token);
        // The range end is exclusive. Going back one second gives the last day that is included,
        // so an Until at midnight shows the day before it.
        var firstDay = range.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var lastDay = range.Until.AddSeconds(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The conflicts part is added to the summary only when at least one link was skipped.
        var summary = new PascalMessage("info", $"Zakres z definicji: {firstDay} – {lastDay}. Dodano: {imported.Added}, zaktualizowano: {imported.Updated}." + (imported.Conflicts > 0 ? $" Pominięto niejednoznaczne lub usunięte powiązania: {imported.Conflicts}." : ""), "Kalendarz Google");
        return new(
            true,
            host.Refresh && list.Table == "dk_planner" && imported.Added + imported.Updated > 0,
            [.. state.Messages, summary]
        );
    }

    /// <summary>
    /// Runs a Google Contacts list action in two calls. The first returns a pending run token that
    /// is valid for ten minutes. The second, carrying a confirmed run entry, starts the contacts
    /// sync.
    /// </summary>
    private async Task<NavigationContextResult> GoogleContactsListAsync(
        NavigationItem list,
        NavigationContextAction action,
        NavigationContextRequest request,
        FormSessionScope scope,
        Func<NavigationItem> current,
        SourceThreadListWindow? window,
        Pending? confirmed,
        CancellationToken ct
    ) {
        // Unlike the calendar flow, a missing contacts service is reported as a 500 configuration
        // error.
        if (googleContacts is null) throw new ApiException(500, "google_contacts_not_configured", "Import kontaktów Google nie jest skonfigurowany.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, window?.Collector.Cancellation ?? database.SourceContinuationCancellation);
        var token = cancellation.Token;
        var license = await licenses.StatusAsync(token);
        SourceFormProgramAccess.Require(configuration, programs, license, list.Module, list.Table);
        var source = list.ListScripts[0];
        var script = startup.PrepareList(source.Module, source.File, GoogleContactsListHost.Capabilities, [action.Handler]);
        var state = new PascalExecutionContext(new Dictionary<string, string>(), "0", list.Table, "List") {
            LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
            Cancellation = token,
        };
        var host = new GoogleContactsListHost();
        state.Host = host;
        // The script only asks for the contacts sync; the client opens it when the host was asked,
        // and the sync runs once the window answers its run token with "6".
        if (!script.Execute(action.Handler, state, [""]).HookFound || !host.Requested) throw GoogleContactsListHost.Invalid();
        // The list definition and its window are checked on both calls, before any pending entry
        // is issued or used.
        if (!NavigationCatalog.SameSource(list, current())) throw InvalidConfirmation();
        database.RequireCurrentSourceListWindow(list, window);
        if (confirmed?.InputKind != GoogleContactsRun)
            return new(false, false, state.Messages.ToArray(), null, IssueInput(new Pending(request, list, scope, script.SourceHashes, [],
                DateTimeOffset.UtcNow.AddMinutes(10)) { InputKind = GoogleContactsRun, ThreadWindowBinding = window?.Token })) { OpenGoogleContactsSync = true };
        // The source hashes are checked only once a confirmed run entry is present.
        RequireConfirmationSources(confirmed, script.SourceHashes);
        var result = await googleContacts.RunAsync(scope, token);
        // The list is refreshed when at least one contact was added or updated. Any conflict turns
        // the message into a warning.
        return new(true, result.Added + result.Updated > 0, [.. state.Messages, new PascalMessage(result.Conflicts > 0 ? "warning" : "success",
            $"Kontakty Google. Dodano {result.Added}, zaktualizowano lokalnie {result.Updated}, wysłano {result.Exported}, potwierdzono {result.Confirmed}, konflikty {result.Conflicts}, odłączono {result.Disconnected}.")]);
    }

    /// <summary>
    /// Opens a photo list for a context action. It reviews the list with no field values, stores
    /// the review under a new token, and returns the fields the client should render.
    /// </summary>
    private async Task<SourcePhotoListCommand> BeginPhotoListAsync(NavigationItem definition, NavigationContextAction action, SourceThreadListWindow? window, CancellationToken ct)
    {
        // A photo list needs the forms service and a thread window. Without either, it is reported
        // as expired.
        if (forms is null || window is null) throw PhotoListExpired();
        var review = await forms.ReviewPhotoListAsync(
            definition.Module,
            definition.Menu,
            definition.Name,
            action.Key,
            null,
            ct,
            window
        );
        if (!NavigationCatalog.SameSource(definition, review.List)) throw PhotoListExpired();
        var token = AddPhotoList(review);
        var plan = review.Source.Plan;
        return new SourcePhotoListCommand(
            token,
            plan.MaximumSize,
            plan.AutoCamera,
            plan.Fields.Where(field => field.Visible).Select(field => new SourcePhotoListFieldCommand(field.Name, field.Caption, field.Editor, field.Default, field.Enabled, field.Options) {
                KeyUp = field.Editable && plan.Methods.Contains("fonkeyup_do" + field.Name, StringComparer.OrdinalIgnoreCase),
                Change = field.Editable && plan.Methods.Contains("fonchange_do" + field.Name, StringComparer.OrdinalIgnoreCase),
            }).ToArray());
    }

    /// <summary>
    /// Re-reviews a stored photo list with the submitted field values. The review keeps the stored
    /// action, window and reference time, plus the values of linked fields that are still active.
    /// </summary>
    internal async Task<object> ReviewPhotoListAsync(string module, string menu, string item, SourcePhotoListReviewRequest request, CancellationToken ct)
    {
        if (forms is null) throw PhotoListExpired();
        CheckPhotoFields(request.Fields);
        var current = await GetPhotoListAsync(module, menu, item, request.Token, request.ThreadWindow, null, ct);
        var linked = ActivePhotoLinks(current, request.Fields);
        var review = await forms.ReviewPhotoListAsync(
            module,
            menu,
            item,
            current.Review.Action,
            request.Fields,
            ct,
            current.Review.Window,
            current.Review.Source.ReferenceTime,
            linked.ToDictionary(pair => pair.Key, pair => pair.Value.Value)
        );
        // A review whose source differs from the stored one means the list changed, and the photo
        // list is reported as expired.
        if (!current.Review.SameSource(review)) throw PhotoListExpired();
        // Taking the old token and adding the new one happen under the same lock, so concurrent
        // reviews cannot both use one token.
        lock (_photoListGate)
        {
            TakePhotoList(request.Token, current);
            // The uploaded flag is true when the review's owner is "0".
            return new { photoListToken = AddPhotoList(review, linked), uploaded = review.Owner == "0" };
        }
    }
}
