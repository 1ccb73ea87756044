/*
 * Reads, fetches and updates contacts through the People API under fixed size, count and time
 * bounds. ReadAsync drives ReadPagesAsync, which pages through the account's connections with an
 * optional sync token. If that token has expired, ReadAsync falls back once to a full read and
 * returns a batch carrying the next sync token. GetAsync fetches one contact, and UpdateAsync
 * patches chosen fields guarded by the contact source's etag. Every request goes through Request
 * and SendAsync, every JSON body through ReadJsonAsync, and every person through ParsePerson.
 * Failures surface as ApiException with status 401, 409, 422, 429 or 502.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using RalroRen.Web.Database;

namespace RalroRen.Web.Integrations;

/// <summary>
/// Bounded People API client.
/// </summary>
internal sealed class GooglePeopleClient(HttpClient client, string endpoint = GooglePeopleClient.Endpoint)
{
	/// <summary>
	/// Default base address; request paths are appended to it directly, so any other endpoint
	/// passed in must end with a slash.
	/// </summary>
	internal const string Endpoint = "https://people.googleapis.com/v1/";
	private const string ContactSource = "READ_SOURCE_TYPE_CONTACT";
	/// <summary>
	/// Sent as personFields on every request; WritableFields is also derived from it, taking every
	/// entry except metadata.
	/// </summary>
	private const string Fields = "metadata,names,emailAddresses,phoneNumbers,addresses,urls,biographies,birthdays";
	private const int PageSize = 100;
	/// <summary>
	/// With 100 contacts per page, 50 pages can hold at most 5000 contacts, which is the same
	/// figure as ContactLimit.
	/// </summary>
	private const int PageLimit = 50;
	private const int ContactLimit = 5000;
	/// <summary>
	/// Per-response body ceiling of 512 KiB, enforced before JSON parsing.
	/// </summary>
	private const int MaxPageBytes = 524288;

	/// <summary>
	/// A single 45-second deadline covers both the incremental attempt and any fallback full read
	/// together.
	/// </summary>
	internal async Task<GooglePeopleBatch?> ReadAsync(string accessToken, string? syncToken, CancellationToken ct)
	{
		if (syncToken is not null) ValidateToken(syncToken);
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(TimeSpan.FromSeconds(45));
		try
		{
			// Prefer the incremental scope, but fail safe into a bounded full scope
			// if Google rejects the previously stored (expired/reset) sync token.
			var incremental = await ReadPagesAsync(accessToken, syncToken, deadline.Token);
			// The first call returns null only for an expired sync token. The second call passes
			// no token, so it returns a batch or throws rather than returning null.
			return incremental ?? await ReadPagesAsync(accessToken, null, deadline.Token)
				?? throw InvalidResponse();
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			// Reached only when the internal deadline fired, not the caller's token, so a timeout
			// becomes a 502 error rather than a cancellation.
			throw ProviderError("Przekroczono limit czasu odczytu Kontaktów Google.");
		}
	}

	private async Task<GooglePeopleBatch?> ReadPagesAsync(
		string accessToken,
		string? syncToken,
		CancellationToken ct
	)
	{
		var contacts = new List<GooglePerson>();
		// Collects every nextPageToken seen so far, so a server that hands back a cursor twice is
		// caught instead of looping up to PageLimit.
		var seenPages = new HashSet<string>(StringComparer.Ordinal);
		string? pageToken = null;
		for (var page = 0; page < PageLimit; page++)
		{
			// Null values such as the first page's pageToken, or syncToken on a full read, are
			// left out of the query string.
			var url = QueryHelpers.AddQueryString($"{endpoint}people/me/connections", new Dictionary<string, string?>
			{
				["personFields"] = Fields,
				["sources"] = ContactSource,
				["pageSize"] = PageSize.ToString(),
				["requestSyncToken"] = "true",
				["syncToken"] = syncToken,
				["pageToken"] = pageToken
			});
			using var request = Request(HttpMethod.Get, url, accessToken);
			using var response = await SendAsync(request, ct);
			if (!response.IsSuccessStatusCode)
			{
				// Google invalidated this sync token; the caller performs one bounded
				// full replacement read.
				if (page == 0 && syncToken is not null && await HasErrorReasonAsync(response, "EXPIRED_SYNC_TOKEN", ct))
				{
					// Only the first page of an incremental read may fall back; an expired token
					// later in the paging is treated as an ordinary HTTP error.
					return null;
				}
				throw HttpError(response.StatusCode);
			}
			using var json = await ReadJsonAsync(response, ct);
			var root = json.RootElement;
			foreach (var entry in ArrayProperty(root, "connections"))
			{
				// Checked before each add, so exactly 5000 contacts are accepted and the 5001st
				// throws.
				if (contacts.Count >= ContactLimit) throw LimitExceeded();
				contacts.Add(ParsePerson(entry));
			}
			// An empty token string counts as absent. Before a further page is requested, this
			// token must be new, and no nextSyncToken may appear on a non-final page.
			pageToken = OptionalToken(root, "nextPageToken");
			if (pageToken is null)
			{
				// The last page must carry nextSyncToken. The batch flag is true when the read ran
				// without a sync token, meaning a full read.
				var nextSyncToken = OptionalToken(root, "nextSyncToken") ?? throw InvalidResponse();
				return new GooglePeopleBatch(contacts.AsReadOnly(), nextSyncToken, syncToken is null);
			}
			// A repeated cursor or sync token before the last page signals an unsafe
			// paging loop; reject rather than silently syncing an incomplete account.
			if (!seenPages.Add(pageToken) || OptionalToken(root, "nextSyncToken") is not null) throw InvalidResponse();
		}
		// Reached only after 50 pages that each named a further page.
		throw LimitExceeded();
	}

	internal async Task<GooglePerson?> GetAsync(string accessToken, string resourceName, CancellationToken ct)
	{
		// Rejects malformed names and the caller's own profile, so only a stored contact can be
		// read.
		if (!IsResourceName(resourceName) || resourceName == "people/me") throw InvalidResponse();
		// Read the contact which will be overwritten. Requiring the same CONTACT
		// source avoids accidentally storing/updating a profile or directory person.
		var url = QueryHelpers.AddQueryString($"{endpoint}{resourceName}", new Dictionary<string, string?>
		{
			["personFields"] = Fields,
			["sources"] = ContactSource
		});
		using var request = Request(HttpMethod.Get, url, accessToken);
		using var response = await SendAsync(request, ct);
		// A missing contact yields null instead of an error.
		if (response.StatusCode == HttpStatusCode.NotFound) return null;
		if (!response.IsSuccessStatusCode) throw HttpError(response.StatusCode);
		using var json = await ReadJsonAsync(response, ct);
		return ParsePerson(json.RootElement);
	}

	internal async Task<GooglePerson> UpdateAsync(
		string accessToken,
		GooglePerson expected,
		IReadOnlyDictionary<string, JsonArray> mergedFields,
		CancellationToken ct
	)
	{
		// An update needs a live contact with both its CONTACT source id and etag, plus at least
		// one field. Only fields from WritableFields are allowed, so metadata can never be
		// overwritten from outside.
		if (expected.Deleted
			|| expected.ContactId is null
			|| expected.ETag is null
			|| !IsResourceName(expected.ResourceName)
			|| mergedFields.Count == 0
			|| mergedFields.Keys.Any(static field => !WritableFields.Contains(field)))
		{
			throw new ApiException(422, "google_people_update_scope", "Brak pełnej wersji kontaktu lub obsługiwanych pól do aktualizacji.");
		}

		var body = new JsonObject
		{
			["resourceName"] = expected.ResourceName,
			["metadata"] = new JsonObject
			{
				// Google requires the exact CONTACT source metadata echoed with the
				// selected contact's etag. Other readable sources are deliberately not
				// writable here, keeping this a one-person merge operation.
				["sources"] = new JsonArray(new JsonObject
				{
					["type"] = "CONTACT",
					["id"] = expected.ContactId,
					["etag"] = expected.ETag
				})
			}
		};
		// Cloned because a JsonNode can belong to only one parent; this leaves the caller's arrays
		// attached to their dictionary.
		foreach (var (field, value) in mergedFields) body.Add(field, value.DeepClone());
		var url = QueryHelpers.AddQueryString($"{endpoint}{expected.ResourceName}:updateContact", new Dictionary<string, string?>
		{
			["updatePersonFields"] = string.Join(",", mergedFields.Keys.Order(StringComparer.Ordinal)),
			["personFields"] = Fields,
			["sources"] = ContactSource
		});
		using var request = Request(HttpMethod.Patch, url, accessToken);
		request.Content = JsonContent.Create(body);
		using var response = await SendAsync(request, ct);
		if (!response.IsSuccessStatusCode)
		{
			// Do not automatically retry HTTP 409. The contact changed in Google
			// and the user must reconcile the remaining fields against the fresh read.
			if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed
				|| await HasErrorReasonAsync(response, "failedPrecondition", ct))
			{
				// HTTP 409, HTTP 412 or a failedPrecondition reason on a 400 or 410 response all
				// become one conflict error.
				throw new ApiException(
					409,
					"google_people_conflict",
					"Kontakt zmienił się w Google. Pobierz bieżącą wersję i rozstrzygnij zmiany.");
			}
			throw HttpError(response.StatusCode);
		}
		using var json = await ReadJsonAsync(response, ct);
		var updated = ParsePerson(json.RootElement);
		// The returned person must still be live and must carry the same contact id that was sent.
		if (updated.Deleted || updated.ContactId != expected.ContactId) throw InvalidResponse();
		return updated;
	}

	/// <summary>
	/// Validates the identity metadata and keeps a cloned copy of the whole element, so the result
	/// outlives the disposed JsonDocument.
	/// </summary>
	private static GooglePerson ParsePerson(JsonElement entry)
	{
		var resource = StringProperty(entry, "resourceName");
		if (resource is null || !IsResourceName(resource) || !entry.TryGetProperty("metadata", out var metadata)
			|| metadata.ValueKind != JsonValueKind.Object) throw InvalidResponse();
		bool deleted;
		// A missing deleted flag means a live contact; any value that is not a boolean is
		// rejected.
		if (!metadata.TryGetProperty("deleted", out var deletedValue)) deleted = false;
		else deleted = deletedValue.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => throw InvalidResponse()
		};
		// Provider history is identity metadata only; its size is validated here.
		var previous = ArrayProperty(metadata, "previousResourceNames")
			.Select(item => item.ValueKind == JsonValueKind.String && item.GetString() is { } value && IsResourceName(value)
				? value
				: throw InvalidResponse())
			.Distinct(StringComparer.Ordinal)
			.ToArray();
		// The cap applies after duplicates are removed; 129 distinct previous names are rejected.
		if (previous.Length > 128) throw InvalidResponse();
		// Metadata can enumerate all linked People API sources. Bound and inspect
		// that array, then discard it except for the explicitly selected contact.
		var sources = ArrayProperty(metadata, "sources")
			.Where(source => StringProperty(source, "type") == "CONTACT")
			.Take(2)
			.ToArray();
		// Taking two entries is enough to detect a duplicate CONTACT source. A deleted person may
		// lack one, and then its id and etag stay null.
		if (sources.Length > 1 || !deleted && sources.Length == 0) throw InvalidResponse();
		var id = sources.Length == 0 ? null : StringProperty(sources[0], "id");
		var etag = sources.Length == 0 ? null : StringProperty(sources[0], "etag");
		if (!deleted && (!ValidIdentifier(id) || !ValidIdentifier(etag))) throw InvalidResponse();
		return new GooglePerson(
			resource,
			id,
			etag,
			deleted,
			Array.AsReadOnly(previous),
			entry.Clone()
		);
	}

	/// <summary>
	/// Accepts names of 8 to 250 characters that start with the prefix and use only letters,
	/// digits, underscores or hyphens. For example, "people/c12" passes, while "people/" alone, at
	/// 7 characters, fails.
	/// </summary>
	private static bool IsResourceName(string name)
	{
		const string Prefix = "people/";
		return name.Length is > 7 and <= 250 && name.StartsWith(Prefix, StringComparison.Ordinal)
			&& name.AsSpan(Prefix.Length).IndexOfAnyExcept(
				"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-") == -1;
	}

	private static bool ValidIdentifier(string? value) =>
		value is { Length: > 0 and <= 250 } && !value.Any(char.IsControl);

	/// <summary>
	/// Returns null when the property is absent or empty and throws when it is not a string;
	/// otherwise the token is validated.
	/// </summary>
	private static string? OptionalToken(JsonElement root, string property)
	{
		if (!root.TryGetProperty(property, out var value)) return null;
		var token = value.ValueKind == JsonValueKind.String ? value.GetString() : throw InvalidResponse();
		if (token is null) throw InvalidResponse();
		if (token.Length == 0) return null;
		ValidateToken(token);
		return token;
	}

	private static void ValidateToken(string token)
	{
		if (token.Length is < 1 or > 4096 || token.Any(char.IsControl)) throw InvalidResponse();
	}

	/// <summary>
	/// Returns null for a non-object element, a missing property or a non-string value, and never
	/// throws.
	/// </summary>
	private static string? StringProperty(JsonElement element, string property) =>
		element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty(property, out var value)
			&& value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	/// <summary>
	/// A missing property yields an empty sequence and a non-array value throws. Because
	/// enumeration is lazy, it must finish while the owning JsonDocument is still alive.
	/// </summary>
	private static IEnumerable<JsonElement> ArrayProperty(JsonElement element, string property)
	{
		if (!element.TryGetProperty(property, out var value)) return Array.Empty<JsonElement>();
		return value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : throw InvalidResponse();
	}

	private static HttpRequestMessage Request(HttpMethod method, string url, string accessToken)
	{
		// A malformed access token is rejected locally as 401 before any request is sent.
		if (accessToken.Length is < 1 or > 8192 || accessToken.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
		{
			throw new ApiException(401, "google_people_grant", "Połącz ponownie Kontakty Google.");
		}
		return new HttpRequestMessage(method, url)
		{
			Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
		};
	}

	private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
	{
		// Only headers are awaited here, so the body is read later under ReadJsonAsync's byte
		// ceiling.
		try { return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
		catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
		{
			// The message asks the user to check the contact, because a write may have reached the
			// provider even though no reply came back.
			throw ProviderError("Nie otrzymano odpowiedzi z Kontaktów Google. Sprawdź stan kontaktu przed ponowieniem zapisu.");
		}
	}

	/// <summary>
	/// Adds a 15-second limit on body reading inside the caller's own deadline.
	/// </summary>
	private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
	{
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(TimeSpan.FromSeconds(15));
		try
		{
			// Buffer under an explicit byte ceiling before JsonDocument allocates.
			await response.Content.LoadIntoBufferAsync(MaxPageBytes, deadline.Token);
			// Buffering first makes an oversized body fail with an exception before JsonDocument
			// allocates anything.
			await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
			var document = await JsonDocument.ParseAsync(stream, default, deadline.Token);
			if (document.RootElement.ValueKind != JsonValueKind.Object)
			{
				// Disposed here because the caller never receives this document.
				document.Dispose();
				throw InvalidResponse();
			}
			return document;
		}
		catch (Exception ex) when ((ex is HttpRequestException or IOException or JsonException or OperationCanceledException)
			&& !ct.IsCancellationRequested)
		{
			// Size, I/O, parse and timeout failures all map to one 502 error, unless the caller
			// itself cancelled.
			throw InvalidResponse();
		}
	}

	private static async Task<bool> HasErrorReasonAsync(
		HttpResponseMessage response,
		string reason,
		CancellationToken ct
	)
	{
		// Only 400 and 410 bodies are inspected; any other status returns false without reading
		// the body.
		if (response.StatusCode is not (HttpStatusCode.BadRequest or HttpStatusCode.Gone)) return false;
		using var json = await ReadJsonAsync(response, ct);
		if (!json.RootElement.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
		{
			return false;
		}
		// The reason is matched in either the details array or the errors array of the error
		// object.
		return ArrayProperty(error, "details").Any(detail => StringProperty(detail, "reason") == reason)
			|| ArrayProperty(error, "errors").Any(detail => StringProperty(detail, "reason") == reason);
	}

	/// <summary>
	/// Holds the seven person fields from Fields, excluding metadata.
	/// </summary>
	private static readonly HashSet<string> WritableFields = new(
		Fields.Split(',').Where(static field => field != "metadata"),
		StringComparer.Ordinal);

	/// <summary>
	/// Maps 401 and 403 to a grant error, 429 to a quota error and every other status to 502.
	/// </summary>
	private static ApiException HttpError(HttpStatusCode code) => code switch
	{
		HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
			new ApiException((int)code, "google_people_grant", "Google odmówił dostępu do kontaktów. Sprawdź zgodę konta."),
		HttpStatusCode.TooManyRequests =>
			new ApiException(429, "google_people_quota", "Google ograniczył liczbę zapytań o kontakty. Spróbuj ponownie później."),
		_ => ProviderError($"Google odrzucił operację kontaktów (HTTP {(int)code}).")
	};

	private static ApiException InvalidResponse() =>
		ProviderError("Odpowiedź Kontaktów Google jest niekompletna lub nieprawidłowa.");

	/// <summary>
	/// The message repeats the ContactLimit and PageLimit values as text, so it must change
	/// together with those constants.
	/// </summary>
	private static ApiException LimitExceeded() =>
		new(422, "google_people_limit", "Odczyt przekroczył limit 5000 kontaktów lub 50 stron.");

	private static ApiException ProviderError(string message) =>
		new(502, "google_people_provider", message);
}
