/*
 * Answers one assistant chat question for a scope. It picks a provider and either begins a managed
 * turn or reads the stored settings. It then builds a system instruction plus the conversation and
 * runs the model through a function-invoking client, using the document, record and source tools
 * of a per-request TurnTools. After the response, access is checked again and the first matching
 * outcome wins: documents saved for a requested write kind, drafts, a request for the customer's
 * name, an error for truncated output, a notice for unfinished reads, source proposals, and
 * finally the model's own text.
 */
using System.Buffers;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.AI;

namespace RalroRen.Web.Rag
{
    public sealed partial class WorkspaceAssistant
    {
        /// <summary>
        /// With writeKind null, drafts are only returned for the user to open. With a value,
        /// matching drafts are saved directly.
        /// </summary>
        public async Task<object> AskAsync(
            AssistantQuestion question,
            RagScope scope,
            CancellationToken ct,
            string? writeKind = null)
        {
            // Naming a provider or a local model in the question requires developer settings
            // before any other step runs.
            if (question.Provider is not null || question.LocalModel is not null) RequireDeveloperSettings();
            var provider = SelectedProvider(question);
            // Only the default provider begins a managed turn, after awaiting its serial. Any
            // other provider leaves turn null and works from the stored settings.
            var turn = provider == DefaultProvider
                ? await _managed.Begin(await ManagedSerial(ct), ct)
                : null;
            if (turn is not null)
            {
                await Authorize(scope, ct);
                // Only the last message is parsed as a contract command. A search command, or one
                // that passes SimpleContractParty, is answered without calling the model.
                var contract = AssistantContractCommand.Read(question.Messages[^1].Content);
                if (contract is not null && (contract.Search || SimpleContractParty(contract)))
                    return await HandleContractCommand(scope, contract, ct);
            }
            RagSettings? settings;
            // Settings are read only when there is no managed turn. For the local provider with an
            // explicit model, an unreadable-settings error is tolerated and settings stays null.
            try { settings = turn is null ? await _settings.ReadAsync(ct) : null; }
            catch (ApiException ex) when (provider == "local" && question.LocalModel is not null && ex.Code == "rag_settings_unreadable") { settings = null; }
            // For the local provider, the model comes from the question, then the stored assistant
            // setting, then an empty string. A managed turn builds settings from the turn itself,
            // putting the same model name in both model fields.
            var selected = turn is null
                ? provider == "local" ? LocalOllamaModels.Profile(_configuration) with { OllamaModel = question.LocalModel ?? settings?.Assistant.LocalModel ?? "" } : Profile(settings, provider)
                : new RagSettings
                {
                    ChatProvider = turn.Provider == "openai" ? "openai" : "ollama",
                    OllamaModel = turn.Model,
                    OpenAiModel = turn.Model,
                    AllowRemoteProcessing = true
                };
            // Non-local providers always get tools. A local model gets them only when
            // RequireLocalChat returns true; otherwise it receives a chat-only instruction and no
            // tools.
            var localMcp = provider != "local" || await LocalOllamaModels.RequireLocalChat(_model, selected, selected.OllamaModel, ct);
            // With a managed turn, the readiness check is skipped.
            if (turn is null) RequireReady(provider, selected);
            string instruction;
            if (localMcp)
            {
                // Only the two known write kinds add a save-specific paragraph. Any other value
                // adds nothing here but still controls saving below.
                var kind = writeKind switch
                {
                    "zadanie" => "\nBieżące polecenie dotyczy zapisu zadania. Przygotuj komplet danych zadania, w tym tytuł i klienta. Jeśli brakuje tych danych, poproś o uzupełnienie polecenia. Zapis potwierdzi program.",
                    "zlecenie_produkcyjne" => "\nBieżące polecenie dotyczy zapisu zlecenia produkcyjnego. Przygotuj jego przedmiot i dane klienta. Jeśli użytkownik chce też zapisać produkty, powiedz że pozycje dodaje się w formularzu i zaczekaj na zgodę na zapis samego nagłówka. Zapis potwierdzi program.",
                    _ => ""
                };
                instruction = Instruction + kind;
            }
            else
                instruction = "Jesteś Asystentem Meteoryta. Odpowiadaj krótko po polsku. W tym modelu możesz tylko rozmawiać. Jeśli użytkownik prosi o przygotowanie dokumentu, wskaż wybór modelu z obsługą narzędzi.";
            var text = instruction;
            // The developer prompt goes before the base rules. It never applies during a managed
            // turn, because settings is null there.
            if (CanConfigure && settings?.Assistant.Prompt is { Length: > 0 } extra)
                text = $"Dodatkowe wskazówki developera:\n{extra}\n\nObowiązujące zasady Meteoryta:\n{text}";
            // The local date is added in invariant yyyy-MM-dd form, so it does not depend on the
            // server culture.
            var messages = new List<ChatMessage> { new(
                ChatRole.System,
                text + "\nBieżąca data lokalna: " + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) };
            // Any role other than "user" is sent as an assistant message.
            messages.AddRange(question.Messages.Select(entry => new ChatMessage(
                entry.Role == "user" ? ChatRole.User : ChatRole.Assistant, entry.Content)));
            // The turn's tool handlers hold the drafts, proposals and counters of this request.
            var tools = new TurnTools(this, scope);
            var drafts = tools.drafts;
            var sourceProposals = tools.sourceProposals;
            // RagChatClient receives the settings-check callback only without a turn, and the
            // managed chat delegate only with one.
            var chat = new FunctionInvokingChatClient(new RagChatClient(
                _model, selected, turn is null ? RequireDeveloperSettings : null,
                turn is null ? null : (body, token) => _managed.Chat(turn, body, token)))
            {
                // The model gets at most five tool rounds. Calls run one at a time, and an unknown
                // tool name ends processing.
                MaximumIterationsPerRequest = 5,
                MaximumConsecutiveErrorsPerRequest = 0,
                AllowConcurrentInvocation = false,
                TerminateOnUnknownCalls = true
            };
            try
            {
                var response = await chat.GetResponseAsync(
                    messages,
                    new ChatOptions
                    {
                        MaxOutputTokens = 1536,
                        Tools = localMcp
                            ?
                            [
                                new AssistantChatTool(McpCatalog.PrepareDocument,
                                    tools.PrepareDocument),
                                new AssistantChatTool(McpCatalog.SearchRecords,
                                    tools.Handler(McpCatalog.SearchRecords)),
                                new AssistantChatTool(McpCatalog.AnalyzeRecords,
                                    tools.Handler(McpCatalog.AnalyzeRecords)),
                                new AssistantChatTool(
                                    McpCatalog.ReadDocumentItems, tools.Handler(McpCatalog.ReadDocumentItems)),
                                new AssistantChatTool(DescribeSourceProposal(), tools.ProposeSource),
                                .. McpCatalog.ModuleSources.Where(tool =>
                                        tool.Name != SaveSourceTool)
                                    .Select(tool => new AssistantChatTool(tool, tools.Handler(tool)))
                            ]
                            : null
                    }, ct);
                // Access and developer settings are checked again after the model call, before any
                // result is used or saved.
                await Authorize(scope, ct);
                if (turn is null) RequireDeveloperSettings();
                var finalMessage = response.Messages.LastOrDefault(message =>
                    message.Role == ChatRole.Assistant);
                // A Length finish reason marks output that was truncated at the 1536-token limit.
                var cutOff = response.FinishReason == ChatFinishReason.Length;
                // Function calls left in the final assistant message were not executed. An
                // unsupported name among them is reported as a 502.
                var calls = finalMessage?.Contents.OfType<FunctionCallContent>().ToArray()
                    ?? Array.Empty<FunctionCallContent>();
                if (calls.Any(call => call.Name is not "prepare_document" and not ProposeSourceTool &&
                        !AssistantRecordRead.IsTool(call.Name) &&
                        !McpCatalog.ModuleSources.Any(tool =>
                            tool.Name == call.Name && tool.Name != SaveSourceTool)))
                    throw new ApiException(502, "assistant_tool", "Model zwrócił nieobsługiwane wywołanie narzędzia.", null);
                // Leftover calls count as reaching the limit, just like the flag set by the tool
                // handlers.
                var limitReached = tools.limitReached || calls.Length > 0;
                // Saving needs a write kind, at least one draft, and every draft of that kind. A
                // mixed set falls through to being shown as drafts instead.
                if (writeKind is not null && drafts.Count > 0 &&
                    drafts.All(draft => draft.Kind == writeKind))
                {
                    // An unfinished or truncated response never saves; the user is asked to
                    // complete or split the command.
                    if (limitReached || cutOff)
                        return new { answer = "Uzupełnij lub podziel polecenie. Zapis wymaga kompletu danych." };
                    return await SaveAssistantDocuments(scope, drafts, ct);
                }
                if (drafts.Count > 0)
                {
                    // One draft is named by its caption; several are reported by count, so three
                    // drafts give "(3)".
                    var answer = drafts.Count == 1
                        ? "Propozycja „" + drafts[0].Caption + "” jest poniżej w czacie. Otwórz formularz i zapisz dokument, aby pojawił się na liście w Meteorycie."
                        : $"Propozycje ({drafts.Count}) są poniżej w czacie. Otwórz formularze i zapisz dokumenty, aby pojawiły się na listach w Meteorycie.";
                    if (limitReached || cutOff)
                        answer += " Asystent nie ukończył całego polecenia. Pozostałe dokumenty możesz przygotować osobnym poleceniem.";
                    // Drafts that have a party but no chosen contact get candidate contacts looked
                    // up in the scope's database. Each is replaced by a copy at the same index.
                    if (drafts.Any(draft => draft.Contact is null && !string.IsNullOrEmpty(draft.Party)))
                    {
                        var database = await CurrentScopeAsync(scope, ct);
                        for (var index = 0; index < drafts.Count; index++)
                        {
                            var draft = drafts[index];
                            if (draft.Contact is null && draft.Party is { Length: > 0 }) drafts[index] = draft with
                            {
                                Contacts = await ContractContacts(database, draft.Party, ct)
                            };
                        }
                        // Access is checked again after the contact lookups.
                        await Authorize(scope, ct);
                    }
                    return new { answer, drafts, draft = drafts.Count == 1 ? drafts[0] : null };
                }
                // A task draft refused for a missing customer name asks the user to name the customer.
                if (tools.needsTaskContact)
                    return new { answer = "Podaj imię i nazwisko klienta albo nazwę firmy, której dotyczy zadanie." };
                // Truncation with no drafts is an error marked as a user notice rather than
                // returned as partial text.
                if (cutOff)
                    throw new ApiException(502, "assistant_incomplete", "Model nie ukończył odpowiedzi. Skróć polecenie lub wybierz inny model.", null) { IsUserNotice = true };
                if (limitReached)
                    return new { answer = "Nie ukończono wszystkich odczytów. Podziel polecenie lub zawęź zakres." };
                if (sourceProposals.Count > 0)
                    return new
                    {
                        answer = "Sprawdź przygotowane dane i zatwierdź zapis.",
                        sourceProposals
                    };
                var fallback = finalMessage?.Text.Trim();
                if (string.IsNullOrEmpty(fallback))
                    throw new ApiException(502, "assistant_empty", "Model nie zwrócił odpowiedzi. Sprawdź konfigurację i obsługę narzędzi.", null);
                // Text that matches UnconfirmedSave is replaced, so a claimed save without a
                // prepared document is not shown as a reply.
                if (UnconfirmedSave.IsMatch(fallback))
                    return new { answer = "Model nie przygotował dokumentu w Meteorycie. Podaj rodzaj dokumentu i dane do uzupełnienia. Gotowa propozycja będzie widoczna poniżej w czacie." };
                // The plain reply is capped at 3000 characters.
                return new { answer = fallback[..Math.Min(fallback.Length, 3000)] };
            }
            finally { chat.Dispose(); }
        }
    }
}
