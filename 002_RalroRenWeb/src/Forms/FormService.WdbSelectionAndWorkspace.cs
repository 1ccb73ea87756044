/*
 * Handles four jobs for form sessions: reading values for multi-row table selections, finding
 * which module owns a named selection list, opening or moving calendar tasks, and wiring the
 * cart's fiscal receipt flow. For a selection, WdbSelectionTarget resolves the list definition.
 * WdbSelectionValues then maps the requested fields to output columns with WdbProjectedColumns,
 * runs the bound projection as a subquery filtered to the chosen ids, and reads each row with
 * ReadWdbValues under row and byte limits. Calendar methods parse dates, check calendar
 * preferences, load the planner form record and save or close its session. For the cart,
 * BindCartReceipt attaches callbacks whose receipt id is later printed by
 * CompleteCartReceiptAsync.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using System.Collections.Concurrent;
namespace RalroRen.Web.Forms;
public sealed partial class FormService
{
    /// <summary>
    /// Returns a map from each selected identity to its field values, keyed by the text of the
    /// identity column. An empty field list returns an empty map without touching the database;
    /// otherwise every id in ids must come back, or the call fails.
    /// </summary>
    private async Task<Dictionary<string, Dictionary<string, object?>>> WdbSelectionValues(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, ConnectionInfo info, SelectionDefinition target, IReadOnlyList<string> ids, IReadOnlyList<string> fields, FormSessionScope scope, CancellationToken ct)
    {
        if (fields.Count == 0)
        {
            return [];
        }
        var projected = await SelectionProjection(c, tx, info, target, ct);
        var outputs = WdbProjectedColumns(projected, fields);
        var nativeParameters = new Dictionary<string, string>(StringComparer.Ordinal);
        // The projection is bound as record "0" with no native parameters, but with the session's
        // user and branch, so the SQL and parameters it yields are the ones permitted for that
        // login.
        var selected = projected.Read.Bind("0", new PascalExecutionContext(
                nativeParameters, "0", target.Table, "Select")
        {
            LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId)
        });
        var columnNames = fields.Select(field => outputs[field]).ToArray();
        // The bound SQL is wrapped as a subquery and filtered by one parameter per id; for three
        // ids the filter reads IN (@selected0,@selected1,@selected2). LIMIT 5001 is one above the
        // 5,000-row cap, so the read loop can still see that the cap was passed.
        await using var read = BusinessDb.Command(
            "SELECT " + DatabaseSession.Identifier(SelectionIdentity) + "," + string.Join(',', columnNames.Select(DatabaseSession.Identifier)) +
            " FROM (" + selected.Sql + ") AS g5_wdb_values WHERE " + DatabaseSession.Identifier(SelectionIdentity) + " IN (" + string.Join(',', ids.Select((_, i) => "@selected" + i)) + ") LIMIT 5001", c, tx, timeout: 30);
        // The projection's own parameters are added before the id parameters, so both sets are
        // present when the wrapped query runs.
        foreach (var parameter in selected.Parameters)
        {
            BusinessDb.AddWithValue(read.Parameters, parameter.Name, parameter.Value);
        }
        for (var i = 0; i < ids.Count; i++)
        {
            BusinessDb.AddWithValue(read.Parameters, "@selected" + i, ids[i]);
        }
        var rows = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        var count = 0;
        // One byte counter is passed by ref into every ReadWdbValues call, so the 4 MB cap covers
        // all rows together, not each row alone.
        long bytes = 0;
        await using var reader = await read.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (++count > 5_000)
            {
                throw new ApiException(422, "child_select_value_limit", "Złączenie wyboru zwraca zbyt wiele wierszy. Zawęź listę.");
            }
            // Column 0 is the selection identity; the requested fields follow from ordinal 1, in
            // the order of fields.
            var identity = SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL");
            var values = ReadWdbValues(reader, fields, 1, ref bytes);
            // A join may return the same identity more than once. Repeats with equal values are
            // accepted, but differing values are rejected, so no arbitrary row decides the result.
            if (rows.TryGetValue(identity, out var previous) && fields.Any(field => !Equals(previous[field], values[field])))
            {
                throw new ApiException(422, "child_select_value_ambiguous",
                    "Złączenie zwraca różne wartości dla wybranej pozycji. Doprecyzuj fieldid lub złączenie listy; nie wybrano przypadkowej ceny.");
            }
            rows[identity] = values;
        }
        // An id the query no longer returns means the row left the permitted projection or changed
        // since it was chosen, so the caller gets a conflict, not a partial result.
        if (ids.Any(id => !rows.ContainsKey(id)))
        {
            throw new ApiException(409, "form_selection_changed", "Wybrane dane zmieniły się przed zapisaniem. Wybierz je ponownie.");
        }
        return rows;
    }
    /// <summary>
    /// Builds a case-insensitive map from "table.field" names, and some '@' names, to the output
    /// column aliases of the projection's select list. It throws if any requested field cannot be
    /// mapped or is excluded.
    /// </summary>
    private static IReadOnlyDictionary<string, string> WdbProjectedColumns(SelectionProjectionPlan projected, IReadOnlyList<string> fields)
    {
        // The select list is the text from the seventh character up to the first top-level FROM.
        // The slice drops the first six characters, which is the leading SELECT keyword when the
        // SQL starts with it.
        var fromIndex = SourceReadTableQuery.TopLevel(projected.Read.Sql).First(word => word.Text == "FROM").Position;
        var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in SourceReadTableQuery.SplitProjection(projected.Read.Sql[6..fromIndex]))
        {
            // Only plain qualified columns with a backticked alias match. For example, t.cena AS
            // `c1` maps "t.cena" to "c1"; expressions and unqualified columns are skipped, and
            // TryAdd keeps the first alias for a name.
            var match = System.Text.RegularExpressions.Regex.Match(
                part, @"\A\s*`?(?<table>[a-zA-Z_][a-zA-Z0-9_]*)`?\s*\.\s*`?(?<field>[a-zA-Z_][a-zA-Z0-9_]*)`?\s+AS\s+`(?<output>[^`]+)`\s*\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (match.Success)
            {
                output.TryAdd(match.Groups["table"].Value + "." + match.Groups["field"].Value, match.Groups["output"].Value);
            }
        }
        foreach (var field in fields)
        {
            // A field starting with '@' takes its projection alias only when the projection has
            // joined keys; otherwise it must already be a mapped column.
            if (field.StartsWith('@') && projected.JoinedKeys.Count > 0 && projected.Aliases.TryGetValue(field, out var alias))
            {
                output.TryAdd(field, alias);
            }
            if (!output.ContainsKey(field) || projected.Excluded.Contains(field))
            {
                throw new ApiException(422, "child_select_value_unavailable", "Pole onselect nie jest dostępne w uprawnionej projekcji wybranej listy: " + field + ". Sprawdź field/getfields i warunki widoczności w XML.");
            }
        }
        return output;
    }
    /// <summary>
    /// Reads the fields from consecutive ordinals starting at offset and turns each into a storable
    /// value. Nulls stay DBNull.Value, DateTime values become invariant "yyyy-MM-dd HH:mm:ss" text,
    /// decimals go through BusinessDb.DecimalText, and anything else goes through SqlTextValue.
    /// </summary>
    private static Dictionary<string, object?> ReadWdbValues(System.Data.Common.DbDataReader reader, IReadOnlyList<string> fields, int offset, ref long bytes)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < fields.Count; i++)
        {
            var ordinal = offset + i;
            object? value = reader.IsDBNull(ordinal) ? DBNull.Value : reader.GetValue(ordinal) switch
            {
                DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                _ when reader.GetFieldType(ordinal) == typeof(decimal) => BusinessDb.DecimalText(reader, ordinal),
                _ => SqlTextValue.Value(reader.GetValue(ordinal), "onselect: " + fields[i])
            };
            // Only string values add to the running total, counted in UTF-8 bytes; DBNull adds
            // nothing. Once the shared total passes 4,000,000, the whole read fails.
            bytes += value as string is { } text ? System.Text.Encoding.UTF8.GetByteCount(text) : 0;
            if (bytes > 4_000_000)
            {
                throw new ApiException(422, "child_select_value_limit", "Dane wyboru przekraczają limit 4 MB.");
            }
            values.Add(fields[i], value);
        }
        return values;
    }
    /// <summary>
    /// Builds a multiple-choice selection for the table-select command, with an "XML" call site and
    /// the command's where clause. Named lists in the caller's module are used first. Otherwise the
    /// generic target is tried, and only a form_selection_target failure falls back to the module
    /// that registers the list.
    /// </summary>
    private (NativeSourceSelection Source, SelectionDefinition Target) WdbSelectionTarget(string module, LegacyFormShowTable source, SourceWdbTableSelect command, Licensing.LicenseStatus license)
    {
        var selection = new NativeSourceSelection(command.Table, command.List, command.Caption, "",
            new PascalHostCallSite("XML", source.SourceIdentity, 0, 0)) { Multiple = true, Where = command.Where, OriginModule = module };
        var config = _catalog!.ReadConfig(module);
        var named = NamedSelectionLists(config, command.List);
        if (named.Length > 0)
        {
            return SelectionOwner(selection, command.List, command.Table, named, true, license);
        }
        try
        {
            return (selection, SelectionTarget(selection, license, 0, true));
        }
        catch (ApiException error) when (error.Code == "form_selection_target")
        {
            var otherModule = RegisteredSelectionOwner(command.List, license);
            if (otherModule == null)
            {
                // With no registering module, the original form_selection_target error is rethrown
                // unchanged.
                throw;
            }
            return SelectionOwner(selection, command.List, command.Table, NamedSelectionLists(_catalog!.ReadConfig(otherModule), command.List), false, license, otherModule);
        }
    }
    /// <summary>
    /// Resolves a table-select list from the named lists of the module that holds it: the
    /// caller's own module, or the module that registers the list. Two lists of one name leave the
    /// command ambiguous.
    /// </summary>
    private (NativeSourceSelection Source, SelectionDefinition Target) SelectionOwner(NativeSourceSelection selection, string list, string table,
        System.Xml.Linq.XElement[] named, bool own, Licensing.LicenseStatus license, string? ownerModule = null)
    {
        // Any count other than one is rejected, including zero, which can happen when the
        // registering module has no list of that name.
        if (named.Length != 1)
            throw SelectionUnsupported("Lista „" + list + "” tabeli " + table + " występuje w module kilka razy.");
        // ListModule names where the list lives: the originating module for the caller's own
        // lists, otherwise the registering module.
        var owned = selection with { ListModule = own ? selection.OriginModule : ownerModule };
        return (owned, SelectionTarget(owned, license, 0, true));
    }
    internal Task<FormRecord> OpenWorkspaceExistingTaskAsync(
        PascalRuntime runtime,
        string modules,
        string scope,
        string id,
        CancellationToken ct)
    {
        // NumberStyles.None accepts only plain digits, so signs, spaces and separators fail, and
        // zero is rejected as well.
        if (!long.TryParse(id, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number) || number <= 0)
        {
            throw new ApiException(400, "calendar_task_id", "Podaj dodatni identyfikator zadania.");
        }
        // The parsed number is written back in invariant form, so "007" loads record "7".
        var recordId = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return _openingDialogs.Begin(
            async job =>
            {
                // As when a new task opens, the calendar of the scope is read before the record
                // loads, and the same check is kept on the job so it can be repeated.
                Func<CancellationToken, Task> revalidate = async token => _ = await _database!.WorkspaceCalendarPreferencesAsync(scope, token);
                await revalidate(job.Cancellation);
                job.Revalidate = revalidate;
                // The existing task always loads from the fixed planner module and form key, with
                // no initial values.
                return await LoadCoreAsync(
                    "02_zaplanowane_zadania",
                    "dk_planner:default",
                    recordId,
                    null,
                    null,
                    job.Cancellation, job: job);
            },
            _database!.SourceContinuationCancellation,
            ct);
    }
    public async Task<object> MoveWorkspaceTaskAsync(
        RalroRen.Web.Database.CalendarMoveRequest request,
        CancellationToken ct)
    {
        // Both the new range and the expected old range must parse. Years must fall within
        // 1970–2099, the span can be at most 366 days, and end may equal start, which is stricter
        // for opening a new task.
        if (request.Id <= 0
            || !TryParseLocalTimestamp(request.Start, out var start)
            || !TryParseLocalTimestamp(request.End, out var end)
            || !TryParseLocalTimestamp(request.ExpectedStart, out var expectedStart)
            || !TryParseLocalTimestamp(request.ExpectedEnd, out var expectedEnd)
            || start.Year is < 1970 or > 2099
            || end.Year is < 1970 or > 2099
            || end < start
            || end - start > TimeSpan.FromDays(366))
        {
            throw new ApiException(400, "calendar_dates", "Wybierz poprawny początek i koniec zadania.");
        }
        // Permission is checked before the record is loaded, so a read-only calendar never opens a
        // form session.
        var repeated = await _database!.WorkspaceCalendarPreferencesAsync(request.Scope, ct);
        if (!repeated.CanCreate)
        {
            throw new ApiException(403, "calendar_readonly", "Brak prawa zmiany terminu zadania.");
        }
        var id = request.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var record = await LoadCoreAsync("02_zaplanowane_zadania", "dk_planner:default", id,
            null, null, ct);
        try
        {
            if (!record.CanSave || record.SessionId == null)
            {
                throw new ApiException(403, "calendar_readonly", "To zadanie jest dostępne tylko do odczytu.");
            }
            // This is an optimistic check: the stored dates must still equal the ones the client
            // saw, or another change happened first and the move is refused with 409.
            if (ReadDateTime("data_od") != expectedStart || ReadDateTime("data_do") != expectedEnd)
            {
                throw new ApiException(409, "calendar_task_changed",
                    "Termin zadania zmienił się. Odśwież kalendarz i spróbuj ponownie.");
            }
            // A stored date that is missing or does not parse never matches the expected one.
            DateTime? ReadDateTime(string field) =>
                DateTime.TryParseExact(record.Values.GetValueOrDefault(field) ?? "", "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stored) ? stored : null;
            // Preferences are read again after the load, so permission is checked a second time
            // just before saving.
            var preferences = await _database.WorkspaceCalendarPreferencesAsync(request.Scope, ct);
            if (!preferences.CanCreate)
            {
                throw new ApiException(403, "calendar_readonly", "Brak prawa zmiany terminu zadania.");
            }
            // Only data_od and data_do are sent, written in the storage format, together with the
            // loaded version and session.
            var saveResponse = await SaveAsync(record.Form.Module, record.Form.Key, id,
                new SaveFormRequest(new Dictionary<string, string>
                {
                    ["data_od"] = start.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    ["data_do"] = end.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                }, record.Version, record.SessionId, false), ct);
            // A save that needs more input or confirmation does not count as done. The user is
            // told to open the task form instead.
            if (saveResponse is not FormSaveResult save || !save.Saved || !save.Committed)
            {
                throw new ApiException(422, "calendar_save_required",
                    "Zmiana wymaga uzupełnienia lub potwierdzenia w formularzu zadania. Otwórz zadanie.");
            }
            return new
            {
                saved = true,
                id = save.RecordId,
                version = save.Version,
                errors = save.AfterErrors.Concat(save.Diagnostics).ToArray()
            };
        }
        finally
        {
            // The session opened by the load is closed in every outcome. CancellationToken.None
            // lets the close still run when the request itself was cancelled.
            if (record.SessionId != null)
            {
                await CloseAsync(record.Form.Module, record.Form.Key, id,
                    record.SessionId, CancellationToken.None);
            }
        }
    }
    public Task<FormRecord> OpenWorkspaceTaskAsync(CalendarOpenRequest request, CancellationToken ct)
    {
        // The open runs as an opening-dialog job, so its cancellation and revalidation follow the
        // job's lifetime as well as the caller's token.
        return _openingDialogs.Begin(job => OpenWorkspaceTaskCoreAsync(request, job.Cancellation, job), _database!.SourceContinuationCancellation, ct);
    }

    private async Task<FormRecord> OpenWorkspaceTaskCoreAsync(CalendarOpenRequest request, CancellationToken ct, SourceOpeningDialogs.Job job)
    {
        // The dates arrive in ISO form with a 'T' separator. Unlike a move, end must be strictly
        // after start.
        if (!DateTime.TryParseExact(request.Start, "yyyy-MM-dd'T'HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var start)
            || !DateTime.TryParseExact(request.End, "yyyy-MM-dd'T'HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var end)
            || start.Year is < 1970 or > 2099
            || end.Year is < 1970 or > 2099
            || end <= start
            || end - start > TimeSpan.FromDays(366))
        {
            throw new ApiException(400, "calendar_dates", "Wybierz poprawny początek i koniec zadania.");
        }
        var preferences = await _database!.WorkspaceCalendarPreferencesAsync(request.Scope, ct);
        if (!preferences.CanCreate)
        {
            throw new ApiException(403, "calendar_readonly", "Brak prawa dodawania zadań.");
        }
        // The create check is kept on the job so it can be repeated later. It is also run once
        // more after the load, in case permission changed while the form was opening.
        Func<CancellationToken, Task> revalidate = token => VerifyWorkspaceCalendarCreateAsync(request, token);
        job.Revalidate = revalidate;
        // A new record "0" is loaded, prefilled with the chosen range in the "yyyy-MM-dd HH:mm:ss"
        // storage format.
        var record = await LoadCoreAsync(
            "02_zaplanowane_zadania",
            "dk_planner:default",
            "0",
            null,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["data_od"] = start.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                ["data_do"] = end.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            },
            ct, job: job);
        try
        {
            await revalidate(ct);
            return record;
        }
        catch
        {
            // If the repeated check fails, the session just opened for record "0" is closed before
            // the error is rethrown.
            await CloseAsync(record.Form.Module, record.Form.Key, "0", record.SessionId, CancellationToken.None);
            throw;
        }
    }
    public void ClearWorkspaceCartInvoices() => _workspaceCartInvoices.Clear();
    public async Task<FormRecord> OpenWorkspaceCartAsync(WorkspaceAction request, CancellationToken ct)
    {
        // Cart access for the scope is required before the new sale record "0" is loaded.
        await _database!.RequireWorkspaceCartAsync(request.Scope, ct);
        return await LoadAsync("04_sprzedaz", "dk_sprzedaz:default", "0", ct);
    }

    /// <summary>
    /// A hook counts as a receipt action only on a new record of the user's cart form, and only for
    /// one of the four quick-receipt hook names, compared in lower case.
    /// </summary>
    private static bool IsCartReceiptAction(FormSessionScope scope, FormLifecycleEvent plan) =>
        scope.RecordId == "0" && SourceOperationalForms.UserCart(scope.Module, scope.FormKey)
        && plan.Hooks.Any(hook => hook.ToLowerInvariant() is "szybkiparagon" or "szybkiparagonkarta" or "szybkiparagonprzelew" or "szybkiparagonper");
    private void BindCartReceipt(InvoiceFormPascalHost host, PascalExecutionContext context, FormSessionScope scope, Devices.DevicePreferenceValue settings)
    {
        // An empty protocol binds nothing, so the receipt callbacks are never attached. A
        // non-fiscal protocol, or a missing fiscal service, stops the action before anything is
        // printed.
        if (settings.Protocol.Length == 0) return;
        if (!Devices.DevicePreferenceValue.IsFiscalProtocol(settings.Protocol))
            throw Devices.FiscalService.UnsupportedSaleProtocol(
                settings,
                "Pozycje pozostają w koszyku.");
        if (_fiscal == null) throw new ApiException(422, "source_fiscal_settings", "Usługa drukarki fiskalnej jest niedostępna. Polecenie wydruku nie zostało wysłane. Pozycje pozostają w koszyku.");
        settings.Validate(true);
        host.Database.ActiveCartLinesOnly = true;
        // The user id must parse as a long; it scopes the repair routine's writes below.
        var owner = long.Parse(scope.UserId, System.Globalization.CultureInfo.InvariantCulture);
        // Only the unit update issued from fNaprawJednostke in functions_napraw is narrowed to the
        // owner's rows. For user 42 it gains " AND add_id_users=42"; every other statement passes
        // through unchanged.
        host.Database.WriteTransform = sql =>
        {
            var site = context.ActiveHostCallSite;
            if (site?.UnitName.Equals("functions_napraw", StringComparison.OrdinalIgnoreCase) == true
                && site.Routine.Equals("fNaprawJednostke", StringComparison.OrdinalIgnoreCase)
                && sql.TrimStart().StartsWith("UPDATE dk_sprzedaz_pr SET jednostka=", StringComparison.OrdinalIgnoreCase))
            {
                return sql + FormattableString.Invariant($" AND add_id_users={owner}");
            }
            return sql;
        };
        // Collects the positive ids of dk_faktury rows inserted while the script runs, so only a
        // receipt made in this run can be handed on for printing.
        var inserted = new HashSet<long>();
        host.Database.RecordInserted = (table, id) =>
        {
            if (table.Equals("dk_faktury", StringComparison.OrdinalIgnoreCase) && id > 0) inserted.Add(id);
        };
        // An id that does not parse, or was not inserted in this run, is a conflict. A valid id is
        // passed on by throwing CartReceiptPrepared, which carries the receipt number out of the
        // script.
        host.PrepareCartFiscalReceipt = id =>
        {
            long receipt;
            if (!long.TryParse(id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out receipt) || !inserted.Contains(receipt))
                throw new ApiException(409, "source_fiscal_scope", "Skrypt koszyka nie przygotował nowego paragonu.");
            throw new CartReceiptPrepared(receipt);
        };
    }
    /// <summary>
    /// Prints the receipt prepared by the cart script and reports the outcome as a message on the
    /// context. Every failure except cancellation by ct becomes a warning, because the receipt is
    /// already stored.
    /// </summary>
    private async Task CompleteCartReceiptAsync(FormSessionScope scope, long receipt, Devices.DevicePreferenceValue preparedSettings, PascalExecutionContext context, CancellationToken ct, bool confirmElzabIdle)
    {
        var id = receipt.ToString(System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            var settings = await new Devices.DeviceSettings(_configuration!).GetAsync(ct);
            // The device settings are read again; if they differ from those used during
            // preparation, printing is refused.
            if (settings != preparedSettings)
            {
                throw new ApiException(409, "source_fiscal_printer_changed", "Ustawienia drukarki zmieniły się podczas przygotowania paragonu.");
            }
            // Inside one ReadCommitted transaction, the form scope and both invoice tables are
            // checked before the fiscal print runs, with the receipt id passed for both id
            // arguments.
            var number = await _database!.MutateAsync(_configuration!, async (c, tx, info, token) =>
            {
                await _database!.RequireFormScopeAsync(c, tx, info, scope.Module, scope.FormKey, scope.RecordId, scope, token);
                await _database.RequireTableAllowedAsync("dk_faktury", token);
                await _database.RequireTableAllowedAsync("dk_faktury_pr", token);
                return await _database.PrintFiscalSaleAsync(c, tx, info, id, id, settings, _fiscal!, token, 1, confirmElzabIdle);
            }, true, ct, System.Data.IsolationLevel.ReadCommitted);
            context.Messages.Add(new("success", "Wydrukowano paragon fiskalny " + number + "."));
        }
        catch (ApiException error) when (ApiUserMessages.IsExpected(error) || ApiUserMessages.IsValidation(error))
        {
            context.Messages.Add(new("warning", $"Paragon zapisano w Sprzedaż i zakup → Paragony (ID {id}). {error.Message} Wróć do tego dokumentu, aby sprawdzić fiskalizację."));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            context.Messages.Add(new("warning", "Drukarka nie odpowiedziała w wymaganym czasie. Paragon zapisano w Sprzedaż i zakup → Paragony (ID " + id + ")."));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _errors?.RecordException(exception, "forms", "cart/fiscal-receipt", "source_fiscal_unconfirmed");
            context.Messages.Add(new("warning", "Paragon zapisano w Sprzedaż i zakup → Paragony (ID " + id + "). Sprawdź wydruk i wynik fiskalizacji w tym dokumencie."));
        }
    }
    private void BindCartTableFocus(InvoiceFormPascalHost host, FormSessions.Lease lease, PascalExecutionContext context, FormTableFocusView view, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction?transaction, ConnectionInfo info, Licensing.LicenseStatus license, CancellationToken ct)
    {
        // The cart's table tree is read on the script's first call through FormService.WorkspaceRecords's
        // table focus provider and then kept.
        host.ActiveTableTree = TableFocusProvider(lease, connection, transaction!, info, license, context, view, ct);
    }
    /// <summary>
    /// Opening a note runs through the same opening-dialog jobs and cancellation source as opening
    /// calendar tasks.
    /// </summary>
    internal Task<FormRecord> OpenWorkspaceNoteAsync(string scope, string id, CancellationToken ct) =>
        _openingDialogs.Begin(job => LoadWorkspaceNoteAsync(scope, id, job), _database!.SourceContinuationCancellation, ct);
}
