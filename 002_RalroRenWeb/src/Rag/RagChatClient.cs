/*
 * Turns a list of chat messages into one non-streaming request for either an Ollama chat endpoint
 * or an OpenAI Responses endpoint, chosen by settings.ChatProvider, and turns the JSON reply back
 * into one assistant ChatResponse. Requests go through the transport unless a managedChat delegate
 * is given, which then receives the same request body. Tool calls in a reply are checked for
 * count, name length, argument size and duplicate keys before they become FunctionCallContent.
 * Data one provider needs on the next turn, such as Ollama thinking text or OpenAI output items,
 * is carried in the assistant message's RawRepresentation.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using RalroRen.Web.Database;

namespace RalroRen.Web.Rag;

/// <summary>
/// Adapts Ollama and OpenAI Responses to MEAI's optional-tool contract, including tools-off follow-up calls.
/// </summary>
internal sealed class RagChatClient : IChatClient
{
 /// <summary>
 /// Upper bound on tool calls accepted from a single reply; both provider paths reject a reply with
 /// more.
 /// </summary>
 const int MaxFunctionCallsPerResponse = 16;
 RagModelClient transport;
 RagSettings settings;
 Action? checkAccess;
 /// <summary>
 /// When set, this replaces the transport: it gets the built request body and returns the
 /// provider's JSON reply, and for OpenAI it also removes the need for an API key.
 /// </summary>
 Func<object, CancellationToken, Task<JsonDocument>>? managedChat;

 public RagChatClient(RagModelClient transport, RagSettings settings, Action? checkAccess = null,
 Func<object, CancellationToken, Task<JsonDocument>>? managedChat = null)
 {
 this.transport = transport;
 this.settings = settings;
 this.checkAccess = checkAccess;
 this.managedChat = managedChat;
 }

 /// <summary>
 /// Runs the access check first, then dispatches; any provider value other than "openai" goes to
 /// Ollama. JsonElement throws InvalidOperationException on kind mismatches, for example when
 /// EnumerateArray meets an object, and that is reported as a 502 ApiException.
 /// </summary>
 public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
 CancellationToken cancellationToken = default)
 {
 try
 {
 checkAccess?.Invoke();
 return settings.ChatProvider == "openai" ? await OpenAi(messages, options, cancellationToken) : await Ollama(messages, options, cancellationToken);
 }
 catch (InvalidOperationException)
 {
 throw new ApiException(502, "rag_service_json", "Usługa AI zwróciła niepoprawną strukturę odpowiedzi.");
 }
 }

 /// <summary>
 /// The whole response is awaited before the first update is yielded, so callers see no output
 /// until the model has finished.
 /// </summary>
 public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages,
 ChatOptions? options = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
 {
 foreach (ChatResponseUpdate update in (await GetResponseAsync(messages, options, cancellationToken)).ToChatResponseUpdates())
 yield return update;
 }

 /// <summary>
 /// Returns this client only for an unkeyed request of a type it implements; anything else gets
 /// null.
 /// </summary>
 public object? GetService(Type serviceType, object? serviceKey = null)
 => serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

 public void Dispose()
 {
 }

 /// <summary>
 /// Ollama tool calls carry no ids, so ids from earlier assistant messages are mapped to tool names
 /// in `tools`. Each tool result is then sent with the name found by its CallId, which throws if
 /// that id was never seen or was added twice.
 /// </summary>
 async Task<ChatResponse> Ollama(IEnumerable<ChatMessage> messages, ChatOptions? options, CancellationToken ct)
 {
 if (string.IsNullOrWhiteSpace(settings.OllamaModel))
 throw new ApiException(422, "rag_ollama_setup", "Podaj model odpowiedzi Ollamy w ustawieniach AI.");
 RagSettingsStore.RequireModelConsent(settings, settings.OllamaModel, false);
 var input = new List<object>();
 var tools = new Dictionary<string, string>(StringComparer.Ordinal);
 foreach (ChatMessage message in messages)
 {
 if (message.Role == ChatRole.Tool)
 {
 foreach (FunctionResultContent result in message.Contents.OfType<FunctionResultContent>())
 input.Add(new { role = "tool", tool_name = tools[result.CallId], content = ToolOutput(result) });
 continue;
 }
 var one = new Dictionary<string, object?> { ["role"] = message.Role.Value, ["content"] = message.Text };
 // A string RawRepresentation is the thinking text that Reply stored on an earlier Ollama turn; it
 // is sent back with that message.
 if (message.RawRepresentation is string thinking) one["thinking"] = thinking;
 FunctionCallContent[] calls = message.Contents.OfType<FunctionCallContent>().ToArray();
 if (calls.Length > 0)
 {
 foreach (FunctionCallContent call in calls) tools.Add(call.CallId, call.Name);
 one["tool_calls"] = calls.Select(call => new { function = new { call.Name, arguments = call.Arguments } });
 }
 input.Add(one);
 }
 var body = new Dictionary<string, object?> { ["model"] = settings.OllamaModel, ["stream"] = false, ["messages"] = input,
 ["options"] = new { num_predict = options?.MaxOutputTokens ?? 1800, num_ctx = settings.ChatContextTokens } };
 AIFunctionDeclaration[]? functions = options?.Tools?.OfType<AIFunctionDeclaration>().ToArray();
 // With no function declarations the tools key is left out, which makes a tools-off call.
 if (functions is not null && functions.Length > 0)
 body["tools"] = functions.Select(tool => new { type = "function", function = new { tool.Name, tool.Description, parameters = tool.JsonSchema } });
 // The extra secret is attached only when the endpoint host matches this one host; every other
 // host gets null.
 string? secret = RagSettingsStore.Endpoint(settings.OllamaUrl).Host == "model-relay.example" ? settings.Av4Secret : null;
 JsonDocument document;
 if (managedChat is null)
 document = (await transport.Send(settings, settings.OllamaUrl, "/api/chat", body, settings.OllamaKey, ct, secret)).Item1;
 else
 document = await managedChat(body, ct);
 using (document)
 {
 JsonElement root = document.RootElement;
 // A truncated reply is dropped entirely and returned as an empty assistant message with
 // FinishReason Length.
 if (String(root, "done_reason") == "length")
 return new ChatResponse(new ChatMessage(ChatRole.Assistant, "")) { FinishReason = ChatFinishReason.Length };
 if (!root.TryGetProperty("message", out JsonElement message) || message.ValueKind != JsonValueKind.Object)
 throw new ApiException(502, "rag_service_json", "Ollama zwróciła niepoprawną strukturę odpowiedzi.");
 var contents = new List<AIContent>();
 string? text = String(message, "content");
 if (!string.IsNullOrEmpty(text)) contents.Add(new TextContent(text));
 // A null tool_calls counts as none; any other non-array value, or more than 16 entries, is
 // rejected.
 if (message.TryGetProperty("tool_calls", out JsonElement calls) && calls.ValueKind != JsonValueKind.Null)
 {
 if (calls.ValueKind != JsonValueKind.Array || calls.GetArrayLength() > MaxFunctionCallsPerResponse) throw BadTool();
 foreach (JsonElement call in calls.EnumerateArray())
 {
 if (call.ValueKind != JsonValueKind.Object || !call.TryGetProperty("function", out JsonElement function) || function.ValueKind != JsonValueKind.Object || !function.TryGetProperty("arguments", out JsonElement arguments)) throw BadTool();
 // A fresh id in "N" format, 32 hex digits with no hyphens, becomes the key that maps this call
 // back to its name on the next turn.
 contents.Add(ReadCall(Guid.NewGuid().ToString("N"), String(function, "name"), arguments));
 }
 }
 return Reply(contents, String(message, "thinking"));
 }
 }

 /// <summary>
 /// System texts are joined into instructions. An assistant message whose raw value is a
 /// JsonElement[] from an earlier Reply is replayed item by item. Tool results become
 /// function_call_output items keyed by call id.
 /// </summary>
 async Task<ChatResponse> OpenAi(IEnumerable<ChatMessage> messages, ChatOptions? options, CancellationToken ct)
 {
 if ((managedChat is null && string.IsNullOrWhiteSpace(settings.OpenAiKey)) || string.IsNullOrWhiteSpace(settings.OpenAiModel)) throw new ApiException(422, "rag_openai_setup", "Podaj model i klucz OpenAI w ustawieniach AI.");
 var input = new List<object>();
 var instructions = new List<string>();
 string? latestUser = null;
 foreach (ChatMessage message in messages)
 {
 if (message.Role == ChatRole.System) instructions.Add(message.Text);
 else if (message.RawRepresentation is JsonElement[] items) input.AddRange(items.Cast<object>());
 else if (message.Role == ChatRole.Tool)
 foreach (FunctionResultContent result in message.Contents.OfType<FunctionResultContent>())
 input.Add(new { type = "function_call_output", call_id = result.CallId, output = ToolOutput(result) });
 else
 {
 if (message.Role == ChatRole.User) latestUser = message.Text;
 input.Add(new { role = message.Role.Value, content = message.Text });
 }
 }
 // When the only input item is the user message, it is sent as a plain string; for example
 // [system, user "hi"] gives input "hi".
 var body = new Dictionary<string, object?> { ["model"] = settings.OpenAiModel, ["instructions"] = string.Join("\n", instructions), ["input"] = input.Count == 1 && latestUser is not null ? latestUser : input, ["store"] = false, ["max_output_tokens"] = options?.MaxOutputTokens ?? 1800 };
 AIFunctionDeclaration[]? tools = options?.Tools?.OfType<AIFunctionDeclaration>().ToArray();
 // Encrypted reasoning is requested only when tools are offered, so reasoning items can be
 // replayed on the follow-up call.
 if (tools is not null && tools.Length > 0) { body["tools"] = tools.Select(tool => new { type = "function", tool.Name, tool.Description, parameters = tool.JsonSchema, strict = false }); body["include"] = new[] { "reasoning.encrypted_content" }; }
 JsonDocument document;
 if (managedChat is null)
 document = (await transport.Send(settings, transport.OpenAiUrl, "/v1/responses", body, settings.OpenAiKey, ct, null)).Item1;
 else
 document = await managedChat(body, ct);
 using (document)
 {
 JsonElement root = document.RootElement;
 // An "incomplete" status is handled like Ollama's length stop.
 if (String(root, "status") == "incomplete") return new ChatResponse(new ChatMessage(ChatRole.Assistant, "")) { FinishReason = ChatFinishReason.Length };
 var contents = new List<AIContent>();
 var raw = new List<JsonElement>();
 var texts = new List<string?>();
 var calledIds = new HashSet<string>(StringComparer.Ordinal);
 if (root.TryGetProperty("output", out JsonElement output))
 foreach (JsonElement item in output.EnumerateArray())
 {
 string? type = String(item, "type");
 if (type == "function_call")
 {
 string? id = String(item, "call_id");
 // The call id must be 1 to 200 characters and unique in this reply, with no more than 16 distinct
 // calls. The arguments string must be present and at most 16000 characters; a missing one fails
 // the pattern.
 if (id is not { Length: > 0 and <= 200 } || !calledIds.Add(id) || calledIds.Count > MaxFunctionCallsPerResponse || String(item, "arguments") is not { Length: <= 16000 } arguments) throw BadTool();
 // Arguments arrive as a JSON string, and malformed JSON is reported as a bad tool call.
 try { using JsonDocument json = JsonDocument.Parse(arguments); contents.Add(ReadCall(id, String(item, "name"), json.RootElement)); }
 catch (JsonException) { throw BadTool(); }
 // The item is cloned so it stays readable after the document is disposed.
 raw.Add(item.Clone());
 continue;
 }
 // Text from output_text and refusal parts is gathered in order, so a refusal comes back as
 // ordinary text. Only message items are kept for replay.
 if (item.TryGetProperty("content", out JsonElement parts))
 {
 foreach (JsonElement part in parts.EnumerateArray())
 {
 if (String(part, "type") == "output_text" && String(part, "text") is string text) texts.Add(text);
 if (String(part, "type") == "refusal" && String(part, "refusal") is string refusal) texts.Add(refusal);
 }
 if (type == "message") raw.Add(item.Clone());
 }
 else if (type == "reasoning" && String(item, "encrypted_content") is { Length: > 0 }) raw.Add(item.Clone());
 }
 // Each text part is joined with a newline, so the parts "a" and "b" become "a\nb".
 if (texts.Count > 0) contents.Add(new TextContent(string.Join("\n", texts)));
 return Reply(contents, raw.ToArray());
 }
 }

 /// <summary>
 /// FinishReason is ToolCalls when any call is present, else Stop. The raw value is thinking text
 /// for Ollama or a JsonElement[] for OpenAI.
 /// </summary>
 static ChatResponse Reply(List<AIContent> contents, object? raw) => new(new ChatMessage(ChatRole.Assistant, contents) { RawRepresentation = raw }) { FinishReason = contents.Any(content => content is FunctionCallContent) ? ChatFinishReason.ToolCalls : ChatFinishReason.Stop };
 static FunctionCallContent ReadCall(string? id, string? name, JsonElement arguments)
 {
 // The name must be 1 to 64 characters, and the arguments a JSON object of at most 16000 raw
 // characters. A repeated property name fails TryAdd, and values are cloned so they outlive their
 // document.
 if (name is not { Length: > 0 and <= 64 } || arguments.ValueKind != JsonValueKind.Object || arguments.GetRawText().Length > 16000) throw BadTool();
 var dictionary = new Dictionary<string, object?>(StringComparer.Ordinal);
 foreach (JsonProperty property in arguments.EnumerateObject())
 if (!dictionary.TryAdd(property.Name, property.Value.Clone())) throw BadTool();
 return new FunctionCallContent(id!, name, dictionary);
 }
 /// <summary>
 /// A string result is passed through unchanged; any other result is serialized to JSON.
 /// </summary>
 static string ToolOutput(FunctionResultContent result) => result.Result as string ?? JsonSerializer.Serialize(result.Result);
 /// <summary>
 /// Returns null when the property is missing; a non-string value throws InvalidOperationException,
 /// which becomes a 502.
 /// </summary>
 static string? String(JsonElement item, string name) => item.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;
 static ApiException BadTool() => new(502, "assistant_tool", "Model zwrócił nieprawidłowe wywołanie narzędzia.");
}
