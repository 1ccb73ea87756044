/*
 * Prepares invoices for printing and fills OpenDocument text templates with record values.
 * InvoiceDocuments.PrepareAsync runs one database query that checks the form scope and print
 * rights, optionally compares the record version, and reads the invoice. It then applies
 * configured barcode and margins, renders HTML, stores a print job and returns its metadata.
 * RecordOdtTemplate unpacks an .odt archive within size limits and replaces {name} or
 * {name:format} tokens in content.xml and styles.xml, including tokens split across text nodes. It
 * then repacks the archive with mimetype first. SelectedListPrintRequest is a request shape that
 * rejects unknown JSON properties.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Printing;

public sealed class InvoiceDocuments(DatabaseSession database, InvoicePrintService renderer, PrintJobStore jobs,
	InvoiceTemplateSettings template, IConfiguration? configuration = null)
{
	public async Task<object> PrepareAsync(string id, CancellationToken ct, FormSessionScope? expectedScope = null,
		string? expectedVersion = null, string? templateFile = null, string? templateCaption = null)
	{
		// Ids such as "0", "-3" or "abc" are refused with 400 before any database work.
		if (!long.TryParse(id, out var key) || key < 1) throw new ApiException(400, "invalid_id", "Wybierz zapisany dokument do wydruku.");
		// Appearance settings are read outside the query callback and applied to the rendered HTML
		// just before the job is stored.
		var appearance = await template.GetAsync(ct);
		return await database.QueryAsync(async (c, tx, info, token) =>
		{
			// The scope is checked before any invoice data is read, and its UserId is passed to
			// the adapter below.
			var scope = await database.RequireFormScopeAsync(c, tx, info, "04_faktury", "dk_faktury:idsprzedazowa", id, expectedScope, token);
			await database.RequireApplicationPrintAsync(c, tx, info, token);
			// When the UI supplies a loaded-row version it must still be current at handoff so a
			// concurrent edit/delete cannot print stale or deleted data.
			if (expectedVersion is not null)
			{
				var current = await FormService.ReadRecord(c, tx, info.Database, "dk_faktury", id, false, token);
				if (FormService.StoredVersion(current) != expectedVersion)
					throw new ApiException(409, "record_changed", "Dokument zmienił się od otwarcia. Wczytaj go ponownie przed wydrukiem.");
			}
			var input = await LegacyInvoiceDatabaseAdapter.ReadAsync(c, tx, info.Database, id, scope.UserId, token);
			// Without configuration, the input keeps the barcode and margins the adapter produced.
			if (configuration is not null)
				input = input with
				{
					BarcodeType = SourceHostConfiguration.Read(configuration, ["Drukowanie", "KodKreskowy", "code39"]),
					MarginTopCentimeters = Margin("PrintMTop"),
					MarginRightCentimeters = Margin("PrintMRight"),
					MarginBottomCentimeters = Margin("PrintMBottom"),
					MarginLeftCentimeters = Margin("PrintMLeft")
				};
			// A missing margin setting falls back to "0.8".
			decimal Margin(string key) => NativePrintStyle.Margin(SourceHostConfiguration.Read(configuration, ["Ustawienia", key, "0.8"]), key);
			// The template file is set only on the copy passed to the renderer.
			var render = renderer.RenderLegacy(input with { TemplateFile = templateFile }, token);
			// With proforma "1" and nrdok "FV/1" this gives "Proforma FV/1"; any other proforma
			// value, or none, gives "Faktura ".
			var caption = (input.Data.Header.GetValueOrDefault("proforma") == "1" ? "Proforma " : "Faktura ") + input.Data.Header.GetValueOrDefault("nrdok");
			if (templateCaption is not null) caption += " — " + templateCaption;
			// The HTML returned to the caller is the job's stored copy, with appearance settings
			// already applied.
			var job = jobs.Add(caption, InvoiceTemplateSettings.Apply(render.Html, appearance));
			return (object)new
			{
				printJob = job.Id, title = caption, html = job.Html,
				job.CanPrintDuplicate, template = render.Template, mode = render.Mode,
				warnings = render.Warnings, totals = render.Totals,
				templateSourceHash = render.TemplateSourceHash,
				sources = render.Sources,
				missingValuePaths = render.MissingValuePaths
			};
		}, ct);
	}
}

public static partial class RecordOdtTemplate
{
	/// <summary>
	/// 8 MiB, or 8 388 608 bytes, caps both the uploaded template and the generated document.
	/// </summary>
	public const int MaximumBytes = 8 * 1024 * 1024;
	private const string Mime = "application/vnd.oasis.opendocument.text";
	private static readonly System.Xml.Linq.XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
	/// <summary>
	/// Matches {name} or {name:format}, where the name starts with a letter or underscore and the
	/// format is 1 to 80 characters without braces, e.g. {data:dd.mm.yyyy}.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex Token = new(
		@"\{(?<name>[A-Za-z_][A-Za-z0-9_]*)(?::(?<format>[^{}]{1,80}))?\}",
		System.Text.RegularExpressions.RegexOptions.CultureInvariant);

	/// <summary>
	/// Runs every archive check in Read and discards the unpacked parts.
	/// </summary>
	public static void Validate(byte[] bytes) => Read(bytes);

	private static System.Xml.Linq.XDocument Xml(byte[] bytes)
	{
		using var stream = new MemoryStream(bytes);
		// DTDs are prohibited and no resolver is set, so external entities are never loaded.
		// Whitespace is preserved, so text node contents are kept exactly.
		using var reader = System.Xml.XmlReader.Create(stream, new()
		{
			DtdProcessing = System.Xml.DtdProcessing.Prohibit,
			XmlResolver = null,
			MaxCharactersInDocument = 32_000_000
		});
		return System.Xml.Linq.XDocument.Load(reader, System.Xml.Linq.LoadOptions.PreserveWhitespace);
	}

	public static byte[] Generate(byte[] bytes, IReadOnlyDictionary<string, string?> values, DateTime now)
	{
		var parts = Read(bytes);
		var unknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// The size budget starts at the unpacked size and grows as replacements lengthen the text.
		long expanded = parts.Values.Sum(b => (long)b.Length);
		// Only these two parts are rewritten; all other parts are repacked unchanged.
		foreach (var name in new[] { "content.xml", "styles.xml" })
		{
			if (!parts.TryGetValue(name, out var data)) continue;
			var xml = Xml(data);
			foreach (var paragraph in xml.Descendants().Where(e => e.Name == Text + "p" || e.Name == Text + "h").ToArray())
			{
				// Tokens can be split across formatting runs, so matching runs on the paragraph's
				// joined text. Each node's start offset is recorded; nodes "Nr {nr" and "dok}"
				// give text "Nr {nrdok}" and offsets [0, 6].
				var nodes = paragraph.DescendantNodes().OfType<System.Xml.Linq.XText>().ToArray();
				var text = string.Concat(nodes.Select(n => n.Value));
				var offsets = new List<int>();
				var position = 0;
				foreach (var node in nodes) { offsets.Add(position); position += node.Value.Length; }
				// Matches are processed from last to first, so editing a later token never shifts
				// the node-relative position of an earlier one.
				foreach (System.Text.RegularExpressions.Match match in Token.Matches(text).Cast<System.Text.RegularExpressions.Match>().Reverse())
				{
					var key = match.Groups["name"].Value;
					string? replacement;
					// The built-in names date and now take precedence over a record field with the
					// same name.
					if (key.Equals("date", StringComparison.OrdinalIgnoreCase))
						replacement = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
					else if (key.Equals("now", StringComparison.OrdinalIgnoreCase))
						replacement = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
					else if (!values.TryGetValue(key, out replacement))
					{
						unknown.Add(key);
						continue;
					}
					replacement = Format(replacement ?? "", match.Groups["format"].Value, key);
					// Each added character counts twice against the budget: replacing a
					// 10-character token with 110 characters adds 200, while a shorter replacement
					// adds nothing.
					expanded += Math.Max(0, replacement.Length - match.Length) * 2L;
					if (replacement.Length > 1_000_000 || expanded > 32_000_000L)
						throw Invalid("Dane rekordu przekraczają limit wielkości dokumentu.");
					// Tracing "Nr {nrdok}" with offsets [0, 6]: the match starts at 3 and ends at
					// 10. So firstNode is 0 and lastNode is 1, giving first = 3 and last = 10 - 6
					// = 4.
					var firstNode = Array.FindLastIndex(offsets.ToArray(), start => start <= match.Index);
					var lastNode = Array.FindLastIndex(offsets.ToArray(), start => start < match.Index + match.Length);
					var first = match.Index - offsets[firstNode];
					var last = match.Index + match.Length - offsets[lastNode];
					if (firstNode == lastNode)
						nodes[firstNode].Value = nodes[firstNode].Value[..first] + replacement + nodes[firstNode].Value[last..];
					else
					{
						// Across nodes, the whole replacement goes into the first node, middle
						// nodes are emptied, and the last node keeps only the text after the
						// token.
						nodes[firstNode].Value = nodes[firstNode].Value[..first] + replacement;
						for (var i = firstNode + 1; i < lastNode; i++) nodes[i].Value = "";
						nodes[lastNode].Value = nodes[lastNode].Value[last..];
					}
				}
				// Newlines in inserted values become text:line-break elements, after CRLF is
				// normalized. A value of "a\nb" becomes "a", a line break, then "b".
				foreach (var node in paragraph.DescendantNodes().OfType<System.Xml.Linq.XText>().Where(n => n.Value.Contains('\n')).ToArray())
				{
					var lines = node.Value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
					node.ReplaceWith(lines.SelectMany((line, index) => index == 0
						? new System.Xml.Linq.XNode[] { new System.Xml.Linq.XText(line) }
						: new System.Xml.Linq.XNode[] { new System.Xml.Linq.XElement(Text + "line-break"), new System.Xml.Linq.XText(line) }));
				}
			}
			using var output = new MemoryStream();
			xml.Save(output, System.Xml.Linq.SaveOptions.DisableFormatting);
			parts[name] = output.ToArray();
			// The total is checked again after each rewritten part, since the XML can grow past
			// the estimate.
			if (parts.Values.Sum(bytes => (long)bytes.Length) > 32_000_000L)
				throw Invalid("Dane rekordu przekraczają limit rozpakowanej zawartości dokumentu.");
		}
		// The message lists at most 20 unknown names.
		if (unknown.Count > 0) throw new ApiException(422, "document_template_fields",
			"Szablon używa nieznanych pól: " + string.Join(", ", unknown.Take(20)) + ". Popraw szablon lub źródło danych.");
		using var final = new MemoryStream();
		// leaveOpen keeps the stream readable after the archive is disposed, which writes the
		// central directory.
		using (var archive = new System.IO.Compression.ZipArchive(final, System.IO.Compression.ZipArchiveMode.Create, true))
		{
			// OpenDocument packages keep mimetype as the first entry and store it uncompressed.
			foreach (var pair in parts.OrderBy(pair => pair.Key == "mimetype" ? 0 : 1))
			{
				var entry = archive.CreateEntry(pair.Key, pair.Key == "mimetype" ? System.IO.Compression.CompressionLevel.NoCompression : System.IO.Compression.CompressionLevel.Optimal);
				using var stream = entry.Open();
				stream.Write(pair.Value);
			}
		}
		// The limit applies to the compressed result.
		if (final.Length > MaximumBytes) throw Invalid("Wynikowy dokument przekracza limit 8 MiB.");
		return final.ToArray();
	}

	private static string Format(string value, string format, string field)
	{
		// Tags are removed and entities decoded, so "<b>A&amp;B</b>" becomes "A&B".
		value = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(value, "<[^>]*>", "", System.Text.RegularExpressions.RegexOptions.CultureInvariant));
		// A 10-digit Unix-seconds value in these two fields is shown as a date and time in the
		// server's local time zone.
		if ((field == "termin_start" || field == "termin_koniec") && value.Length == 10 && long.TryParse(value, out var l))
			value = System.DateTimeOffset.FromUnixTimeSeconds(l).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		if (format.Length == 0) return value;
		// A format with none of the date letter pairs, such as "0.00", is ignored and the value is
		// returned unchanged.
		if (!System.Text.RegularExpressions.Regex.IsMatch(format, "yy|mm|dd|hh|nn|ss", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
			return value;
		// A date format applied to a value in none of these layouts fails with 422.
		if (!DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.ffffff", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
			throw new ApiException(422, "document_template_format", $"Nie można zastosować formatu daty pola {field}.");
		if (!System.Text.RegularExpressions.Regex.IsMatch(format, @"\A[ymdhnst:/ .\-]+\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
			throw Invalid($"Nieobsługiwany format pola {field}.");
		// mm becomes month (MM), hh becomes 24-hour HH, and nn becomes minutes (mm), so
		// "dd.mm.yyyy hh:nn" turns into "dd.MM.yyyy HH:mm". Other pairs are lowercased.
		var netFormat = System.Text.RegularExpressions.Regex.Replace(format, "yyyy|yy|mm|dd|hh|nn|ss|tt",
			m => m.Value.ToLowerInvariant() switch { "mm" => "MM", "hh" => "HH", "nn" => "mm", var x => x },
			System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		return date.ToString(netFormat, CultureInfo.GetCultureInfo("pl-PL"));
	}

	/// <summary>
	/// The parts of an OpenDocument text package by entry name. The package must be at most
	/// MaximumBytes, have the text mimetype and a content.xml, hold at most 1000 entries and unpack
	/// to at most 32 000 000 bytes; names with path escapes are refused.
	/// </summary>
	private static Dictionary<string, byte[]> Read(byte[] bytes)
	{
		if (bytes.Length is 0 or > MaximumBytes) throw Invalid("Szablon dokumentu musi mieć od 1 bajtu do 8 MiB.");
		try
		{
			// A corrupt archive raises InvalidDataException, which the catch turns into a 422.
			using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(bytes), System.IO.Compression.ZipArchiveMode.Read);
			if (archive.Entries.Count > 1000) throw Invalid("Szablon dokumentu ma zbyt wiele części.");
			var parts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
			long total = 0;
			foreach (var entry in archive.Entries)
			{
				if (entry.FullName.Length == 0 || entry.FullName.StartsWith('/') || entry.FullName.Contains('\\')
					|| entry.FullName.Split('/').Contains(".."))
					throw Invalid("Szablon dokumentu zawiera niedozwoloną ścieżkę.");
				// The declared uncompressed length is checked before the entry is read.
				total += entry.Length;
				if (entry.Length > 32_000_000 || total > 32_000_000L) throw Invalid("Rozpakowany szablon dokumentu przekracza limit.");
				using var stream = entry.Open();
				using var copy = new MemoryStream();
				stream.CopyTo(copy);
				if (!parts.TryAdd(entry.FullName, copy.ToArray())) throw Invalid("Szablon dokumentu zawiera powtórzoną część.");
			}
			// The mimetype value is trimmed, so a trailing newline is accepted.
			if (!parts.TryGetValue("mimetype", out var mime) || System.Text.Encoding.ASCII.GetString(mime).Trim() != Mime || !parts.ContainsKey("content.xml"))
				throw Invalid("Plik nie jest dokumentem OpenDocument Text (.odt).");
			return parts;
		}
		catch (InvalidDataException exception) { throw new ApiException(422, "document_template_file", "Plik szablonu nie jest poprawnym archiwum ODT.", exception); }
	}

	private static ApiException Invalid(string message) => new(422, "document_template_file", message);
}

/// <summary>
/// Deserialization fails if the JSON contains properties the record does not declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SelectedListPrintRequest(IReadOnlyList<string> Columns, IReadOnlyList<SelectedListPrintRow> Rows);
