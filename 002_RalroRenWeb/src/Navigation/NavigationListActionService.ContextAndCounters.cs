/*
 * Validates and consumes pending list-action confirmations, and drives the list context loop that
 * runs Pascal segments, list schema work and currency-import reference work. It also issues and
 * purges input tokens, builds the contract-owner virtual write, maps Pascal failures to API
 * errors, prepares list scripts and serves the record counters. Shared state is the `_pending`
 * dictionary of random hex tokens, plus `_recordDialogs`, `_recordDialogSlots` and `_listFiles`.
 * `IssueInput` registers a `Pending`, and `TakeActionConfirmation` consumes it.
 * `DiscardReferenceWork` or `PurgeInputs` also remove entries, dispose the flow and release its
 * file session.
 */
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Accepts a confirmation only if the stored pending entry still matches the live definition,
    /// scope, window and request. Panels are compared by their JSON text. On success the entry is
    /// removed and returned; any mismatch, an answer other than null, "6" or "7", or a failed
    /// removal gives the shared 409 error.
    /// </summary>
    private Pending TakeActionConfirmation(string token, Pending pending, NavigationItem definition,
        NavigationContextRequest request, FormSessionScope scope, string window)
    {
        // Expiry uses `<=`, so a confirmation arriving exactly at `Expires` is already rejected.
        bool changed = pending.Expires <= DateTimeOffset.UtcNow || pending.Scope != scope ||
            pending.ThreadWindowBinding != window || !NavigationCatalog.SameSource(pending.Definition, definition) ||
            pending.Request.Key != request.Key || !pending.Request.SelectedIds.SequenceEqual(request.SelectedIds) ||
            !SourceListRow.Same(pending.Request.SourceRows, request.SourceRows) ||
            pending.Request.FirstCellPage != request.FirstCellPage ||
            !SourceListCellReferences.Same(pending.Request.CellPages, request.CellPages) ||
            JsonSerializer.Serialize(pending.Request.Panels) != JsonSerializer.Serialize(request.Panels);
        // The key/value overload of `TryRemove` removes only while the token still maps to this
        // same pending value. Of two concurrent confirmations for one token, only one succeeds.
        if (changed || request.Answer is not (null or "6" or "7") || !_pending.TryRemove(new(token, pending)))
        {
            throw InvalidConfirmation();
        }
        return pending;
    }

    /// <summary>
    /// A null `confirmed` means no confirmation is in play, so nothing is checked. Otherwise the
    /// source-hash maps must have equal counts and equal values per key. For example, {a:1,b:2}
    /// against {a:1,b:3} throws, and a key absent from `confirmed.Sources` compares as null.
    /// </summary>
    private static void RequireConfirmationSources(Pending? confirmed,
        IReadOnlyDictionary<string, string> sources)
    {
        if (confirmed is not null && (confirmed.Sources.Count != sources.Count || sources.Any(
            pair => confirmed.Sources.GetValueOrDefault(pair.Key) != pair.Value)))
        {
            throw InvalidConfirmation();
        }
    }

    private static ApiException InvalidConfirmation()
    {
        return new ApiException(409, "list_action_confirmation",
            "Potwierdzenie wygasło lub zmieniła się opcja albo zaznaczenie. Otwórz opcję ponownie.");
    }

    /// <summary>
    /// Public entry point: the definition is re-read from the catalog on every call through the
    /// supplied delegate, with `scannerTransport` set to true.
    /// </summary>
    public Task<NavigationContextResult> ContextAsync(string module, string menu, string item,
        NavigationContextRequest request, CancellationToken ct = default)
    {
        return ContextResolvedAsync(module, menu, item, request, ct, () => catalog.GetCurrent(module, menu, item), true);
    }

    /// <summary>
    /// `source` is invoked once here for the module, menu and name. It is then passed on, so later
    /// steps can re-read the current definition; `scannerTransport` is false.
    /// </summary>
    internal Task<NavigationContextResult> SettingsContextAsync(Func<NavigationItem> source,
        NavigationContextRequest request, CancellationToken ct)
    {
        var definition = source();
        return ContextResolvedAsync(definition.Module, definition.Menu, definition.Name, request, ct, source, false);
    }

    /// <summary>
    /// Loops until a segment returns neither schema work nor reference work. Schema work is applied
    /// and the request is re-issued with the schema token and reply. Reference work runs the
    /// currency import, and the next segment gets a reply carrying its token and any failure. Every
    /// exit by exception discards the token still outstanding.
    /// </summary>
    private async Task<NavigationContextResult> ContextResolvedAsync(string module, string menu, string item,
        NavigationContextRequest request, CancellationToken ct, Func<NavigationItem> readCurrent,
        bool scannerTransport = false)
    {
        SourceReferenceListReply? reply = null;
        while (true)
        {
            NavigationContextResult first;
            try
            {
                first = await ContextSegmentAsync(module, menu, item, request, ct, reply, readCurrent, scannerTransport);
            }
            catch
            {
                // A segment that fails after an import round would otherwise leave that import's
                // pending entry, flow and file session held.
                if (reply is not null)
                {
                    DiscardReferenceWork(reply.Token);
                }
                throw;
            }
            if (first.SchemaWork is { } schemaWork)
            {
                try
                {
                    await ApplyListSchemaAsync(schemaWork, module, readCurrent, ct);
                    // Answer and DialogToken are cleared so the resumed segment is not treated as
                    // answering an earlier dialog.
                    request = request with
                    {
                        InputToken = schemaWork.Token,
                        Answer = null,
                        DialogToken = null,
                        SchemaReply = schemaWork.Schema
                    };
                    // A schema round carries no import outcome, so a reply from an earlier import
                    // must not reach the next segment.
                    reply = null;
                    continue;
                }
                catch
                {
                    DiscardReferenceWork(schemaWork.Token);
                    throw;
                }
            }
            if (first.ReferenceWork is not { } work) return first;
            // Without an import adapter the work cannot run, so its token is discarded before the
            // 422.
            if (currencyImport is null)
            {
                DiscardReferenceWork(work.Token);
                throw new ApiException(422, "reference_import_context", "Brak adaptera importu kursów w tym hoście listy.");
            }
            try
            {
                Exception? failure = null;
                try
                {
                    // The 409 raised here is caught just below. Because the entry is gone, it
                    // becomes the reply's failure unchanged instead of ending the loop.
                    if (!_pending.TryGetValue(work.Token, out var pending))
                    {
                        throw new ApiException(409, "list_input_expired", "Wygasło źródłowe wywołanie importu.");
                    }
                    // The import is cancelled when either the caller's token or the pending flow's
                    // own cancellation fires.
                    using var nativeCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct,
                        pending.Flow!.Context.Cancellation);
                    var license = await licenses.StatusAsync(nativeCancellation.Token, false);
                    // The first delegate returns false when the current definition or any script
                    // source hash differs from what the pending entry captured. The second
                    // delegate re-checks program access and runs the authorized list script with a
                    // callback that just returns true.
                    var result = await currencyImport.RunOwnedAsync(work.Scope, () =>
                    {
                        var current = readCurrent();
                        if (!NavigationCatalog.SameSource(pending.Definition, current)) return false;
                        var script = PrepareScript(current, SourceCellActions.Find(current,
                            pending.Request.Key).Handler, license);
                        return script.SourceHashes.Count == pending.Sources.Count && script.SourceHashes
                            .All(p => pending.Sources.GetValueOrDefault(p.Key) == p.Value);
                    }, nativeCancellation.Token, async (connection, transaction, info, token) =>
                    {
                        SourceFormProgramAccess.Require(configuration, programs,
                            await licenses.StatusAsync(token, false), module, pending.Definition.Table);
                        await database.AuthorizedListScriptAsync<bool>(connection, transaction, info, pending.Definition,
                            SourceCellActions.Find(pending.Definition, pending.Request.Key), pending.Request.SelectedIds,
                            pending.Request.Panels, pending.Scope,
                            (_, _, _, _, _) => Task.FromResult(true), token);
                    });
                    // The outcome message is added to the flow's messages, where the next
                    // segment's context can reach it.
                    pending.Flow.Context.Messages.Add(ReferenceMessage(result));
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    failure = _pending.TryGetValue(work.Token, out var pending)
                        ? SourceReferenceListReply.ForSource(error, pending.Flow!.Context) : error;
                }
                // `failure` is null on success. The same token is reused as `InputToken`, so the
                // next segment resumes the flow the import belongs to.
                reply = new(work.Token, failure);
                request = request with { InputToken = work.Token, Answer = null, DialogToken = null };
            }
            catch
            {
                DiscardReferenceWork(work.Token);
                throw;
            }
        }
    }

    /// <summary>
    /// Does nothing when the token is already gone, so repeated discards of one token clean up only
    /// once.
    /// </summary>
    private void DiscardReferenceWork(string token)
    {
        if (_pending.TryRemove(token, out var pending))
        {
            pending.Flow?.Dispose();
            _listFiles.Release(pending.FileSession);
        }
    }

    /// <summary>
    /// Skipped imports give an "info" message, otherwise "success". For example, Updated 3,
    /// Unchanged 5, Unavailable [USD] and no Newer yields "Zaktualizowano kursy: 3; bez zmian: 5.
    /// Brak kursu NBP: USD.".
    /// </summary>
    private static PascalMessage ReferenceMessage(ReferenceCurrencyImportResult result)
    {
        return new(result.Skipped ? "info" : "success", result.Skipped
            ? "Import kursów wyłączony w zapisanych ustawieniach."
            : $"Zaktualizowano kursy: {result.Currencies.Updated}; bez zmian: {result.Currencies.Unchanged}." +
                (result.Currencies.Unavailable.Count == 0 ? ""
                    : " Brak kursu NBP: " + string.Join(", ", result.Currencies.Unavailable) + ".") +
                (result.Currencies.Newer.Count == 0 ? ""
                    : " Zachowano nowsze kursy: " + string.Join(", ", result.Currencies.Newer) + "."));
    }

    /// <summary>
    /// Runs under `_inputGate`, so purge, limit check and insert are not interleaved with another
    /// issue. Expired entries are purged first, so they do not count toward the limit of 64.
    /// </summary>
    private string IssueInput(Pending pending)
    {
        lock (_inputGate)
        {
            PurgeInputs();
            if (_pending.Count >= 64) throw new ApiException(429, "list_input_limit", "Zamknij wcześniejsze okna wyboru.");
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // 32 random bytes give a 64-character hex token. A collision with an existing key
                // only triggers a retry, and three failed attempts end in a 409.
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                if (_pending.TryAdd(token, pending)) return token;
            }
            throw new ApiException(409, "list_input_limit", "Nie udało się przygotować okna wyboru. Ponów akcję.");
        }
    }

    /// <summary>
    /// Returns null unless the list is the contract register table and the action's handler is
    /// zmienOpiekunaUmowyPr. A null action also fails that test. The write's key is the
    /// comma-joined selection, e.g. ids 4 and 9 give "4,9". The callback repeats every source,
    /// licence and table check at write time, because the write runs later than the window opened.
    /// </summary>
    private RalroRen.Web.Forms.FormService.ListVirtualWrite? ContractOwnerWrite(Pending pending, CancellationToken lifetime)
    {
        var list = pending.Definition;
        var request = pending.Request;
        var action = SourceCellActions.Find(list, request.Key);
        if (list.Module != "03_rejestr_umow" || list.Table != "dk_rejestr_umow" ||
            action?.Handler != "zmienOpiekunaUmowyPr")
            return null;
        return new(string.Join(',', request.SelectedIds), async (connection, transaction, source, ct) =>
        {
            var license = await licenses.StatusAsync(ct, false);
            var current = catalog.GetCurrent(list.Module, list.Menu, list.Name);
            var currentAction = SourceCellActions.Find(current, request.Key);
            // A null `currentAction` also fails the handler comparison, so `currentAction` is
            // non-null from here on.
            if (!NavigationCatalog.SameSource(list, current) || currentAction?.Handler != action.Handler)
                throw new ApiException(409, "list_source_changed", "Definicja listy umów zmieniła się od otwarcia okna.");
            var script = PrepareScript(current, currentAction.Handler, license);
            if (script.SourceHashes.Count != pending.Sources.Count || script.SourceHashes
                .Any(p => pending.Sources.GetValueOrDefault(p.Key) != p.Value))
                throw new ApiException(409, "list_source_changed", "Skrypt listy umów zmienił się od otwarcia okna.");
            // Access is required for both the list table and dk_umowy_pr, the table the write
            // targets.
            SourceFormProgramAccess.Require(configuration, programs, license, list.Module, list.Table, "dk_umowy_pr");
            await database.RequireTableAllowedAsync("dk_umowy_pr", ct, true);
            await FormService.RequireTransactionalTable(connection, transaction, source.Database, "dk_umowy_pr", ct);
            await database.AuthorizedListScriptAsync<bool>(connection, transaction, source, current, currentAction,
                request.SelectedIds, request.Panels, pending.Scope, async (c, tx, db, _, token) =>
                {
                    // Source rows are verified only when the request carries them.
                    if (request.SourceRows is { } rows) await database.RequireSourceListRowsAsync(c, tx, db, current,
                        rows, request.Panels, license, token);
                    return true;
                }, ct);
        }, lifetime);
    }

    /// <summary>
    /// Each query is snapshotted with `ToArray` before removal. An entry qualifies when it is past
    /// `Expires` or its flow is cancelled. The `TryRemove` guard runs the cleanup once per entry,
    /// even if another thread removed it first.
    /// </summary>
    private void PurgeInputs()
    {
        foreach (var pair in _recordDialogs.Where(p => p.Value.Pending.Expires < DateTimeOffset.UtcNow ||
            p.Value.Pending.Flow?.IsCanceled == true).ToArray())
        {
            if (_recordDialogs.TryRemove(pair.Key, out var dialog))
            {
                // A removed record dialog frees one slot, disposes its flow, releases its file
                // session and revokes the dialog in the forms service when one is present.
                _recordDialogSlots.Release();
                dialog.Pending.Flow?.Dispose();
                _listFiles.Release(dialog.Pending.FileSession);
                forms?.RevokeListRecordDialog(pair.Key, dialog.Command);
            }
        }
        foreach (var pair in _pending.Where(p => p.Value.Expires < DateTimeOffset.UtcNow ||
            p.Value.Flow?.IsCanceled == true).ToArray())
        {
            if (_pending.TryRemove(pair.Key, out var removed))
            {
                removed.Flow?.Dispose();
                _listFiles.Release(removed.FileSession);
            }
        }
    }
    /// <summary>
    /// Every failure is first reported through `ErrorPascalInvocations`. If the diagnostics report
    /// only missing source files, a `pascal_file_missing` 422 is returned without recording the
    /// exception in `errors`. Otherwise the exception is recorded under module/menu/name/action,
    /// and a 422 message is built from the first diagnostic.
    /// </summary>
    private ApiException ListPascalFailure(NavigationItem definition, NavigationContextAction action,
        PascalRuntimeException error, bool committedPrefix = false)
    {
        ErrorPascalInvocations.Action(error, action.Key, action.Caption);
        if (PascalMissingSource.OnlyMissing(error.Diagnostics)) return new(422, "pascal_file_missing",
            PascalMissingSource.Message(error.Diagnostics));
        errors?.RecordException(error, "list-pascal", $"{definition.Module}/{definition.Menu}/{definition.Name}/{action.Key}",
            error.Diagnostics.FirstOrDefault()?.Code, 422);
        var diagnostic = error.Diagnostics.FirstOrDefault();
        // For diagnostics that `PascalErrorDescription` marks as retired calls, its own
        // description replaces the raw diagnostic text.
        var clientMessage = diagnostic is not null && PascalErrorDescription.IsRetiredAllegroCall(diagnostic)
            ? PascalErrorDescription.Diagnostic(diagnostic).Message : diagnostic?.Message;
        // `committedPrefix` tells the user that an earlier part of the action was already
        // committed and only the current part was rolled back.
        var consequence = committedPrefix
            ? "Wycofano bieżącą część operacji. Wcześniejsza część akcji została już zatwierdzona i nie była powtarzana. "
            : "Zmiany wycofano. ";
        return new(422, "list_pascal_failed", $"Nie wykonano opcji „{action.Caption}”. {consequence}{clientMessage ?? "Błąd Pascala."}" +
            (diagnostic?.UnitName is null ? "" : $" ({diagnostic.UnitName}:{diagnostic.Line})") +
            " Szczegóły zapisano w errors.", error);
    }

    /// <summary>
    /// Requires no lifecycle diagnostics and exactly one list script; otherwise a
    /// `PascalRuntimeException` is thrown. The script's module must be configured, and `programs`,
    /// when present, must allow it under the licence. The prepared script then goes through
    /// `SourceServiceHistorySms.UseSibling`, and its result is returned.
    /// </summary>
    private PascalPreparedScript PrepareScript(NavigationItem definition, string? hook, LicenseStatus license,
        PascalHostCapabilities? capabilities = null)
    {
        if (definition.ListLifecycleDiagnostics.Count != 0 || definition.ListScripts.Count != 1) throw new PascalRuntimeException([
            new PascalDiagnostic("list_script_unsupported", "Lista nie zawiera jednoznacznego źródła Pascala.", 0, 0)]);
        var script = definition.ListScripts[0];
        if (!ProgramSelection.ConfiguredModule(configuration, script.Module) ||
            programs?.AllowsModule(script.Module, license) == false)
            throw new ApiException(403, "list_script_restricted", "Program nie udostępnia modułu skryptu listy.");
        var prepared = startup.PrepareList(script.Module, script.File,
            capabilities ?? NavigationPascalHost.Capabilities, hook);
        return SourceServiceHistorySms.UseSibling(definition, hook, prepared, startup, capabilities);
    }
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`. pobierzKSeF matches only for item7, while wyslijKsef
    /// and pobierzStatusyKsef match for any item name. In every case the module, menu, table and
    /// single faktury_list.pas script must match.
    /// </summary>
    private static bool IsKsefBatch(NavigationItem? definition, string hook)
    {
        return definition?.Module == "04_faktury" && definition.Menu == "menu1" && definition.Table == "dk_faktury" &&
            definition.ListScripts is [{ Module: "04_faktury", File: "faktury_list.pas" }] &&
            (definition.Name == "item7" && hook.Equals("pobierzKSeF", StringComparison.OrdinalIgnoreCase) ||
                hook.Equals("wyslijKsef", StringComparison.OrdinalIgnoreCase) ||
                hook.Equals("pobierzStatusyKsef", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// All fongetcell_ hooks share one trace name, so "fongetcell_3" is measured as
    /// "pascal.list.cells" and "onOpen" as "pascal.list.onOpen".
    /// </summary>
    private static string? ExecuteHook(PascalPreparedScript script, string hook, PascalExecutionContext context,
        params string[] args)
    {
        using var measured = OperationTrace.Measure(hook.StartsWith("fongetcell_", StringComparison.OrdinalIgnoreCase)
            ? "pascal.list.cells" : "pascal.list." + hook);
        var operation = SourceThreadOperation.Current;
        // The thread operation's checkpoint is taken before execution. On a failure, work recorded
        // after it is discarded before the exception is rethrown.
        var checkpoint = operation?.Checkpoint() ?? 0;
        try { return SourceListInvocation.Execute(script, hook, context, args); }
        catch { operation?.DiscardFrom(checkpoint); throw; }
    }

    /// <summary>
    /// Always reads the fixed catalog item 02_zaplanowane_zadania/menu1/item1. It rejects that item
    /// unless it is a supported, non-navigate-only list over dk_planner, then checks access before
    /// delegating.
    /// </summary>
    public async Task<NavigationCounterResult> RefreshTaskCounterAsync(
        NavigationCounterRequest request, CancellationToken ct)
    {
        var source = catalog.GetCurrent("02_zaplanowane_zadania", "menu1", "item1");
        if (!source.Supported || source.NavigateOnly || source.ViewKind != "list" ||
            source.Table != "dk_planner")
            throw new ApiException(422, "navigation_counter_list", "Lista Wszystkie w Zadaniach nie udostępnia licznika rekordów.");
        var status = await RequireCounterAccessAsync(source, ct);
        return await database.RefreshTaskCounterAsync(configuration, source, request, status, ct);
    }

    /// <summary>
    /// The item must be a supported list with a table and a valid counter key. The
    /// LegacyModulesPath setting must be set, and its modules folder must contain
    /// functions_liczniki.pas; that path is passed to the database call.
    /// </summary>
    public async Task<NavigationCounterResult> ClearCounterAsync(string module, string menu, string item,
        NavigationCounterRequest request, PascalRuntime runtime, CancellationToken ct)
    {
        var source = catalog.GetCurrent(module, menu, item);
        if (!source.Supported || source.NavigateOnly || source.ViewKind != "list" || source.Table is null ||
            !SourceMenuCounter.ValidKey(SourceMenuCounter.Key(source)))
            throw new ApiException(422, "navigation_counter_list", "Ta pozycja nie udostępnia licznika rekordów.");
        var status = await RequireCounterAccessAsync(source, ct);
        var root = configuration["LegacyModulesPath"];
        if (string.IsNullOrWhiteSpace(root))
            throw new ApiException(422, "navigation_counter_source", "Brak katalogu wspólnych skryptów.");
        var sourcePath = Path.Combine(root, "modules", "functions_liczniki.pas");
        if (!ModuleFiles.Exists(sourcePath))
            throw new ApiException(422, "navigation_counter_source", "Brak skryptu functions_liczniki.pas.");
        return await database.ClearNavigationCounterAsync(configuration, source, request, status, runtime,
            sourcePath, ct);
    }

    /// <summary>
    /// Checks the bookmark, then program access to the list's table. It then requires a usable,
    /// writable licence and module permission, with `true` passed as the third argument. When
    /// `programs` is null, the bookmark and module permission checks are skipped. The status is
    /// returned so callers need not query the licence again.
    /// </summary>
    private async Task<LicenseStatus> RequireCounterAccessAsync(NavigationItem source, CancellationToken ct)
    {
        var status = await licenses.StatusAsync(ct, false);
        programs?.RequireBookmark(source.Bookmark, status);
        SourceFormProgramAccess.Require(configuration, programs, status, source.Module, source.Table);
        if (!status.CanUse || status.ReadOnly || programs?.AllowsModule(source.Module, status, true) == false)
            throw new ApiException(403, "navigation_counter_access", "Bieżąca lista nie udostępnia licznika.");
        return status;
    }
}
