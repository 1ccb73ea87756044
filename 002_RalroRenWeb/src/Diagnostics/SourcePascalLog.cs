/*
 * Serializes a message with the context's local time and the calling script position into one JSON
 * line, then appends it to a per-day file under logs/pascal beside the local settings file. The
 * size check and the write share one process-wide lock, so concurrent callers cannot together push
 * a file past the daily cap. Write failures surface as 422 API errors.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalroRen.Web.Diagnostics;

/// <summary>Appends one self-delimiting JSON record per call to a daily,
/// size-bounded log file, so an unbounded stream of writes cannot exhaust the disk.
/// The record carries the source position of the calling script line.</summary>
internal static class SourcePascalLog
{
	/// <summary>
	/// Counts UTF-16 characters, not bytes, and is checked before serializing.
	/// </summary>
	private const int MaximumMessage = 64 * 1024;
	/// <summary>
	/// A record that would cross the cap is rejected whole; e.g. a 4,194,000-byte file plus a
	/// 500-byte record gives 4,194,500 &gt; 4,194,304, so it is refused.
	/// </summary>
	private const long MaximumDayBytes = 4 * 1024 * 1024;
	private static readonly object Gate = new();
	private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	internal static string Append(Microsoft.Extensions.Configuration.IConfiguration configuration, Pascal.PascalExecutionContext context, string message, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		if (message.Length > MaximumMessage) throw new Database.ApiException(422, "pascal_log_message_limit", "Wpis dziennika Pascal przekracza limit 65 536 znaków.");
		var created = context.LocalNow();
		var site = context.ActiveHostCallSite;
		// With no active call site, unit, routine, line and column serialize as null.
		var record = JsonSerializer.Serialize(new { at = created.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), unit = site?.UnitName, routine = site?.Routine, line = site?.Line, column = site?.Column, message }, Json);
		var bytes = Encoding.UTF8.GetBytes(record + "\n");
		try
		{
			var settingsPath = configuration?["LocalSettingsPath"] ?? ProductIdentity.LocalPath("local-preferences.json");
			var directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath))!, "logs", "pascal");
			// The day in the file name comes from the context's clock, so rollover follows it.
			var path = Path.Combine(directory, "pascal-" + created.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
			lock (Gate)
			{
				// Checked again because waiting for the lock can take time.
				ct.ThrowIfCancellationRequested();
				Directory.CreateDirectory(directory);
				using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
				// The exception filter does not match ApiException, so this error keeps its own
				// code.
				if (stream.Length + bytes.Length > MaximumDayBytes) throw new Database.ApiException(422, "pascal_log_day_limit", "Dziennik Pascal osiągnął limit 4 MB w bieżącym dniu.");
				stream.Write(bytes);
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
		{
			throw new Database.ApiException(422, "pascal_log_write", "Nie udało się zapisać wpisu w lokalnym dzienniku Pascal.");
		}
		return "";
	}
}
