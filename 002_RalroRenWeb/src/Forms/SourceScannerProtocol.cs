/*
 * Queues a single barcode-scan request raised by a Pascal script and hands it to a scanner viewer
 * through single-use tokens. Emit checks a calljs("scanBarcode", ...) call and stores it as JSON
 * in the context's host values, and Take reads that entry and removes it. SourceScannerCall builds
 * the command sent to the viewer and checks the value that comes back. SourceScannerStore keeps
 * bindings under random tokens until they are taken, expire after five minutes or have their
 * cancellation requested.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>A shared, non-executable command delivered to one scanner viewer.</summary>
public sealed record SourceScannerCommand(
	string Token,
	string Mode,
	string Title,
	string Message,
	string From,
	int MaximumLength,
	bool AllowLineBreaks
);

/// <summary>The result returned by exactly one scanner viewer.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceScannerReply(string Token, string? Value = null, bool Cancel = false);

internal static class SourceScannerCalls
{
	private const string Pending = "scanner:Pending";
	internal static object Emit(PascalExecutionContext context, IReadOnlyList<object?> arguments)
	{
		// A null argument becomes an empty string, and other values are converted with the
		// invariant culture.
		string Text(int index) => Convert.ToString(arguments[index] ?? "", System.Globalization.CultureInfo.InvariantCulture) ?? "";
		if (!context.SourceScannerTransport) { throw new ApiException(422, "source_scanner_context", "Wywołanie skanera wymaga aktywnego okna z obsługą odpowiedzi Pascala."); }
		// Accepts three to five arguments: the command name, mode, title, then optional message
		// and from. For example, calljs('scanBarcode','qr','Scan') leaves message and from empty.
		if (arguments.Count is < 3 or > 5 || !Text(0).Equals("scanBarcode", StringComparison.OrdinalIgnoreCase))
		{
			throw new ApiException(422, "source_calljs_adapter", "calljs wymaga adaptera wskazanego polecenia. Obsługiwane polecenie: scanBarcode(format, title, message, from).");
		}
		// Upper-casing lets 'qr' match 'QR'. The upper-cased form is what gets stored, and
		// MaximumLength compares it against "BARCODE".
		var mode = Text(1).ToUpperInvariant();
		if (mode is not ("ALL" or "BARCODE" or "AZTEC" or "QR" or "QRCODE" or "QR_CODE")) { throw new ApiException(422, "source_scanner_mode", "Nieobsługiwany rodzaj kodu skanera: " + mode + "."); }
		var call = new SourceScannerCall(mode, Text(2), arguments.Count > 3 ? Text(3) : "", arguments.Count > 4 ? Text(4) : "");
		if (call.Title.Length > 300 || call.Message.Length > 1000 || call.From.Length > 300) { throw new ApiException(422, "source_scanner_limit", "Opis wywołania skanera przekracza dozwolony rozmiar."); }
		var pending = Read(context);
		// Once a call is pending, a second calljs in the same action fails with 429 until Take
		// clears it.
		if (pending.Count != 0) { throw new ApiException(429, "source_scanner_limit", "Jedna akcja może otworzyć jeden skaner."); }
		// Because the pending list is empty here, this always stores a one-element array, which
		// Read deserializes back.
		context.HostValues[Pending] = JsonSerializer.Serialize(pending.Append(call));
		return PascalNil.Instance;
	}
	private static IReadOnlyList<SourceScannerCall> Read(PascalExecutionContext context)
		=> context.HostValues.TryGetValue(Pending, out var json)
			? JsonSerializer.Deserialize<SourceScannerCall[]>(json!) ?? []
			: [];
	internal static IReadOnlyList<SourceScannerCall> Take(PascalExecutionContext context)
	{
		var calls = Read(context);
		// Removing the entry lets a later Emit on the same context start from an empty list.
		_ = context.HostValues.Remove(Pending);
		return calls;
	}
	/// <summary>
	/// Accepts only hooks with exactly one by-value parameter whose type is string, ansistring,
	/// widestring or variant, compared case-insensitively.
	/// </summary>
	internal static bool Compatible(PascalHookSignature signature)
		=> signature.ArgumentCount == 1
			&& signature.Parameters[0] is { ByReference: false } parameter
			&& parameter.Type.ToLowerInvariant() is "string" or "ansistring" or "widestring" or "variant";
	internal static bool IsScannerFunction(string name)
		=> name.Equals("calljs", StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// A hook that makes no native calls returns false, because the count must be positive. Any
	/// native call other than calljs also makes it false.
	/// </summary>
	internal static bool IsDraftOpener(PascalPreparedScript script, string hook)
		=> script.Analysis.IsSupported && script.HookSignatures.ContainsKey(hook)
			&& script.InspectNativeCalls(new[] { hook }) is { Count: > 0 } calls
			&& calls.All(call => IsScannerFunction(call.Name));
	internal static bool FieldRoute(SourceScannerCall call) => call.From.StartsWith("field:", StringComparison.Ordinal);
	internal static void RequireCallbackRoute(SourceScannerCall call)
	{
		// Both prefix checks are ordinal, so they are case-sensitive.
		if (FieldRoute(call) || call.From.StartsWith("atgc", StringComparison.Ordinal))
		{ throw new ApiException(422, "source_scanner_route", "Wywołanie skanera wskazuje pole lub wyszukiwarkę wymagającą odrębnego powiązania."); }
	}
	internal static void RequireSameSources(IReadOnlyDictionary<string, string> expected, IReadOnlyDictionary<string, string> current)
	{
		// Equal counts plus a match for every expected key mean the two maps are identical. A key
		// missing from current reads as null and fails the match.
		if (expected.Count != current.Count || expected.Any(pair => current.GetValueOrDefault(pair.Key) != pair.Value))
		{ throw new ApiException(409, "source_scanner_changed", "Skrypt skanera zmienił się od otwarcia. Otwórz skaner ponownie."); }
	}
}

internal sealed record SourceScannerCall(string Mode, string Title, string Message, string From)
{
	/// <summary>
	/// For example, BARCODE allows 512 characters with no line breaks, while QR allows 8192 with
	/// line breaks.
	/// </summary>
	internal int MaximumLength => Mode == "BARCODE" ? 512 : 8192;
	internal bool AllowLineBreaks => Mode != "BARCODE";
	internal SourceScannerCommand Command(string token) => new(token, Mode, Title, Message, From, MaximumLength, AllowLineBreaks);
	internal string Validate(string value)
	{
		// A tab fails in every mode. A "\n" passes for QR but fails for BARCODE, and an empty
		// value always fails.
		if (value.Length == 0 || value.Length > MaximumLength || value.Any(c => char.IsControl(c) && !(AllowLineBreaks && c is '\n' or '\r')))
		{ throw new ApiException(422, "source_scanner_value", "Kod jest pusty, za długi lub zawiera niedozwolone znaki sterujące."); }
		return value;
	}
}

internal sealed class SourceScannerStore<T>(TimeProvider? time = null) where T : class
{
	private TimeProvider Clock => time ?? TimeProvider.System;
	private readonly object _gate = new();
	/// <summary>
	/// Maps each token to its binding, the cancellation it was issued with, and its expiry time.
	/// </summary>
	private readonly Dictionary<string, (T Binding, CancellationToken Cancellation, DateTimeOffset Expires)> _pending = new(StringComparer.Ordinal);
	internal string Issue(T binding, CancellationToken cancellation)
	{
		// Purging first means expired or cancelled entries do not count toward the limit of 64.
		lock (_gate) { Purge(); cancellation.ThrowIfCancellationRequested();
			if (_pending.Count >= 64) { throw new ApiException(429, "source_scanner_limit", "Zamknij poprzednie okna skanowania."); }
			// 24 random bytes give a 48-character uppercase hex token that is valid for five
			// minutes.
			var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)); _pending.Add(token, (binding, cancellation, Clock.GetUtcNow().AddMinutes(5))); return token; }
	}
	internal T Take(string? token, Func<T, bool> owner)
	{
		// If the owner check fails, the entry stays in place. Only a successful Take consumes the
		// token.
		lock (_gate) { Purge(); if (token == null || !_pending.TryGetValue(token, out var pending) || !owner(pending.Binding))
			{ throw new ApiException(409, "source_scanner_expired", "Skaner wygasł lub należy do innego okna albo użytkownika."); }
			_ = _pending.Remove(token); return pending.Binding; }
	}
	private void Purge()
	{
		// Keys are copied to an array first, so the dictionary is not modified while it is being
		// enumerated.
		foreach (var key in _pending.Where(pair => pair.Value.Expires <= Clock.GetUtcNow() || pair.Value.Cancellation.IsCancellationRequested).Select(pair => pair.Key).ToArray()) { _ = _pending.Remove(key); }
	}
}
