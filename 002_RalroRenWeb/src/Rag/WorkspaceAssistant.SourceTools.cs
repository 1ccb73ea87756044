/*
 * Lets the workspace assistant reach remote model providers and read or write module list records
 * through forms. It also describes the MCP tools for these records and runs writes only once per
 * submission id. Remote calls copy the stored provider profile with remote processing switched on.
 * Authorize and RequireDeveloperSettings run again after the awaits, so access that is lost
 * mid-call still stops the result. Record saves pass through RunWriteSubmission, which keeps a
 * lock-guarded table keyed by scope and submission id. A retry then gets the stored answer instead
 * of a second write.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant
{
    /// <summary>
    /// Reads the provider's /api/tags list and keeps only chat models. The stored settings stay
    /// untouched because the with expression changes a copy. Access is checked before the request
    /// and again after the reply, so a permission change during the call blocks the result.
    /// </summary>
    private async Task<object> RemoteModels(string provider, CancellationToken ct)
    {
        RequireDeveloperSettings();
        var scope = await Authorize(null, ct);
        var settings = await _settings.ReadAsync(ct);
        var profile = Profile(settings, provider) with { AllowRemoteProcessing = true };
        // Both checks fail with a 422 before any network call: av4 needs a gateway secret and the
        // hosted ollama.com endpoint needs a bearer token.
        if (provider == "av4" && string.IsNullOrEmpty(profile.Av4Secret))
            throw new ApiException(422, "assistant_av4_secret", "Wpisz i zapisz sekret bramy AV4, aby pobrać modele.")
            { IsUserNotice = true };
        if (RagSettingsStore.Endpoint(profile.OllamaUrl).Host == "ollama.com" && string.IsNullOrEmpty(profile.OllamaKey))
            throw new ApiException(422, "assistant_ollama_token", "Wpisz i zapisz token Bearer, aby pobrać modele Ollama Cloud.")
            { IsUserNotice = true };
        await Authorize(scope, ct);
        RequireDeveloperSettings();
        // The linked source adds a 10 second limit to this request alone, and the caller's token
        // can still cancel it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var (response, _) = await _model.Send(profile, profile.OllamaUrl, "/api/tags", null, profile.OllamaKey,
                deadline.Token, profile.Av4Secret);
            using (response)
            {
                var available = LocalOllamaModels.ReadChatModels(response.RootElement, provider == "av4");
                await Authorize(scope, ct);
                RequireDeveloperSettings();
                return new { models = available };
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This runs only when the caller's token is still live, so the cancellation came from
            // the 10 second deadline. A caller cancellation passes through unchanged.
            throw new ApiException(504, "assistant_ollama_models_timeout",
                "Zdalna Ollama nie odpowiedziała w ciągu 10 sekund. Spróbuj pobrać modele ponownie.")
            { IsUserNotice = true };
        }
        catch (ApiException ex) when (ex.Code.StartsWith("rag_service_", StringComparison.Ordinal))
        {
            // Only rag_service_ errors are rebuilt, with the same status, code and message but
            // marked for the user. Other ApiExceptions pass through as they are.
            throw new ApiException(ex.StatusCode, ex.Code, ex.Message)
            { IsUserNotice = true };
        }
    }

    /// <summary>
    /// Checks that ollama, av4 or openai is named and that a scope is given. It then sends one
    /// short prompt and treats any non-blank reply as success without reading the words.
    /// </summary>
    public async Task<object> TestProvider(AssistantProviderTest request, CancellationToken ct)
    {
        RequireDeveloperSettings();
        if (request.Scope is null || request.Provider is not ("ollama" or "av4" or "openai"))
            throw new ApiException(400, "assistant_provider", "Wybierz zdalnego dostawcę do sprawdzenia.")
            { IsValidation = true };
        var scope = await Authorize(request.Scope, ct);
        var persisted = await _settings.ReadAsync(ct);
        var provider = Profile(persisted, request.Provider);
        provider = RequireReady(request.Provider, provider with { AllowRemoteProcessing = true });
        RequireDeveloperSettings();
        using var chat = _model.CreateChatClient(provider, RequireDeveloperSettings);
        var response = await chat.GetResponseAsync([new(ChatRole.User, "Odpowiedz jednym słowem: OK.")],
            new() { MaxOutputTokens = 1024 }, ct);
        await Authorize(scope, ct);
        RequireDeveloperSettings();
        if (string.IsNullOrWhiteSpace(response.Text))
            throw new ApiException(502, "assistant_test_reply",
                "Model przyjął żądanie, ale nie zwrócił tekstu odpowiedzi.")
            { IsUserNotice = true };
        // The reply text is dropped, and the caller sees the model name and a fixed success
        // message.
        return new { model = ModelName(provider), answer = "Połączenie działa. Model odpowiedział na wiadomość testową." };
    }

    /// <summary>
    /// With write set, the describe flag changes nothing. Schema returns module, menu, item,
    /// requestId, recordId, version and values, and requires module, menu, item and values.
    /// </summary>
    private static ModelContextProtocol.Protocol.Tool DescribeSourceProposal()
        => McpCatalog.Describe(ProposeSourceTool,
            "Zaproponuj dodanie lub zmianę rekordu na wyraźne polecenie użytkownika. Najpierw poznaj źródło i pola formularza. Zmianę zatwierdzi użytkownik w czacie.",
            Schema(["module", "menu", "item", "values"], write: true, describe: true), false, true);

    /// <summary>
    /// The list tool passes source false, so it gets only query, limit and offset, none of them
    /// required. The describe tool gets only module, menu and item. The query tool also gets
    /// recordId and a mode of list, count or record. The save tool gets the write fields.
    /// </summary>
    internal static ModelContextProtocol.Protocol.Tool[] DescribeSourceTools() =>
    [
        McpCatalog.Describe(ListSourcesTool,
            "Znajdź widoczną listę Meteoryta po nazwie modułu lub funkcji.",
            Schema([], false), false, true),
        McpCatalog.Describe(DescribeSourceTool,
            "Pobierz pola listy lub formularza, filtry i akcje źródłowej pozycji menu.",
            Schema(["module", "menu", "item"], describe: true), false, true),
        McpCatalog.Describe(QuerySourceTool,
            "Odczytaj, wyszukaj lub policz rekordy widocznej listy. Podaj identyfikatory z list_module_sources.",
            Schema(["module", "menu", "item"]), false, true),
        McpCatalog.Describe(SaveSourceTool,
            "Zapisz pola z opisu formularza. Brak recordId oznacza nowy rekord. Przy edycji podaj aktualną wersję zwróconą przez odczyt formularza. Pytanie formularza pokaż użytkownikowi.",
            Schema(["module", "menu", "item", "requestId", "values"], write: true), false, false)
    ];

    /// <summary>
    /// Builds a JSON schema object. additionalProperties false makes unknown arguments invalid, and
    /// values maps field names to strings or null.
    /// </summary>
    private static object Schema(string[] required, bool source = true, bool write = false, bool describe = false)
    {
        var properties = new Dictionary<string, object?>();
        if (source)
            foreach (var name in new[] { "module", "menu", "item" })
                properties[name] = new { type = "string" };
        if (write)
        {
            properties["requestId"] = new { type = "string", format = "uuid" };
            properties["recordId"] = new { type = "string" };
            properties["version"] = new { type = "string" };
            properties["values"] = new { type = "object", additionalProperties = new { type = new[] { "string", "null" } } };
        }
        else if (!describe)
        {
            properties["query"] = new { type = "string" };
            properties["limit"] = new { type = "integer" };
            properties["offset"] = new { type = "integer" };
            if (source)
            {
                properties["recordId"] = new { type = "string" };
                properties["mode"] = new { type = "string", @enum = new[] { "list", "count", "record" } };
            }
        }
        return new { type = "object", properties, required, additionalProperties = false };
    }

    /// <summary>
    /// A proposal approved in chat runs as the normal save tool, with ChatFormOwner as the owner.
    /// </summary>
    public async Task<object> ApplySourceProposal(AssistantSourceProposal request, CancellationToken ct)
    {
        var scope = await Authorize(request.Scope, ct);
        return await ExecuteSource(SaveSourceTool, scope, ChatFormOwner, request.Arguments, ct);
    }

    /// <summary>
    /// Every source tool runs through assistSourceAsync, which checks access, binds the arguments
    /// and reads, describes or saves the source.
    /// </summary>
    internal Task<object> ExecuteSource(
        string tool, RagScope scope, string owner, JsonElement arguments, CancellationToken ct) =>
        assistSourceAsync(tool, arguments, scope, owner, ct);

    private async Task<object> SaveSource(
        RagScope scope, string owner, NavigationItem item, SourceRequest request, CancellationToken ct)
    {
        // A null RecordId means a new record. The item must allow the matching add or edit action,
        // the request id must be a non-empty Guid, there must be 1 to 100 values, and an edit must
        // carry a version.
        var add = request.RecordId is null;
        if (!item.Actions.Contains(add ? "add" : "edit", StringComparer.Ordinal) ||
            request.RequestId is not { } submissionId || submissionId == Guid.Empty ||
            request.Values is not { Count: > 0 and <= 100 } || !add && string.IsNullOrEmpty(request.Version))
            throw InvalidSource("Wskaż dozwoloną akcję, identyfikator polecenia i pola do zapisu. Przy edycji podaj bieżącą wersję rekordu.");
        // The key text holds the owner and the whole serialized request. Resending the same id
        // with the same request returns the earlier answer, and the same id with other content
        // gets a 409.
        return await RunWriteSubmission(scope, submissionId,
            $"{owner}:source:{JsonSerializer.Serialize(request)}", async () =>
            {
        // Before an edit opens the form, the record id must come back from the list query in this
        // scope. A failure here drops the submission entry, so the request can be retried.
        if (!add)
            await RequireSourceRow(item, scope, long.Parse(request.RecordId!, System.Globalization.CultureInfo.InvariantCulture), ct);
        // Record id "0" opens a new, empty record.
        var opened = await _forms.OpenAssistantRecordAsync(item, ct,
            id: request.RecordId ?? "0");
        var written = await ContinueOpening(scope, owner, opened, item.Table, async record =>
        {
            // A field can be written only if it is visible, not read-only and enabled in its
            // rules, and no host effect disables it, makes it read-only or blocks it by policy. If
            // two fields share a name, only the first is kept.
            var valid = record.Form.Fields
                .Where(field => VisibleRecordField(record, field) && !field.ReadOnly && field.Rules.Enabled
                    && record.HostEffects.GetValueOrDefault($"field:{field.Name}:Enabled") != "false"
                    && record.HostEffects.GetValueOrDefault($"field:{field.Name}:ReadOnly") != "true"
                    && record.HostEffects.GetValueOrDefault($"field:{field.Name}:PolicyBlocked") != "true")
                .GroupBy(field => field.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            // The whole write is refused if any key is outside the writable set or any value is
            // longer than 8000 characters. An edit is also refused if the form's version differs
            // from the one the caller read. The form is closed before the refusal returns.
            if (!record.CanSave || record.ReadOnly || record.SessionId is null ||
                !add && record.Version != request.Version || request.Values.Any(pair =>
                    !valid.ContainsKey(pair.Key) || pair.Value?.Length > 8000))
            {
                await CloseAssistantForm(record);
                return new DocumentWrite(null, "Formularz jest zablokowany, wersja rekordu się zmieniła albo podano pole niedostępne do edycji.",
                    false, null, null, null);
            }
            // For HTML editors, plain text is encoded and line breaks become tags. For example,
            // "a<b" then a newline then "c" becomes "a&lt;b<br>c". Null values pass through
            // unchanged.
            var values = request.Values.ToDictionary(pair => pair.Key, pair =>
                pair.Value is not null && SourceScalarEditors.HtmlEditor(valid[pair.Key].Editor)
                    ? System.Net.WebUtility.HtmlEncode(pair.Value).ReplaceLineEndings("<br>")
                    : pair.Value, StringComparer.Ordinal);
            // The result is success only when the save is both saved and committed with a real id.
            // An add that got an id without that confirmation is reported as uncertain so the
            // caller checks the list before retrying. The save uses CancellationToken.None, so
            // once started it is not cut off by the caller.
            return await SaveAssistantForm(scope, owner, record, new(values, record.Version, record.SessionId, true)
            { CompleteClose = true }, result =>
                result is
                {
                    Saved: true,
                    Committed: true
                } && result.RecordId != "0"
                    ? new DocumentWrite(result.RecordId, $"Zapisano rekord {result.RecordId} w „{item.Caption}”.",
                        false, null, null, result.Messages)
                    : add && result.RecordId != "0"
                        ? new DocumentWrite(null, "Wynik zapisu jest niepewny. Sprawdź listę przed ponowieniem.",
                            true, null, null, result.Messages)
                        : new DocumentWrite(null, result.OpenRequested is not null
                                ? "Zapis wymaga dodatkowego okna Meteoryta."
                                : "Formularz odmówił zapisu.",
                            false, null, null, result.Messages),
                CancellationToken.None);
        });
        // The stored answer for this submission is the formatted write response for the item's
        // table.
        return WriteResponse(written, item.Table);
            });
    }

    /// <summary>
    /// Asks for up to 2 rows with this id so that a second match shows up. Anything other than
    /// exactly one row with nothing more is rejected.
    /// </summary>
    private async Task RequireSourceRow(NavigationItem item, RagScope scope, long id, CancellationToken ct)
    {
        var rows = await QuerySource(item, scope, null, 2, 0, id, false, ct);
        if (rows.Rows.Count != 1 || rows.HasMore)
            throw InvalidSource("Lista nie zwróciła jednoznacznego dostępnego rekordu.");
        await Authorize(scope, ct);
    }

    private async Task<RowPreview> QuerySource(
        NavigationItem item, RagScope scope, string? query, int limit, int offset, long? id, bool count, CancellationToken ct)
    {
        // Each column falls back from DataColumn to PhysicalColumn to the field name, and at most
        // 40 list fields are read.
        var fields = item.Fields.Where(AssistantListField)
            .Select(field => new AssistantRecordRead.ReadField(
                field.Name, field.DataColumn ?? field.PhysicalColumn ?? field.Name, field.Searchable)).Take(40).ToArray();
        var source = new AssistantRecordRead.Source("", null, "") { Fields = fields };
        // Count mode sends "count" and forces offset 0, and an empty query is sent as null.
        return await _database.ReadAssistantNavigationAsync(item, await _licenseService.StatusAsync(ct), new(
            scope, source,
            "module_source", null, "", string.IsNullOrEmpty(query) ? null : query, null, null, null, null, null,
            null, limit, count ? 0 : offset,
            count ? "count" : null, null, null, false, id), ct);
    }

    private static bool AssistantListField(NavigationField field)
    {
        // Drops hidden fields, image columns, the ordinal "id" field and private names. Both the
        // physical and the data column are checked.
        return field.Visible && field.DisplayFormat != "image" && field.Name != "id" &&
               !PrivateSourceField(field.PhysicalColumn ?? field.Name) && !PrivateSourceField(field.DataColumn ?? field.Name);
    }

    internal static bool AssistantFormField(FormField field)
    {
        // Unlike list fields, form fields must be persisted. Secret and file editors are excluded,
        // and "id" is matched ignoring case.
        return field.Visible && field.Persist &&
               field.Editor is not ("md5" or "password" or "image" or "attachment") &&
               !PrivateSourceField(field.Name) &&
               !field.Name.Equals("id", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A host effect that sets Visible to "false" hides a field that would otherwise be allowed.
    /// </summary>
    private static bool VisibleRecordField(FormRecord record, FormField field)
    {
        return AssistantFormField(field) &&
               record.HostEffects.GetValueOrDefault($"field:{field.Name}:Visible") != "false";
    }

    private static bool PrivateSourceField(string name)
    {
        // Matches on the last dotted part, without underscores and in lower case. For example,
        // "users.Api_Key" becomes "apikey" and matches. Matching is by substring, so
        // "tokens_count" is excluded as well.
        var column = name.Split('.')[^1].Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();
        return column.Contains("haslo", StringComparison.Ordinal) || column.Contains("password", StringComparison.Ordinal) ||
               column.Contains("token", StringComparison.Ordinal) || column.Contains("secret", StringComparison.Ordinal) ||
               column.Contains("privatekey", StringComparison.Ordinal) || column.Contains("apikey", StringComparison.Ordinal);
    }

    /// <summary>
    /// Fails when any object, including nested object values, has two property names that differ
    /// only in case or not at all.
    /// </summary>
    private static bool UniqueProperties(JsonElement element) => element.ValueKind != JsonValueKind.Object ||
        element.EnumerateObject().GroupBy(property => property.Name, StringComparer.OrdinalIgnoreCase)
            .All(group => group.Count() == 1) && element.EnumerateObject().All(property => UniqueProperties(property.Value));

    private static ApiException InvalidSource(string message = "Podaj prawidłowe źródło modułu i parametry operacji.") => new(422, "assistant_source", message)
    { IsValidation = true, IsUserNotice = true };

    /// <summary>
    /// The preview pattern is tried first, so a command that matches both preview and add gives
    /// null.
    /// </summary>
    private static string? WriteKind(string command) =>
        PreviewTask.IsMatch(command) ? null :
            AddTask.IsMatch(command) ? "zadanie" :
                AddProduction.IsMatch(command) ? "zlecenie_produkcyjne" : null;

    /// <summary>
    /// Runs a write once per (scope, submission id). Under the lock it removes finished entries
    /// older than their expiry, while pending ones stay. An equal command returns the stored answer
    /// or, if still running, a 409. A different command gets a 409, and 256 live entries give a
    /// 429.
    /// </summary>
    private async Task<object> RunWriteSubmission(
        RagScope scope, Guid submissionId, string command, Func<Task<object>> execute)
    {
        var key = (scope, submissionId);
        TaskSubmission submission;
        lock (_taskSubmissionsGate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var expired in _taskSubmissions.Where(pair => pair.Value.Answer is not null && pair.Value.ExpiresAt <= now)
                         .Select(pair => pair.Key).ToArray())
                _taskSubmissions.Remove(expired);
            if (_taskSubmissions.TryGetValue(key, out var existing))
            {
                if (!string.Equals(command, existing.Command, StringComparison.Ordinal))
                    throw new ApiException(409, "assistant_task_submission",
                        "Identyfikator należy do innego polecenia.") { IsUserNotice = true };
                return existing.Answer ?? throw new ApiException(409, "assistant_task_pending",
                    "To polecenie jest już przetwarzane.") { IsUserNotice = true };
            }
            if (_taskSubmissions.Count >= 256)
                throw new ApiException(429, "assistant_task_busy",
                    "Asystent obsługuje zbyt wiele poleceń. Spróbuj za chwilę.") { IsUserNotice = true };
            _taskSubmissions.Add(key, submission = new(command));
        }
        try
        {
            // The work runs outside the lock. A success is kept for 15 minutes, and any failure
            // removes the entry so the same id can be tried again.
            var answer = await execute();
            lock (_taskSubmissionsGate)
            {
                submission.Answer = answer;
                submission.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15);
            }
            return answer;
        }
        catch
        {
            lock (_taskSubmissionsGate) _taskSubmissions.Remove(key);
            throw;
        }
    }

    /// <summary>
    /// Saves drafts one by one. It stops after an uncertain outcome or one that needs user
    /// interaction. A cancellation stops it only once at least one draft has been handled, and a
    /// cancellation on the first draft is thrown.
    /// </summary>
    private async Task<object> SaveAssistantDocuments(
        RagScope scope, IReadOnlyList<AssistantDocuments.Draft> drafts, CancellationToken ct)
    {
        var outcomes = new List<DocumentWrite>();
        foreach (var draft in drafts)
        {
            if (ct.IsCancellationRequested && outcomes.Count > 0) break;
            try
            {
                var outcome = await SaveSimpleDocument(scope, draft, ct, ChatFormOwner);
                outcomes.Add(outcome);
                if (outcome.OutcomeUnknown || outcome.Interaction is not null) break;
            }
            catch (OperationCanceledException) when (outcomes.Count > 0 && ct.IsCancellationRequested)
            {
                break;
            }
        }
        var lines = outcomes.Select(outcome => outcome.Text).ToList();
        // The skipped-items line and the table come from the first draft's kind.
        if (outcomes.Count < drafts.Count)
            lines.Add(drafts[0].Kind == "zadanie" ? "Pozostałe zadania pominięto." : "Pozostałe zlecenia pominięto.");
        return new
        {
            text = string.Join('\n', lines),
            table = AssistantDocuments.Get(drafts[0].Kind).Table,
            ids = outcomes.Where(outcome => outcome.Id is not null).Select(outcome => outcome.Id!).ToArray(),
            interaction = outcomes.LastOrDefault()?.Interaction,
            messages = VisibleAssistantMessages(outcomes.SelectMany(outcome => outcome.Messages ?? [])).ToArray()
        };
    }

    /// <summary>
    /// The MCP production save checks access, binds the submission id and draft, and runs through
    /// the same single-run guard. The owner, "mcp" by default, is part of the command key.
    /// </summary>
    internal async Task<object> SaveProductionFromMcpAsync(
        RagScope scope, JsonElement arguments, CancellationToken ct, string owner = "mcp")
    {
        await Authorize(scope, ct);
        var (submissionId, draft) = AssistantDocuments.BindProductionSave(arguments);
        return await RunWriteSubmission(scope, submissionId,
            $"{owner}:{JsonSerializer.Serialize(draft)}", async () =>
        {
            var outcome = await SaveSimpleDocument(scope, draft, ct, owner);
            return WriteResponse(outcome, AssistantDocuments.Get(draft.Kind).Table);
        });
    }
}
