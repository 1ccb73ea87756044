/*
 * Guards and runs source-form operations inside a form session: checking drafts, source view
 * context, Gantt items, mailbox tests, save continuations and FIFO stock coverage. Most methods
 * take an open connection, transaction and ConnectionInfo and re-check that layouts, navigation
 * definitions and permissions still match what the session recorded. Failures become ApiException
 * with an HTTP status and a code. The Gantt binding moves between methods as JSON stored under the
 * GanttPolicy host value. BindSourceGantt writes it, and RequireSourceViewContextAsync and
 * RequireSourceViewRevision read it back. Moving a Gantt item opens a form session, saves the two
 * date fields through SaveAsync, and then closes the session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Checks a draft before it is used. The layout must be current, and the session must be a new
    /// record (RecordId "0") whose draft relation id matches. Both the license service and the
    /// license status must be present. Visibility is worked out from the live permission conditions
    /// plus the current field values, so a value-dependent hidden state matches what the user sees.
    /// </summary>
    private async Task RequireFormDraftAsync(SourceFormDraft draft, FormLifecyclePlan plan,
        PascalExecutionContext context, DbConnection c, DbTransaction tx, ConnectionInfo info,
        LicenseStatus license, CancellationToken ct)
    {
        var layout = new LegacyFormLayoutCatalog(catalog).Get(plan.Form.Module, plan.Form.Key);
        draft.RequireCurrent(layout);
        // A draft belongs only to the unsaved record of the session that created it, so an opened
        // existing record or a different relation is rejected.
        if (context.RecordId != "0" || context.DraftRelationId != draft.RelationId)
            throw SourceFormDraft.Failure("Bufor nie odpowiada bieżącej sesji formularza.");
        if (_licenses is null || license is null) throw SourceFormDraft.Failure("Brak bieżącego kontekstu licencji.");
        var conditions = await database.GetNavigationPermissionContextAsync(c, tx, info, ct,
            LegacyFormLayoutService.RequiredConditions(layout), plan.Form.Table);
        var resolved = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(catalog), database, _licenses).Resolve(layout,
            license, conditions with {CurrentTable = plan.Form.Table, FieldValues = context.Values});
        foreach (var binding in draft.Bindings)
        {
            // Single throws if a binding has no resolved show table, or has more than one, so each
            // binding must map to exactly one table.
            var table = resolved.ShowTables.Single(table => table.SourceIdentity == binding.Identity);
            // An empty table blocks nothing. A table with pending or stored rows is refused when
            // it is hidden, disabled by source control, or disabled through the host value "false"
            // or "0".
            if ((draft.Tables.Single(table => table.ChildTable == binding.Table).Rows.Count > 0
                   || draft.StoredRows.Any(row => row.SourceIdentity == binding.Identity))
               && (table.Hidden || !SourceControlEnabled.Allowed(context, binding.Identity)
               || context.HostValues.GetValueOrDefault($"table:{binding.Identity}:Enabled") is "false" or "0"))
                throw new ApiException(403, "child_table_hidden","Tabela robocza jest niedostępna dla bieżącej sesji.");
        }
        foreach (var table in draft.Tables)
        {
            // Program access is checked for the pair of the form's main table and each child
            // table, and the database then confirms that the child table itself is allowed.
            SourceFormProgramAccess.Require(configuration, programSelection, license,
                plan.Form.Module, [plan.Form.Table, table.ChildTable]);
            await database.RequireTableAllowedAsync(table.ChildTable, ct, true);
        }
        // The already resolved layout is passed on so the schema check does not reload it from the
        // catalog.
        await RequireMixedDraftSchemasAsync(draft, c, tx, info, ct, resolved);
    }

    /// <summary>
    /// Confirms that the physical read schema exists for each bound show table whose parent link
    /// reads drafts from physical storage. When no binding needs a schema it returns before
    /// touching the layout.
    /// </summary>
    private async Task RequireMixedDraftSchemasAsync(
        SourceFormDraft draft, DbConnection c, DbTransaction tx, ConnectionInfo info,
        CancellationToken ct, LegacyFormLayout? layout = null)
    {
        if (!draft.Bindings.Any(binding => binding.RequiresSchema)) return;
        // When called without a layout, it loads one by the draft's own module and form key and
        // still checks that the draft matches it.
        layout ??= new LegacyFormLayoutCatalog(catalog).Get(draft.Module, draft.FormKey);
        draft.RequireCurrent(layout);
        foreach (var table in layout.ShowTables.Where(source => draft.Bindings.Any(binding =>
                     binding.Identity == source.SourceIdentity)
                 && source.ParentLink?.DraftRead?.NeedsPhysicalSchema == true))
            await database.RequireDraftReadSchemaAsync(c, tx, info, table, ct);
    }
    /// <summary>
    /// Used as a factory so the database layer can re-read the current Gantt definition. Without an
    /// injected navigation catalog, it builds one from configuration.
    /// </summary>
    private SourceGanttOrigin CurrentSourceGantt(SourceGanttFormBinding b)
        => SourceGanttNavigation.Current(navigation ?? new NavigationCatalog(configuration, null, null),
            b.Module, b.Menu, b.Item);

    private static void BindSourceGantt(PascalExecutionContext context,
        SourceGanttFormBinding? binding)
    {
        // A null binding leaves the host values untouched, so the later Gantt checks return early
        // for that session.
        if (binding is not null) context.HostValues[GanttPolicy]
            = JsonSerializer.Serialize(binding);
    }

    /// <summary>
    /// Re-checks every source context the session recorded, in a fixed order: physical key,
    /// navigation, calendar, resource planner, then the optional campaign, creator and Gantt
    /// bindings. The write flag tells each check whether the caller is about to change data.
    /// </summary>
    private async Task RequireSourceViewContextAsync(PascalExecutionContext context,
        XmlForm form, DbConnection c, DbTransaction tx, ConnectionInfo info,
        CancellationToken ct, bool write = false)
    {
        await RequirePhysicalKeyCurrentAsync(context, form, c, tx, info, ct);
        await RequireNavigationFormContextAsync(context, form, c, tx, info, ct, write);
        await RequireSourceCalendarContextAsync(context, form, c, tx, info, ct, write);
        await RequireResourcePlannerContextAsync(context, form, c, tx, info, ct, write);
        if (context.HostValues.TryGetValue(CampaignHistoryContactPolicy, out var campaign))
            await RequireCampaignHistoryFormAsync(c, tx, info, form, context.RecordId,
                campaign, ct, write);
        // The pattern matches only when the host value exists and is not null.
        if (context.HostValues.GetValueOrDefault(LegacyCreatorRecordPolicy)
            is { } raw)
        {
            // Deserialize returns null for the JSON literal null, so that case is reported as a
            // missing project link.
            var binding = JsonSerializer.Deserialize<LegacyCreatorRecordBinding>(raw)
                ?? throw new ApiException(409, "creator_legacy_changed",
                    "Brakuje powiązania formularza z projektem.");
            await database.RequireLegacyCreatorRecordAsync(
                c, tx, info, binding, ct, write);
        }
        // Sessions without a Gantt binding have nothing more to check.
        if (!context.HostValues.TryGetValue(GanttPolicy, out var snapshot)) return;
        var b = JsonSerializer.Deserialize<SourceGanttFormBinding>(snapshot)
            ?? throw SourceGanttDefinition.Bad("Brakuje kontekstu formularza harmonogramu.");
        await database.RequireSourceGanttFormAsync(c, tx, info,
            () => CurrentSourceGantt(b), b, form.Table,
            context.RecordId, ct, false, write);
    }

    /// <summary>
    /// Synchronous counterpart that compares recorded revisions without querying rows. For Gantt,
    /// the current definition's revision must equal the stored fingerprint and still point at the
    /// form's table, otherwise it throws 409.
    /// </summary>
    private void RequireSourceViewRevision(PascalExecutionContext context,
        XmlForm form)
    {
        RequireNavigationFormRevision(context, form);
        RequireSourceCalendarRevision(context, form);
        RequireResourcePlannerRevision(context, form);
        if (!context.HostValues.TryGetValue(GanttPolicy, out var snapshot)) return;
        var b = JsonSerializer.Deserialize<SourceGanttFormBinding>(snapshot)
            ?? throw SourceGanttDefinition.Bad("Brakuje kontekstu formularza harmonogramu.");
        var current = CurrentSourceGantt(b);
        if (current.Revision != b.Fingerprint || current.Definition.Table != form.Table)
            throw new ApiException(409, "gantt_source_changed",
                "Definicja harmonogramu zmieniła się podczas operacji. Zmian nie zapisano.");
    }

    /// <summary>
    /// Gantt requests must name an existing item. Id "0" means an unsaved record and is rejected
    /// before any lookup.
    /// </summary>
    private static SourceGanttFormBinding GanttBinding(string module, string menu,
        string item, SourceGanttFormRequest request)
    {
        if (request.Id == "0") throw SourceGanttDefinition.Bad("Wybierz istniejącą pozycję harmonogramu.");
        return new(module, menu, item, request.Scope, request.Fingerprint,
            request.Id, request.From, request.To, request.Resource,
            request.ExpectedStart, request.ExpectedEnd);
    }

    /// <summary>
    /// Runs the open inside the opening-dialog tracker, so the job's cancellation token and the job
    /// itself reach the core method.
    /// </summary>
    internal Task<FormRecord> OpenSourceGanttAsync(string module, string menu,
        string item, SourceGanttFormRequest request, CancellationToken ct)
        => _openingDialogs.Begin(job => OpenSourceGanttCoreAsync(module, menu, item,
            request, job.Cancellation, job),
            database.SourceContinuationCancellation, ct);

    private async Task<FormRecord> OpenSourceGanttCoreAsync(string module,
        string menu, string item, SourceGanttFormRequest request, CancellationToken ct,
        SourceOpeningDialogs.Job? job)
    {
        var b = GanttBinding(module, menu, item, request);
        // Supplying either expected date asks the database layer to require that the item is
        // present; moves always pass true.
        var requirePresent = request.ExpectedStart is not null
            || request.ExpectedEnd is not null;
        var target = await database.PrepareSourceGanttFormAsync(
            () => CurrentSourceGantt(b), b, requirePresent, ct);
        var source = target.Origin.Definition;
        var license = await RequireLicense(ct);
        // The form key comes from the source table's default key adjusted for the license.
        // Candidates are filtered by program access for that license.
        var form = catalog.ResolveNavigationForm(module, source.Table,
            EffectiveFormKey(source.Table + ":default", license),
            candidate => ProgramAllows(candidate.Module, candidate.Table, license))
            ?? throw SourceGanttDefinition.Bad(
                $"Nie znaleziono formularza istniejącej pozycji {source.Table}:default.");
        // The binding is marked read-only when the target cannot be edited. The loaded record then
        // reports CanSave accordingly, which MoveSourceGanttAsync relies on.
        return await LoadCoreAsync(form.Module, form.Key, target.RecordId, null, null,
            ct, null, null, false, false, null, null, null, null, null,
            b with {ReadOnly = !target.CanEdit}, job: job);
    }

    /// <summary>
    /// Moves a Gantt item by opening its form, writing the new start and end, saving, and closing
    /// the session. It returns the saved id, version and diagnostics.
    /// </summary>
    internal async Task<SourceGanttMoveResult> MoveSourceGanttAsync(string module,
        string menu, string item, SourceGanttFormRequest request, CancellationToken ct)
    {
        if (request.ExpectedStart is null || request.ExpectedEnd is null)
            throw SourceGanttDefinition.Bad("Przesunięcie wymaga obu poprzednich dat.");
        var start = DatabaseSession.CalendarFormDate(request.Start ?? "");
        var end = DatabaseSession.CalendarFormDate(request.End ?? "");
        // The span must be positive and at most 366 days: a span of 366 days passes, while 366
        // days and one second fails.
        if (end <= start || end - start > TimeSpan.FromDays(366))
            throw SourceGanttDefinition.Bad("Koniec musi być po początku, a okres nie może przekraczać 366 dni.");
        var b = GanttBinding(module, menu, item, request);
        var target = await database.PrepareSourceGanttFormAsync(
            () => CurrentSourceGantt(b), b, true, ct);
        var source = target.Origin.Definition;
        // Date-only fields drop the time. For example, start 08:30 and end 17:00 on the same day
        // both become midnight, so the next check fails and the end must fall on a later day.
        if (target.StartDateOnly) start = start.Date;
        if (target.EndDateOnly) end = end.Date;
        if (end <= start) throw SourceGanttDefinition.Bad(
            "Dla pól daty bez czasu wybierz co najmniej pełny dzień.");
        // Calls the core directly with no dialog job, so this session is not registered with the
        // opening-dialog tracker.
        var record = await OpenSourceGanttCoreAsync(module, menu, item, request, ct, null);
        try
        {
            // A read-only binding or a missing session id means the save below cannot run.
            if (!record.CanSave || record.SessionId is null)
                throw new ApiException(403, "gantt_readonly",
                    "Pozycja jest dostępna tylko do odczytu.");
            if (!record.Form.Fields.Any(field => field.Name == source.StartField)
                || !record.Form.Fields.Any(field => field.Name == source.EndField))
                throw SourceGanttDefinition.Bad("Formularz nie zawiera obu fizycznych pól terminu "
                    + $"{source.StartField} / {source.EndField}.");
            // Values are written in invariant culture with microseconds so the save parses them
            // the same way regardless of the server locale.
            var values = new Dictionary<string, string?>
            {
                [source.StartField] = start.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
                [source.EndField] = end.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)
            };
            // Anything other than a committed FormSaveResult means the form asked for more input
            // or a confirmation, so the move is refused with 422.
            if (await SaveAsync(record.Form.Module, record.Form.Key, record.RecordId,
                    new SaveFormRequest(values, record.Version, record.SessionId), ct)
                is not FormSaveResult save || !save.Saved || !save.Committed)
                throw new ApiException(422, "gantt_save_required",
                    "Zmiana wymaga uzupełnienia lub potwierdzenia formularza. Otwórz pozycję harmonogramu.");
            // The result combines the post-save errors and the diagnostics into one list.
            return new(true, save.RecordId, save.Version,
                [.. save.AfterErrors.Concat(save.Diagnostics)]);
        }
        finally
        {
            // Closes with CancellationToken.None so the session is released even when the request
            // token was cancelled or the save threw.
            if (record.SessionId is not null) await CloseAsync(record.Form.Module,
                record.Form.Key, record.RecordId, record.SessionId, CancellationToken.None);
        }
    }
    /// <summary>
    /// Tests the mailbox whose address is in the form, only in the local application and only for a
    /// top-level form. The address is validated inside a database query. The network test runs
    /// after that query returns, and the session scope is then compared again, so a changed
    /// connection or user yields 409 instead of a success toast.
    /// </summary>
    private async Task<FormEventResult> TestSourceMailboxAsync(
        FormSessions.Lease lease, FormEventRequest request,
        LicenseStatus? license, CancellationToken ct)
    {
        if (configuration.GetValue<bool>("LanRemoteSession") || _mailbox is null)
            throw new ApiException(403, "mail_local_only",
                "Test konta pocztowego jest dostępny w lokalnej aplikacji.");
        if (lease.Parent is not null)
            throw new ApiException(422, "mail_account_context",
                "Otwórz ustawienia konta bezpośrednio z listy skrzynek.");
        var scope = lease.Scope;
        var address = await database.QueryAsync(async (connection, transaction, info, token) =>
        {
            var form = lease.Plan.Form;
            await database.RequireFormScopeAsync(connection, transaction, info,
                scope.Module, scope.FormKey, scope.RecordId, scope, token);
            await database.RequireAdministrationIdentityAsync(connection, transaction,
                info, token);
            await RequireSourceViewContextAsync(lease.Context, form, connection,
                transaction, info, token, false);
            // The request values override the session's values, and keys match case-insensitively,
            // so "Email" and "email" refer to the same entry.
            var values = new Dictionary<string, string?>(lease.Context.Values,
                StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in request.Values) values[key] = value ?? "";
            if (_licenses is not null)
            {
                var conditions = await database.GetNavigationPermissionContextAsync(
                    connection, transaction, info, token,
                    LegacyFormLayoutService.RequiredConditions(lease.Plan.Layout),
                    form.Table);
                // The test button must be available under the layout resolved with the merged
                // values.
                SourceXmlButtons.RequireAvailable(request.Button, null,
                    LegacyFormLayoutService.ResolveContext(lease.Plan.Layout, license!, conditions with {FieldValues = values}));
            }
            var address = values.GetValueOrDefault("email", "").Trim();
            // For a saved account, the typed address must equal the stored one, ignoring case and
            // surrounding spaces. Otherwise the test could run against an address that was never
            // saved.
            if (scope.RecordId != "0")
            {
                // The database and key names are quoted as identifiers, and the record id is bound
                // as a parameter.
                using var existing = DatabaseSession.Command(connection, transaction,
                    $"SELECT email FROM {DatabaseSession.Identifier(info.Database)}.dk_mailbox WHERE {DatabaseSession.Identifier(PhysicalKeyName(lease.Context))}=@id");
                BusinessDb.AddWithValue(existing.Parameters, "@id", scope.RecordId);
                await using var reader = await existing.ExecuteReaderAsync(token);
                if (!await reader.ReadAsync(token)) throw new ApiException(404,
                    "record_not_found", "Nie znaleziono wybranego rekordu.");
                // A NULL email counts as an empty string, so it matches only an empty typed
                // address.
                var current = reader.IsDBNull(0) ? "" : SqlTextValue.Read(reader, 0).Trim();
                if (!string.Equals(current, address, StringComparison.OrdinalIgnoreCase))
                    throw new ApiException(409, "mail_account_address_changed",
                        "Adres różni się od zapisanego. Wybierz konto bezpośrednio w oknie Poczta → Ustawienia kont.")
                    { IsValidation = true };
            }
            // This runs after the comparison, so an existing record with empty stored and typed
            // addresses still fails here.
            if (address.Length == 0) throw new ApiException(422,
                "mail_account_address_required",
                "Podaj adres skrzynki skonfigurowanej w oknie Poczta → Ustawienia kont.")
            { IsValidation = true };
            return address;
        }, ct);
        await _mailbox.TestByEmailAsync(address, ct);
        var current = FormSessionScope.From(
            await database.GetStatusAsync(ct), scope.Module, scope.FormKey, scope.RecordId);
        if (current != scope) throw new ApiException(409, "form_session_scope",
            "Połączenie lub użytkownik zmienił się w trakcie testu. Otwórz formularz ponownie.");
        return new FormEventResult(lease.Id, new Dictionary<string, string>(),
            [new PascalMessage("toast", "Lokalne ustawienia IMAP i SMTP działają.", null, "green")],
            [], lease.Plan.Buttons(lease.Context)) { Version = lease.Version, RecordId = scope.RecordId };
    }

    /// <summary>
    /// Adds a note to a save error explaining that earlier action stages were committed and the
    /// current one was rolled back. An ApiException keeps its status, code and diagnostic fields
    /// and wraps the original. A Pascal runtime error gets an extra diagnostic instead. Any other
    /// exception is returned unchanged.
    /// </summary>
    private static Exception SourceSavePartialFailure(Exception error)
    {
        // The leading space lets the message append directly after the original text, and Trim
        // removes it when it stands alone as a diagnostic.
        const string message = " Wcześniejsze etapy akcji zatwierdzono przed pytaniem. "
            + "Bieżący etap zapisu wycofano; wcześniejszych operacji nie powtórzono ani nie cofnięto.";
        if (error is ApiException api) return new ApiException(api.StatusCode,
            api.Code, api.Message + message, api)
            { FieldErrors = api.FieldErrors, IsValidation = api.IsValidation,
                ResourceDiagnostic = api.ResourceDiagnostic,
                ServiceDiagnostic = api.ServiceDiagnostic, PascalFunction = api.PascalFunction,
                PascalLocation = api.PascalLocation };
        return error is PascalRuntimeException pascal
            ? new PascalRuntimeException([.. pascal.Diagnostics,
                new("form_save_partial_commit", message.Trim())], pascal.InnerException ?? pascal)
            : error;
    }

    /// <summary>
    /// Continues a save after a modal reply by running SaveInTransactionAsync with the state
    /// captured before the dialog. It then merges the outcome into the flow and returns the saved
    /// record id.
    /// </summary>
    private async ValueTask<object> RunSourceSaveAsync(
        SourceModalFlow flow, FormService.SourceSaveContinuation save,
        PreparedForm prepared, SaveFormRequest request, SourceSaveSql initial,
        IReadOnlyDictionary<string, string>? stored, IReadOnlyList<Column> columns,
        IReadOnlyList<long> materialized, NativeConfirmationSessions.Reply? confirmation,
        IReadOnlyDictionary<string, string>? invoiceLineTimesBeforeClose)
    {
        // The stored values are copied, so the save works on its own dictionary rather than the
        // caller's.
        var pending = SaveInTransactionAsync(prepared, flow.Context, request,
            initial.Lease.Scope, initial.Lease,
            initial.Connection, initial.Transaction, initial.Info, initial.License,
            stored is null ? null : new Dictionary<string, string>(stored), columns,
            initial.Cancellation, parentForm: initial.Parent,
            parentFormSession: initial.Lease.Parent, materializedIds: materialized,
            confirmation: confirmation, parentPlan: initial.ParentPlan, allowUnsafe: save,
            parentLease: initial.ParentLease,
            invoiceLineTimesBeforeClose: invoiceLineTimesBeforeClose);
        // Clears this method's reference to the initial state once the save has started, so the
        // awaiting method no longer keeps it.
        initial = null!;
        var value = await pending;
        save.Complete(value);
        flow.Runs.AddRange(value.Runs);
        flow.Host?.Printing?.ContinueFrom(value.Printing);
        // A close is requested when the save asked for one, or when the continuation was marked to
        // close and this is not a direct save. An earlier request is never cleared.
        flow.CloseRequested |= value.CloseRequested || (save.CloseAfter && flow.DirectSave is null);
        // long.Parse throws when the record id is not a number.
        return long.Parse(flow.Context.RecordId, CultureInfo.InvariantCulture);
    }

    private static ApiException MatchingCorrectionBasisFailure() => new(422,
        "invoice_correction_basis",
        "Korekta musi zachować aktywną fakturę źródłową tego samego rodzaju i oddziału.")
    { IsValidation = true };


    /// <summary>
    /// Sums existing FIFO allocations per stock position for the given products, leaving out
    /// documents tied to the given invoice. It returns a map keyed by position, product and
    /// warehouse, and throws when a position is over-allocated or the result exceeds the row limit.
    /// </summary>
    private static async Task<Dictionary<(long Position, long Product, long Warehouse), decimal>>
        ReadStockCorrectionFifoCoverageAsync(DbConnection c, DbTransaction tx, ConnectionInfo info,
        string invoice, IReadOnlyList<long> products, CancellationToken ct)
    {
        // Product ids are longs formatted in invariant culture, so the inlined list holds only
        // numbers.
        var ids = string.Join(",", products.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        var detail = CorrectionTable(info, "dk_dokumenty_pr");
        var head = CorrectionTable(info, "dk_dokumenty");
        // Each result row carries the position, product, warehouse, summed positive allocation
        // quantity and absolute position quantity, both rounded to five places. Both documents
        // must have zero row status and a listed status, and each document-type code set is paired
        // with a quantity sign.
        using var command = DatabaseSession.Command(c, tx,
            $"SELECT p.id,p.id_produktu,p.id_magazynu,ROUND(SUM(a.sztuk),5),ROUND(ABS(p.sztuk),5) "
            + $"FROM {detail} p JOIN {head} d ON d.id=p.id_dokumentu "
            + $"JOIN {CorrectionTable(info, "dk_dokumenty_prp")} a ON a.idp1=p.id AND a.id_produktu=p.id_produktu AND a.idm=p.id_magazynu "
            + $"JOIN {detail} r ON r.id=a.idp2 AND r.id_produktu=p.id_produktu AND r.id_magazynu=p.id_magazynu "
            + $"JOIN {head} h ON h.id=r.id_dokumentu AND h.id1=d.id1 "
            + $"WHERE p.id_produktu IN ({ids}) AND IFNULL(d.id_faktury,0)<>@invoice "
            + "AND a.sztuk>0 AND d.id1=p.id_magazynu AND IFNULL(d.row_status,0)=0 "
            + "AND IFNULL(h.row_status,0)=0 AND IFNULL(d.status,0) IN (0,3) AND IFNULL(h.status,0) IN (0,3) "
            + "AND ((d.id_dl IN (1,4,5,8,20) AND p.sztuk>0) OR (d.id_dl IN (0,3,6,7,21) AND p.sztuk<0)) "
            + "AND ((h.id_dl IN (0,3,6,7,21) AND r.sztuk>0) OR (h.id_dl IN (1,4,5,8,20) AND r.sztuk<0)) "
            + $"GROUP BY p.id,p.id_produktu,p.id_magazynu,p.sztuk ORDER BY p.id LIMIT {(MaximumRecordXmlRows+1).ToString(CultureInfo.InvariantCulture)}");
        BusinessDb.AddWithValue(command.Parameters, "@invoice", invoice);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var coverage = new Dictionary<(long, long, long), decimal>();
        while (await reader.ReadAsync(ct))
        {
            var value = reader.GetDecimal(3);
            // The query fetches one row over the limit so overflow can be detected. With a limit
            // of N, row N+1 arrives when Count is already N and throws. A position with 5
            // allocated but only 4 in stock also throws.
            if (coverage.Count == MaximumRecordXmlRows
                || value > reader.GetDecimal(4))
                throw StockCorrectionFailure("Zakres lub ilość dotychczasowych przypisań FIFO wymaga oddzielnej przebudowy magazynu.");
            // Grouping by position id keeps keys unique, so Add does not meet a duplicate.
            coverage.Add((reader.GetInt64(0), reader.GetInt64(1),
                reader.GetInt64(2)), value);
        }
        return coverage;
    }
}
