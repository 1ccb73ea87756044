/*
 * Guards the external side effects of one source-rule operation so that a repeated run replays
 * them instead of performing them again. It also stores image fields. SourceHttpEffects keeps
 * ordered, position-indexed logs of clock reads and external calls. A repeated run must request
 * the same kinds and fingerprints in the same order, and it gets back the stored values or tasks.
 * SourceImageDimensions shrinks JPEGs stored in fields whose XML sets a storage size.
 * SourceImageImport is a per-import state machine: BeforeInsert approves one typed INSERT,
 * Inserted records its id, InsertFile writes one selected file into that row under a single-use
 * Permit, and Complete checks that every created row got an image.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Each log is guarded by a lock on itself, so concurrent callers of one instance see a single
/// order of positions.
/// </summary>
internal sealed class SourceHttpEffects
{
    /// <summary>
    /// Maps a form name, ignoring case, to the fingerprint accepted the first time that form was
    /// seen.
    /// </summary>
    private readonly Dictionary<string, string> _recordPluginSources = new(StringComparer.OrdinalIgnoreCase);
    internal SourceReceivedFiles ReceivedFiles { get; } = new();
    /// <summary>
    /// The first call for a form pins its fingerprint, and later calls must pass the same one or
    /// get a 409. At most 32 distinct forms are accepted, and the 33rd gets a 422.
    /// </summary>
    internal void RequireRecordPluginSource(string form, string fingerprint)
    {
        lock (_recordPluginSources)
        {
            if (_recordPluginSources.TryGetValue(form, out var approved))
            {
                if (approved != fingerprint) throw new ApiException(409, "record_plugin_source_changed", "Zmieniono wtyczkę zapisu po rozpoczęciu operacji. Wybierz Zapisz ponownie.");
                return;
            }
            if (_recordPluginSources.Count >= 32) throw new ApiException(422, "record_plugin_source_limit", "Przekroczono limit zestawów wtyczek jednej operacji zapisu.");
            _recordPluginSources.Add(form, fingerprint);
        }
    }
    /// <summary>
    /// Clock reads in call order, where index n is the value returned to the n-th read of any run.
    /// </summary>
    private readonly List<DateTime> _clock = [];
    internal DateTime Now(PascalExecutionContext context)
    {
        // The context counter advances before the lock, even when the call then throws. A run at
        // position 3, after four reads were logged, gets the stored fourth value rather than the
        // current time.
        var position = context.SourceClockPosition++;
        lock (_clock)
        {
            if (position < _clock.Count) return _clock[position];
            // Only the next unused position may append. A gap beyond Count fails, and so does the
            // 16384th read.
            if (position != _clock.Count || position >= 16384) throw new ApiException(422, "source_clock_limit", "Przekroczono limit odczytów daty jednej operacji źródłowej.");
            var value = context.LocalNow();
            _clock.Add(value);
            return value;
        }
    }
    /// <summary>
    /// Indexed by position, this holds the started tasks, so a replay awaits the same task instead
    /// of calling again.
    /// </summary>
    private readonly List<Entry> _calls = [];
    /// <summary>
    /// Marks positions whose reply size is already in _characters, so awaiting a replayed task adds
    /// nothing.
    /// </summary>
    private readonly HashSet<int> _counted = [];
    private int _characters;
    internal async Task<SourceHttpClient.Reply> Send(SourceHttpClient client, SourceHttpClient.Call call, int position, CancellationToken ct)
    {
        // Plain HTTP calls share the log and limits with the other kinds under the kind "http".
        var result = await SendExternal("http", call.Fingerprint, position, () => client.Send(call, ct), ct);
        return result;
    }
    internal async Task<SourceHttpClient.Reply> SendExternal(string kind, string fingerprint, int position, Func<Task<SourceHttpClient.Reply>> send, CancellationToken ct)
    {
        Task<SourceHttpClient.Reply> operation;
        lock (_calls)
        {
            // A logged position is a replay, and its kind and fingerprint must match. The stored
            // task is reused, so the effect is not repeated and the earlier reply, or fault, comes
            // back.
            if (position < _calls.Count)
            {
                if (_calls[position].Kind != kind || _calls[position].Fingerprint != fingerprint) throw new ApiException(409, kind == "serial-generation" ? "serial_generation_replay_changed" : kind == "attachment-delete" ? "attachment_delete_replay_changed" : kind == "attachment-copy" ? "attachment_copy_replay_changed" : kind == "ftp" ? "source_ftp_replay_changed" : "source_http_replay_changed",
                        kind == "serial-generation" ? "Wywołanie GenSerial zmieniło się po pytaniu. Nie wygenerowano innego numeru." : "Przebieg akcji zewnętrznej zmienił się po pytaniu. Nie ponowiono wysyłki."); operation = _calls[position].Result;
            }
            else
            {
                // A new call must take exactly the next position. The limits are 4096 entries
                // overall, 64 for kinds counted by IsHttp, and a reply budget not yet reached. The
                // error code and message depend on the kind.
                if (position != _calls.Count || position >= 4096 || IsHttp(kind) && _calls.Count(entry => IsHttp(entry.Kind)) >= 64 || _characters >= 8_000_000) throw new ApiException(422, kind == "serial-generation" ? "serial_generation_action_limit" : kind == "attachment-delete" ? "attachment_delete_action_limit" : kind == "attachment-copy" ? "attachment_copy_action_limit" : kind == "ftp" ? "source_ftp_action_limit" : "source_http_action_limit",
                        kind == "serial-generation" ? "Przekroczono limit 4096 wywołań GenSerial jednej akcji."
                        : kind == "attachment-delete" ? "Przekroczono limit lokalnych operacji załączników jednej akcji."
                        : kind == "attachment-copy" ? "Przekroczono limit kopii załączników jednej akcji."
                        : kind == "ftp" ? "SendToFTP: jedna akcja przekracza limit 4096 transferów lub budżet pamięci odpowiedzi. Podziel synchronizację na mniejsze partie."
                        : "Przekroczono limit operacji lub odpowiedzi HTTP jednej akcji.");
                // send starts inside the lock, so the task is logged before another caller can
                // claim this position. Only the await happens outside the lock.
                operation = send();
                _calls.Add(new Entry(kind, fingerprint, operation));
            }
        }
        // WaitAsync lets this caller stop on cancellation without ending the shared task, which
        // later replays can still await.
        var reply = await operation.WaitAsync(ct);
        lock (_calls)
        {
            // Size is text length plus received bytes, counted once per position. Example: replies
            // of 5,000,000 and 3,500,000 raise the total to 8,500,000, so the second waiter
            // throws. After that, every later await in this instance throws here, and new calls
            // are refused before sending.
            if (_counted.Add(position)) _characters += reply.Text.Length + (reply.ReceivedBytes?.Length ?? 0);
            if (_characters > 8_000_000) throw new ApiException(422, "source_http_action_limit", "Odpowiedzi HTTP jednej akcji przekraczają limit 8 MB.");
        }
        return reply;
    }
    /// <summary>
    /// These four kinds share the 64-call limit. Other kinds count only toward the 4096 entries.
    /// </summary>
    private static bool IsHttp(string kind) => kind is "http" or "ask-ai" or "driver-license" or "ksef-read";
    private sealed record Entry(string Kind, string Fingerprint, Task<SourceHttpClient.Reply> Result);
}

internal static partial class SourceImageDimensions
{
    /// <summary>
    /// Upper bound on width times height, applied to both the source image and the computed target.
    /// </summary>
    internal const long MaximumPixels = 40_000_000;
    /// <summary>
    /// A configured size outside 1..10000, or a null one, falls back to the defaults in Target.
    /// </summary>
    private static int? Dimension(int? value) => value is > 0 and <= 10_000 ? value : null;
    internal static (int Width, int Height) Target(int width, int height, int? configuredWidth, int? configuredHeight)
    {
        if (width <= 0 || height <= 0 || (long)width * height > MaximumPixels) throw new ArgumentOutOfRangeException(nameof(width));
        var maxWidth = Dimension(configuredWidth) ?? 220;
        var maxHeight = Dimension(configuredHeight) ?? 100;
        // Images within both limits are returned unchanged, so Target never enlarges.
        if (width <= maxWidth && height <= maxHeight) return (width, height);
        // The side that needs the smaller ratio decides the scale. For example, 400x800 with the 220x100 defaults gives
        // ratio 100/800 = 0.125, so the result is 50x100.
        var ratio = Math.Min((double)maxWidth / width, (double)maxHeight / height);
        // Each side is rounded and kept at least 1. With the 220x100 defaults, a 10000x1 image
        // gives ratio 0.022 and a result of 220x1.
        var result = (Math.Max(1, (int)Math.Round(width * ratio)), Math.Max(1, (int)Math.Round(height * ratio)));
        if ((long)result.Item1 * result.Item2 > MaximumPixels) throw new ArgumentOutOfRangeException(nameof(width));
        return result;
    }
    /// <summary>
    /// A field is resized only when its XML sets a storage size (img_width or img_height).
    /// </summary>
    internal static bool Configured(FormField field) =>
        field.ImageStorageWidth is not null || field.ImageStorageHeight is not null;
    /// <summary>
    /// Returns the original array when there is nothing to change: empty input, no storage size, or
    /// a JPEG already within target. Otherwise the image is redrawn on a white 24-bit canvas with
    /// high-quality scaling and saved as JPEG at quality 75.
    /// </summary>
    internal static byte[] Normalize(FormField field, byte[] bytes)
    {
        if (bytes.Length == 0 || !Configured(field)) return bytes;
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) throw Invalid(field, "Zmiana rozmiaru obrazu wymaga Windows.");
        // Only JPEG content up to 1,000,000 bytes is accepted, checked by sniffing the bytes
        // before any decoding.
        if (bytes.Length > 1_000_000 || SourceBinaryFields.ImageMime(bytes) != "image/jpeg") throw Invalid(field, "Wybierz prawidłowy JPEG do 1 MB.");
        try
        {
            using var input = new MemoryStream(bytes, false);
            using var source = System.Drawing.Image.FromStream(input, useEmbeddedColorManagement: true, validateImageData: true);
            var (targetWidth, targetHeight) = Target(source.Width, source.Height, field.ImageStorageWidth, field.ImageStorageHeight);
            if ((targetWidth, targetHeight) == (source.Width, source.Height)) return bytes;
            using var bitmap = new System.Drawing.Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, 0, 0, targetWidth, targetHeight);
            }
            using var output = new MemoryStream();
            var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(stored => stored.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) ?? throw Invalid(field, "Brak kodera JPEG. Poprzednie dane zachowano.");
            using var encoderParameters = new System.Drawing.Imaging.EncoderParameters(1) { Param = { [0] = new(System.Drawing.Imaging.Encoder.Quality, 75L) } };
            bitmap.Save(output, encoder, encoderParameters);
            // The 1,000,000-byte limit applies to the re-encoded result as well as to the input.
            if (output.Length > 1_000_000) throw Invalid(field, "Wynikowy JPEG przekracza 1 MB. Poprzednie dane zachowano.");
            return output.ToArray();
        }
        catch (Exception exception) when (exception is ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            // ArgumentOutOfRangeException from Target is an ArgumentException, so the
            // 40-million-pixel checks end here too. GDI+ decode and save failures, which surface
            // as ExternalException, also end here.
            throw Invalid(field, "Nie można przetworzyć obrazu lub przekracza on limit 40 mln pikseli. Poprzednie dane zachowano.");
        }
    }
    /// <summary>
    /// The message is carried twice: as text with the field caption, and under the field name in
    /// FieldErrors.
    /// </summary>
    private static ApiException Invalid(FormField field, string message) => new(422, "binary_image_dimensions", message + " Pole: " + field.Caption)
    {
        FieldErrors = new Dictionary<string, string>(StringComparer.Ordinal) { [field.Name] = message },
    };
}

/// <summary>
/// One instance serves one import. files holds the selectable file names and read loads one of
/// them. beforeInsert runs before each approved INSERT, and completed runs after each image write.
/// </summary>
internal sealed class SourceImageImport(XmlForm form, string actor, Func<DateTime> now, IReadOnlySet<string> files, Func<string, byte[]> read, Action beforeInsert, Action<long> completed)
{
    /// <summary>
    /// Holds the statement currently allowed to run. It is set only by Permit and cleared by the
    /// scope's Dispose.
    /// </summary>
    private string? _permittedSql;
    /// <summary>
    /// Holds the one statement approved by BeforeInsert or InsertFile and not yet turned into a
    /// permit.
    /// </summary>
    private string? _approvedSql;
    private readonly HashSet<long> _created = [];
    private readonly HashSet<long> _completed = [];
    private readonly HashSet<string> _usedFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Set to 1 between an approved INSERT and its Inserted call.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Image fields are persisted, editable, enabled fields other than the system columns. They are
    /// either a binary column with the image editor or a text column with the b64image editor.
    /// </summary>
    private static bool ImageField(FormField field) => field.Name is not ("id" or "row_status" or "add_id_users" or "add_time") && field.Persist && !field.ReadOnly && field.Rules.Enabled && (
        field.Editor == "image" && SourceBinaryFields.Blob(field.Type)
        || field.Editor == "b64image" && field.Type is "varchar" or "text" or "mediumtext" or "longtext"
    );
    /// <summary>
    /// Exact string equality: only the statement currently permitted may run.
    /// </summary>
    internal bool AllowsWrite(string sql) => _permittedSql == sql;
    internal IDisposable Permit(string sql)
    {
        // A permit needs an approval for the same SQL and no permit already open. The approval is
        // consumed, so each approval allows one Permit.
        if (_permittedSql != null || _approvedSql != sql) throw Invalid("Zapis wymaga pojedynczej zatwierdzonej operacji importu.");
        _approvedSql = null;
        _permittedSql = sql;
        return new StatementScope(this);
    }
    internal void BeforeInsert(string table, string primaryKey, string sql, IReadOnlyDictionary<string, object> values, IReadOnlyDictionary<string, string> editors)
    {
        // Each call may create one record, with no more records in total than selected files.
        // Between 1 and 32 files are allowed, and the id must be left to the database.
        if (!SourceRecordForms.Supports(form) || files.Count is < 1 or > 32 || !form.Fields.Any(ImageField) || table != form.Table || primaryKey != "id" || values.ContainsKey("id") || _pending != 0 || _created.Count >= files.Count) throw Invalid("Import może tworzyć tylko nowe rekordy bieżącej tabeli z polem obrazu XML, po jednym na wybrany plik.");
        // The SQL must match this shape exactly, with @v0..@vN-1 in the order of values.Keys. For
        // columns a and b it reads INSERT INTO t (a,b) VALUES (@v0,@v1), with names formatted by
        // PascalDatabaseHost.Identifier.
        var expected = "INSERT INTO " + PascalDatabaseHost.Identifier(table) + " (" + string.Join(',', values.Keys.Select(PascalDatabaseHost.Identifier)) + ") VALUES (" + string.Join(',', Enumerable.Range(0, values.Count).Select(i => "@v" + i.ToString())) + ")";
        if (sql != expected) throw Invalid("Import wymaga typowanego zapisu pól, bez dowolnego SQL.");
        foreach (var pair in values)
        {
            // System columns skip the field checks only with expected values: the acting user with
            // the add_idusers editor, a time within 5 seconds of now with the add_time editor, or
            // status 0.
            var owner = pair.Key == "add_id_users" && editors.GetValueOrDefault(pair.Key) == "add_idusers" && Convert.ToString(pair.Value, CultureInfo.InvariantCulture) == actor || pair.Key == "add_time" && editors.GetValueOrDefault(pair.Key) == "add_time" && CurrentTime(pair.Value) || pair.Key == "row_status" && Convert.ToString(pair.Value, CultureInfo.InvariantCulture) == "0";
            if (owner) continue;
            var field = form.Fields.SingleOrDefault(field => field.Name == pair.Key && field.Persist);
            // Every other value must belong to an exposed, editable, enabled, non-binary,
            // non-image XML field. The value is then passed to SourceFieldRules.Storage.
            if (field == null || field.ReadOnly || !field.Rules.Enabled || ImageField(field) || !SourcePrivateFields.Expose(form, pair.Key) || SourceBinaryFields.Blob(field.Type)) throw Invalid("Import wskazuje niedostępne pole XML: " + pair.Key);
            SourceFieldRules.Storage(field, Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? "");
        }
        // Required non-image fields must be present with non-blank text. Image fields are filled
        // later by InsertFile.
        foreach (var field in form.Fields.Where(field => field.Persist && field.Required && !ImageField(field) && !field.ReadOnly)) if (!values.TryGetValue(field.Name, out var value) || string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture))) throw Invalid("Import nie wypełnia wymaganego pola XML: " + field.Caption);
        // beforeInsert runs before any state changes, so if it throws, nothing is approved.
        beforeInsert();
        _pending = 1;
        _approvedSql = sql;
    }
    private bool CurrentTime(object value)
    {
        // Non-DateTime values are parsed as Unix seconds. Both forms allow 5 seconds of drift
        // either way.
        if (value is not DateTime stored) return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var unix) && Math.Abs(unix - new DateTimeOffset(now()).ToUnixTimeSeconds()) <= 5;
        return Math.Abs((stored - now()).TotalSeconds) <= 5;
    }
    internal void Inserted(string table, long id)
    {
        // Accepts only the id from the pending INSERT, and each id only once.
        if (table != form.Table || id <= 0 || _pending != 1 || !_created.Add(id)) throw Invalid("Brak nowego rekordu bieżącego importu.");
        _pending = 0;
    }
    internal bool InsertFile(PascalDatabaseHost database, IReadOnlyList<object> arguments)
    {
        // The arguments are table, column, file name, a row condition, the literal image, and a
        // maximum side of 1 to 4096. The row must come from this import and have no image yet, and
        // each file may be used once.
        if (arguments.Count != 6) throw Invalid("Import obrazu wymaga sześciu argumentów InsertFile.");
        string Text(int i) => Convert.ToString(arguments[i], CultureInfo.InvariantCulture) ?? "";
        var table = Text(0);
        var column = Text(1);
        var file = Text(2);
        // The condition allows only id=N, spaces around its parts, and a positive id without
        // leading zeros, such as " id = 42 ".
        var row = System.Text.RegularExpressions.Regex.Match(Text(3), @"\A\s*id\s*=\s*(?<id>[1-9][0-9]*)\s*\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var field = form.Fields.SingleOrDefault(field => field.Name == column);
        if (table != form.Table || !row.Success || !long.TryParse(row.Groups["id"].Value, out var rowId) || !_created.Contains(rowId) || _completed.Contains(rowId) || !files.Contains(file) || _usedFiles.Contains(file) || field == null || !ImageField(field) || Text(4) != "image" || !int.TryParse(Text(5), NumberStyles.None, CultureInfo.InvariantCulture, out var maximum) || maximum is < 1 or > 4096) throw Invalid("InsertFile wymaga wybranego obrazu, pola XML i nowego rekordu utworzonego w tym imporcie.");
        var bytes = read(file);
        var columns = database.Columns(table);
        // The storage form follows the physical column, which must agree with the XML type on
        // being binary.
        if (!columns.TryGetValue(column, out var physical) || SourceBinaryFields.Blob(physical) != SourceBinaryFields.Blob(field.Type)) throw Invalid("Typ fizycznego pola obrazu różni się od XML; potrzebna osobna migracja: " + column);
        var encoded = Encode(bytes, maximum, SourceBinaryFields.Blob(physical));
        // Binary columns get resized JPEG bytes. Text columns get the original bytes encoded as
        // Base64.
        object value = SourceBinaryFields.Blob(physical) ? encoded : Convert.ToBase64String(encoded);
        // Text columns also set row_status to 1 when the table has that column.
        var rowStatus = !SourceBinaryFields.Blob(physical) && columns.ContainsKey("row_status") ? ",`row_status`=1" : "";
        var sql = "UPDATE " + PascalDatabaseHost.Identifier(table) + " SET " + PascalDatabaseHost.Identifier(column) + "=@image" + rowStatus + " WHERE id=" + rowId.ToString(CultureInfo.InvariantCulture);
        // Approving and then permitting the same SQL makes this UPDATE the only write allowed
        // during WriteParameters. The scope closes the permit afterwards.
        _approvedSql = sql;
        using (Permit(sql)) database.WriteParameters(sql, [("@image", value)]);
        // Completion is recorded only after the write returns, so a throw leaves the row without
        // an image and Complete rejects it.
        _completed.Add(rowId);
        _usedFiles.Add(file);
        completed(rowId);
        return true;
    }
    internal void Complete()
    {
        // Passes only with no open approval or permit, no pending INSERT, and an image written for
        // every created row.
        if (_approvedSql != null || _permittedSql != null || _pending != 0 || !_created.SetEquals(_completed)) throw Invalid("Nie wszystkie nowe rekordy otrzymały obraz. Cały import wycofano.");
    }
    /// <summary>
    /// Size, type and pixel count are checked for every import, but only when resize is set is the
    /// image redrawn.
    /// </summary>
    internal static byte[] Encode(byte[] bytes, int maximum, bool resize)
    {
        if (bytes.Length is > 8 * 1024 * 1024 or 0 || SourceBinaryFields.ImageMime(bytes) is not ("image/jpeg" or "image/png" or "image/gif" or "image/bmp")) throw Invalid("Wybierz obraz JPEG, PNG, GIF lub BMP do 8 MB.");
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) throw Invalid("Konwersja obrazu starego hosta wymaga Windows.");
        using var input = new MemoryStream(bytes, false);
        try
        {
            using var image = System.Drawing.Image.FromStream(input, useEmbeddedColorManagement: true, validateImageData: true);
            if (image.Width <= 0 || image.Height <= 0 || (long)image.Width * image.Height > 40_000_000) throw Invalid("Obraz przekracza limit 40 mln pikseli.");
            if (!resize) return bytes;
            // The longer side becomes maximum and the other side keeps the aspect ratio, which may
            // also enlarge. With maximum 200, 1000x500 gives scale 0.2 and 200x100, and 100x50
            // gives 200x100.
            var scale = (double)maximum / Math.Max(image.Width, image.Height);
            using var bitmap = new System.Drawing.Bitmap(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
            }
            using var output = new MemoryStream();
            // Saved with the default JPEG encoder settings, without the explicit quality used by
            // SourceImageDimensions.
            bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
            if (output.Length > 8 * 1024 * 1024) throw Invalid("Wynikowy obraz przekracza 8 MB.");
            return output.ToArray();
        }
        catch (ArgumentException exception)
        {
            // Only ArgumentException from decoding or drawing is mapped here, and it keeps the
            // inner exception.
            throw new ApiException(422, "source_image_import", "Nie można odczytać obrazu. Cały import wycofano.", exception);
        }
    }
    private static ApiException Invalid(string text) => new(422, "source_image_import", text);
    private sealed class StatementScope(SourceImageImport owner) : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Clears the permit on the first call only, and later calls do nothing.
        /// </summary>
        public void Dispose() { if (!_disposed) { _disposed = true; owner._permittedSql = null; } }
    }
}
