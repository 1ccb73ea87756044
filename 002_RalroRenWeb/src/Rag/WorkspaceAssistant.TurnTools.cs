/*
 * Handles the tool calls the model makes during one assistant turn, and turns a prepared draft
 * into values for an opened form. TurnTools keeps per-turn counters along with the drafts and
 * source proposals it has collected. PrepareDocument, ProposeSource and Invoke each refuse work
 * once five have been accepted or attempted, and set limitReached when they do. OpenDraftAsync
 * checks the opened form's document type, closing the form session on any failure, then collects
 * editable field values and the captions it could not place. ResumeAssistantSave reissues a save
 * with the user's reply, and InvoiceChildBasics converts position values against field options.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using ModelContextProtocol.Protocol;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant {
	// Tool handlers bound to a single assistant turn; each kind of work is capped per turn.
	private sealed partial class TurnTools {
		internal readonly WorkspaceAssistant assistant;
		internal readonly RagScope scope;
		internal readonly List<AssistantDocuments.Draft> drafts = [];
		internal readonly List<SourceRequest> sourceProposals = [];
		/// <summary>
		/// Counts every Invoke call, including refused ones, so the sixth and later calls in a turn
		/// are refused.
		/// </summary>
		internal int recordReads;
		/// <summary>
		/// limitReached records that any cap refused a call; needsTaskContact records a task draft
		/// whose party lacked a split contact name.
		/// </summary>
		internal bool limitReached, needsTaskContact;

		internal TurnTools(WorkspaceAssistant assistant, RagScope scope) {
			this.assistant = assistant;
			this.scope = scope;
		}

		internal async ValueTask<object> PrepareDocument(JsonElement arguments, CancellationToken token) {
			if (drafts.Count >= 5) {
				limitReached = true;
				return new { prepared = false, error = "Osiągnięto limit dokumentów w tym poleceniu." };
			}
			await assistant.Authorize(scope, token);
			var draft = assistant._mcp.PrepareDocument(scope, arguments);
			// A task draft with a non-empty Party is refused unless Contact holds a non-empty
			// firstName, lastName or name, so a party given without any Contact returns
			// prepared=false.
			if (draft.Kind == "zadanie" && draft.Party is { Length: > 0 } &&
				(draft.Contact == null || !draft.Contact.Any(field =>
					field.Key is "firstName" or "lastName" or "name" && field.Value.Length > 0))) {
				needsTaskContact = true;
				return new { prepared = false, error = "Rozdziel dane klienta zadania. Użyj contact.firstName i contact.lastName dla osoby lub contact.name dla firmy." };
			}
			drafts.Add(draft);
			return new { prepared = true, kind = draft.Kind, caption = draft.Caption };
		}

		internal async ValueTask<object> ProposeSource(JsonElement arguments, CancellationToken token) {
			if (sourceProposals.Count >= 5) {
				limitReached = true;
				return new { proposed = false };
			}
			// The describe-source tool runs with the same arguments before the request is parsed;
			// its result is discarded.
			await assistant.ExecuteSource(DescribeSourceTool, scope, ChatFormOwner, arguments, token);
			var request = JsonSerializer.Deserialize<SourceRequest>(arguments,
				new JsonSerializerOptions(JsonSerializerDefaults.Web));
			// A proposal needs 1 to 100 values, none private and none over 8000 characters, and
			// editing a record (RecordId set) also needs a Version; otherwise it throws.
			if (request?.Values is not { Count: > 0 and <= 100 } ||
				request.Values.Any(pair => PrivateSourceField(pair.Key) || pair.Value?.Length > 8000) ||
				request.RecordId != null && string.IsNullOrEmpty(request.Version))
				throw InvalidSource("Podaj dozwolone wartości i aktualną wersję przy edycji.");
			// Each accepted proposal gets a fresh RequestId.
			sourceProposals.Add(request with { RequestId = Guid.NewGuid() });
			return new { proposed = true };
		}

		internal async ValueTask<object> Invoke(string name, JsonElement arguments, CancellationToken token) {
			// Post-increment: calls 1 to 5 see 0 to 4 and proceed; the sixth sees 5 and is
			// refused.
			if (recordReads++ >= 5) {
				limitReached = true;
				return new { ok = false, error = "Osiągnięto limit odczytów w tym poleceniu." };
			}
			await assistant.Authorize(scope, token);
			// Since && binds tighter than ||, 4xx errors other than assistant_session_changed, and
			// assistant_read_timeout at any status, return ok=false to the model; other failures
			// propagate.
			try {
				var result = AssistantRecordRead.IsTool(name)
					? await assistant._mcp.ReadRecords(name, scope, arguments, token)
					: await assistant.ExecuteSource(name, scope, ChatFormOwner, arguments, token);
				await assistant.Authorize(scope, token);
				return result;
			} catch (ApiException error) when (error.StatusCode is >= 400 and < 500 &&
				error.Code != "assistant_session_changed" || error.Code == "assistant_read_timeout") {
				return new { ok = false, error = error.Message };
			}
		}

		internal Func<JsonElement, CancellationToken, ValueTask<object>> Handler(Tool tool) =>
			(arguments, token) => Invoke(tool.Name, arguments, token);
	}

	// Copies a prepared draft into an opened form; the form session is closed when the form is unusable.
	private async Task<DraftOpening> OpenDraftAsync(RagScope scope, AssistantDocuments.Kind kind,
		AssistantDocuments.Draft draft, Dictionary<string, string> direct, Dictionary<string, string> defaults,
		FormRecord record, CancellationToken ct) {
		try {
			await Authorize(scope, ct);
			// For a sales variant with no opening pending, id_dl must be "4" for paragon or "0"
			// otherwise, and proforma "1" for proforma or "0" otherwise.
			var variant = AssistantDocuments.SalesDocumentVariant(kind, draft.Fields);
			if (variant != null && record.OpeningRequested == null &&
				(record.Values.GetValueOrDefault("id_dl") != (variant == "paragon" ? "4" : "0") ||
				 record.Values.GetValueOrDefault("proforma") != (variant == "proforma" ? "1" : "0")))
				throw new ApiException(422, "assistant_document_type",
					"Formularz nie ustawił właściwego typu dokumentu: " + draft.Caption + ".", null) { IsUserNotice = true };
		} catch {
			// The session is closed with CancellationToken.None so the close still runs when ct
			// was cancelled, then the original error is rethrown.
			if (record.SessionId is { } session)
				await _forms.CloseAsync(record.Form.Module, record.Form.Key, record.RecordId, session, CancellationToken.None);
			throw;
		}
		var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var rejected = new List<string>();
		// Writes only to a visible, persisted, non-read-only field; blank values are skipped and
		// unplaceable ones add their caption to rejected. An HTML editor gets "a<b\nc" as
		// "a&lt;b<br>c".
		void Set(string? field, string caption, string? value) {
			if (string.IsNullOrWhiteSpace(value)) return;
			if (field != null) {
				var target = record.Form.Fields.FirstOrDefault(candidate =>
					candidate.Name == field && candidate.Visible && !candidate.ReadOnly && candidate.Persist);
				if (target != null) {
					values[field] = SourceScalarEditors.HtmlEditor(target.Editor)
						? WebUtility.HtmlEncode(value).ReplaceLineEndings("<br>") : value;
					return;
				}
			}
			rejected.Add(caption);
		}
		// An amount without items cannot be placed, so it is reported instead of writing the
		// subject.
		if (draft.Amount.HasValue && draft.Items == null)
			rejected.Add("pozycję faktury z rodzajem ceny i stawką VAT");
		else
			Set(kind.SubjectField, "tytuł lub przedmiot", draft.Subject);
		var details = NotesWithPositionDetails(kind, draft);
		Set("nr_rej", "numer rejestracyjny", draft.Registration);
		Set("waluta_kod", "walutę", draft.Currency);
		// Direct values already equal to the record's value are not rewritten.
		foreach (var (name, text) in direct)
			if (record.Values.GetValueOrDefault(name) != text)
				Set(name, "dane kontaktowe (" + name + ")", text);
		if (draft.Fields != null)
			details = await ApplyHeaderFields(kind, draft.Fields, record, rejected, Set, details, ct);
		Set(kind.DetailsField, "opis lub treść", details);
		var prefix = kind.ContactPrefix;
		// The default contact id is kept only if the record still holds it and shows a non-empty
		// name or surname under the kind's prefix.
		var contactId = defaults.TryGetValue(kind.ContactIdField, out var defaultId) &&
			record.Values.GetValueOrDefault(kind.ContactIdField) == defaultId &&
			(record.Values.GetValueOrDefault(prefix + "nazwa") is { Length: > 0 } ||
			 record.Values.GetValueOrDefault(prefix + "nazwisko") is { Length: > 0 })
			? defaultId : null;
		// Missing contact data is reported only when defaults exist and no opening is pending.
		if (defaults.Count > 0 && contactId == null && record.OpeningRequested == null)
			rejected.Add("dane kontrahenta");
		// With an opening pending, CompleteOpening reruns this method on the next record with the
		// same draft.
		return new DraftOpening(record, values, rejected, contactId) {
			CompleteOpening = record.OpeningRequested == null ? null
				: (next, token) => OpenDraftAsync(scope, kind, draft, direct, defaults, next, token)
		};
	}

	private static bool EditableField(FormField field, string name) =>
		field.Name == name && field.Visible && field.Persist && !field.ReadOnly;

	/// <summary>
	/// Matches the code (when allowed), the trimmed caption ignoring case, or a caption ending in
	/// "(input)"; caption "Euro (EUR) " matches input "eur".
	/// </summary>
	private static bool ChoiceMatches(LegacyFieldChoice option, string input, bool acceptCode) =>
		acceptCode && option.Value == input ||
		option.Caption.Trim().Equals(input, StringComparison.OrdinalIgnoreCase) ||
		option.Caption.TrimEnd().EndsWith("(" + input + ")", StringComparison.OrdinalIgnoreCase);

	// Answers a pending confirmation or selection; a resumed save sends no values of its own.
	private Task<DocumentWrite> ResumeAssistantSave(RagScope scope, string owner, FormRecord record,
		SaveFormRequest request, FormConfirmationCommand? question, FormSelectionCommand? selection,
		Func<FormSaveResult, DocumentWrite> completed, AssistantFormReply reply) {
		// A resume token from either command makes the save send no values, taking version and
		// session from the record.
		var resumeToken = question?.ResumeToken ?? selection?.ResumeToken;
		var pending = resumeToken != null
			? request with {
				Values = new Dictionary<string, string>(), Version = record.Version,
				SessionId = record.SessionId, ResumeToken = resumeToken, DynamicValues = null
			}
			: request;
		// Replies are sent with CancellationToken.None, so the resumed save is not cancelled with
		// the turn.
		return SaveAssistantForm(scope, owner, record, pending with {
			ConfirmationToken = question?.Token, ConfirmationAnswer = reply.ConfirmationAnswer,
			InputAnswer = reply.InputAnswer, InputCancelled = reply.InputCancelled,
			SelectionToken = selection?.Token, SelectedId = reply.SelectedId, SelectedTab = reply.SelectedTab
		}, completed, CancellationToken.None);
	}

	private static bool SelectedProduct(InvoiceChildProductChoice choice, IReadOnlyDictionary<string, string> selected) =>
		choice.ProductId == selected["id_produktu"];

	private sealed partial class InvoiceChildBasics {
		public Dictionary<string, string> basic = null!;
		public Dictionary<string, FormField> fields = null!;
		public string? childSession;

		/// <summary>
		/// Null or empty values leave basic unchanged.
		/// </summary>
		internal async Task SetAsync(string name, string? value) {
			if (!string.IsNullOrEmpty(value))
				basic[name] = await ConvertAsync(name, value);
		}

		// A choice field takes the option whose value or caption matches; other fields take the
		// text as given.
		internal Task<string> ConvertAsync(string name, string value) {
			// Unknown fields and fields without options pass the text through unchanged.
			if (!fields.TryGetValue(name, out var field) || field.Options.Count == 0)
				return Task.FromResult(value);
			// The first option in order whose value or caption matches wins; none matching throws
			// a position failure naming the field and value.
			var option = field.Options.FirstOrDefault(option => option.Value == value || OptionMatches(option.Caption, value))
				?? throw PositionFailure("Pole pozycji „" + name + "” nie ma wartości „" + value + "”.");
			return Task.FromResult(option.Value);
		}
	}
}
