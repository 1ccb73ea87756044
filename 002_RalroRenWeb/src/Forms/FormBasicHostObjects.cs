/*
 * Exposes file selection and staged uploads to Pascal scripts as host objects, and queues a fiscal
 * drawer opening. SourceFileDialog stores dialog properties until Execute, which asks the injected
 * input delegate for a selection. It checks the answer, using the exists delegate for open
 * dialogs, then fills FileName and Files. SourceFileInputs keeps uploaded bytes in memory under
 * random paths bound to a session and scope for two hours, and Text decodes them by byte-order
 * mark or ANSI code page. SourceFiscalDrawer stores at most one drawer request per execution
 * context as JSON in HostValues, which Pending reads back and Reset clears.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// The save flag fixes PascalType, allows only an empty Options set and makes Execute ask for a
/// bare export name instead of existing paths.
/// </summary>
internal sealed class SourceFileDialog(Func<IReadOnlyList<object?>, string> input, Func<string, bool> exists, bool save) : IPascalHostObject
{
    /// <summary>
    /// If the owner has no InputSourceAction, Execute throws a 422. If it has no InputFileExists,
    /// every open-dialog path counts as missing, so open selections fail with a 409.
    /// </summary>
    internal SourceFileDialog(InvoiceFormPascalHost owner, bool save) : this(args => owner.InputSourceAction?.Invoke(args) ?? throw new ApiException(422, "source_file_question", "Brakuje transportu okna wyboru pliku."), path => owner.InputFileExists?.Invoke(path) == true, save) { }
    /// <summary>
    /// Set by Free; from then on Live makes every member access throw.
    /// </summary>
    private bool _freed;
    /// <summary>
    /// Option bits; 0x40 (1 &lt;&lt; MultiSelectOrdinal) is the only bit SetMember accepts.
    /// </summary>
    private int _options;
    private string _file = "", _filter = "", _title = "", _extension = "", _initial = "";
    private readonly PascalStringList _files = new();
    internal const int MultiSelectOrdinal = 6;
    /// <summary>
    /// Names the members a script may use and their Pascal types; lookups ignore case.
    /// </summary>
    internal static readonly PascalHostObjectSignature Contract = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["FileName"] = new("string", 0, 0, true, true), ["Filter"] = new("string", 0, 0, true, true), ["Title"] = new("string", 0, 0, true, true),
        ["DefaultExt"] = new("string", 0, 0, true, true), ["InitialDir"] = new("string", 0, 0, true, true), ["Files"] = new("TStringList", 0, 0, true, false),
        ["Options"] = new("variant", 0, 0, true, true), ["Execute"] = new("boolean", 0, 0, true, false, true), ["Free"] = new("void", 0, 0, false, false, true)
    });
    /// <summary>
    /// The dialog is freed in finally, so it is released even when Execute throws. A false result
    /// from Execute yields PascalNil instead of a file name.
    /// </summary>
    internal static object? Select(SourceFileDialog dialog, IReadOnlyList<object?> arguments)
    {
        try
        {
            dialog.SetMember("Title", "Wybierz plik");
            if (arguments.Count > 0) dialog.SetMember("FileName", arguments[0]);
            if (arguments.Count > 1) dialog.SetMember("Filter", arguments[1]);
            return (bool)dialog.InvokeMember("Execute", [])! ? dialog.GetMember("FileName") : PascalNil.Instance;
        }
        finally { dialog.InvokeMember("Free", []); }
    }
    public string PascalType => save ? "TSaveDialog" : "TOpenDialog";
    private void Live() { if (_freed) throw new ArgumentException("Okno wyboru pliku zostało zwolnione."); }
    /// <summary>
    /// Reading Execute as a property runs the dialog exactly as invoking it does. Options is
    /// returned as a new PascalSet built from the stored bits.
    /// </summary>
    public object? GetMember(string name) { Live(); return name.ToLowerInvariant() switch { "options" => new PascalSet(_options), "filename" => _file, "filter" => _filter, "title" => _title, "defaultext" => _extension, "initialdir" => _initial, "files" => _files, "execute" => InvokeMember("Execute", []), _ => throw new ArgumentException("Nieobsługiwana właściwość okna pliku.") }; }
    public void SetMember(string name, object? value)
    {
        // Options takes a PascalSet or a number. On an open dialog 0x40 is accepted and 0x41 is
        // rejected, and a save dialog accepts only 0.
        Live(); if (name.Equals("Options", StringComparison.OrdinalIgnoreCase)) { int bits = value is PascalSet set ? set.Bits : (int)PascalEvaluator.Number(value); if ((bits & ~0x40) != 0 || (save && bits != 0)) throw new ArgumentException("Obsługiwane jest ofAllowMultiSelect; pozostałe opcje wymagają adaptera."); _options = bits; return; } 
        // Null becomes an empty string. Every other property is capped at 4096 characters and may
        // hold no control characters.
        var text = Convert.ToString(value) ?? ""; if (text.Length > 4096 || text.Any(char.IsControl)) throw new ArgumentException("Nieprawidłowa opcja okna pliku.");
        // DefaultExt must be empty or an optional dot plus 1 to 16 ASCII letters or digits, so
        // ".csv" and "txt" pass.
        switch (name.ToLowerInvariant()) { case "filename": _file = text; break; case "filter": _filter = text; break; case "title": _title = text; break; case "defaultext": if (text.Length > 0 && !Regex.IsMatch(text, @"^\.?[A-Za-z0-9]{1,16}$")) throw new ArgumentException("Nieprawidłowe rozszerzenie pliku."); _extension = text; break; case "initialdir": _initial = text; break; default: throw new ArgumentException("Nieobsługiwana właściwość okna pliku."); }
    }
    public object? InvokeMember(string name, IReadOnlyList<object?> arguments)
    {
        // Free and Execute both take no arguments. Live runs first, so a second Free throws.
        Live(); if (arguments.Count != 0) throw new ArgumentException("Nieprawidłowe argumenty okna pliku.");
        // Freeing also frees the Files list, which the script may still hold a reference to.
        if (name.Equals("Free", StringComparison.OrdinalIgnoreCase)) { _files.InvokeMember("Free", []); _freed = true; return PascalNil.Instance; }
        if (!name.Equals("Execute", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Nieobsługiwana metoda okna pliku.");
        bool multiple = !save && (_options & 0x40) != 0;
        // The input delegate gets a prompt, the title, the current file, the filter and a kind
        // token: "varchar" for save, "files" for multi-select, "file" otherwise.
        var selected = input([save ? "Nazwa pliku eksportu" : "Wybierz pliki (do 8 MB każdy)", _title, _file, _filter, save ? "varchar" : multiple ? "files" : "file", 1M]);
        // The literal answer "#2" makes Execute return false and leaves FileName and Files
        // unchanged.
        if (selected == "#2") return false;
        string[] paths;
        // A multi-select answer must be a JSON string array; malformed JSON gives a 400. A JSON
        // null becomes an empty array, which the next check rejects.
        try { paths = !save && multiple ? System.Text.Json.JsonSerializer.Deserialize<string[]>(selected) ?? [] : [selected]; }
        catch (System.Text.Json.JsonException) { throw new ApiException(400, "source_file_selection", "Wybierz pliki ponownie."); }
        // A selection needs 1 to 32 non-empty paths that are distinct by ordinal comparison. For a
        // single-path answer this only rejects an empty string.
        if (paths.Length is < 1 or > 32 || paths.Any(string.IsNullOrEmpty) || paths.Distinct(StringComparer.Ordinal).Count() != paths.Length) throw new ApiException(400, "source_file_selection", "Wybierz od 1 do 32 plików.");
        if (save)
        {
            // A save answer must be a bare name with no separators, colon, wildcard, quote, pipe
            // or control character.
            if (string.IsNullOrWhiteSpace(selected) || selected.Any(c => char.IsControl(c) || @"/\:<>""|?*".Contains(c))) throw new ApiException(422, "source_file_name", "Podaj samą nazwę pliku eksportu.");
            // DefaultExt is added only when the name has no extension: "report" with "csv" becomes
            // "report.csv", while "report.txt" is kept.
            if (Path.GetExtension(selected) == "" && _extension.Length > 0) selected += "." + _extension.TrimStart('.');
        }
        else if (paths.Any(path => !exists(path))) throw new ApiException(409, "source_file_scope", "Wybierz pliki ponownie.");
        // Files is cleared before refilling, so it lists only the latest selection, and FileName
        // takes its first entry.
        _file = save ? selected : paths[0]; _files.InvokeMember("Clear", []);
        foreach (string path in save ? [selected] : paths) _files.InvokeMember("Add", [path]);
        return true;
    }
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw new ArgumentException("Okno pliku nie ma indeksu.");
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw new ArgumentException("Okno pliku nie ma indeksu.");
}

internal sealed class SourceFileInputs
{
    /// <summary>
    /// 8 &lt;&lt; 20 is 8 MiB per staged file.
    /// </summary>
    internal const int MaximumBytes = 8 << 20; internal const string SessionKey = "native:fileInputSession";
    private readonly object _gate = new(); private readonly Dictionary<string, Grant> _files = new(StringComparer.Ordinal);
    /// <summary>
    /// Each grant holds its own copy of the bytes together with its owning session, scope and
    /// expiry.
    /// </summary>
    private sealed record Grant(string Session, FormSessionScope Scope, byte[] Bytes, DateTimeOffset Expires);
    /// <summary>
    /// Stage checks the size and the bare name, purges expired grants, then caps the store at 64
    /// grants and 64 MiB in total. The path is "source-input/", 48 hex characters from 24 random
    /// bytes, "/" and the name, so staging the same name twice gives distinct paths. The copy
    /// expires two hours after staging.
    /// </summary>
    internal string Stage(string session, FormSessionScope scope, string name, byte[] bytes)
    {
        if (bytes.Length > MaximumBytes) throw new ApiException(413, "source_file_size", "Plik może mieć maksymalnie 8 MB.");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 150 || name is "." or ".." || name.Any(c => char.IsControl(c) || @"/\:<>""|?*".Contains(c))) throw new ApiException(400, "source_file_name", "Nieprawidłowa nazwa wybranego pliku.");
        lock (_gate) { Purge(); if (_files.Count >= 64 || _files.Values.Sum(g => (long)g.Bytes.Length) + bytes.LongLength > 64L << 20) throw new ApiException(429, "source_file_capacity", "Zamknij wcześniejsze formularze z plikami."); var path = "source-input/" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)) + "/" + name; _files.Add(path, new(session, scope, bytes.ToArray(), DateTimeOffset.UtcNow.AddHours(2))); return path; }
    }
    /// <summary>
    /// An unknown, expired or other-session path gets the same 409, and a match returns a fresh
    /// copy so callers cannot alter the stored bytes.
    /// </summary>
    internal byte[] Read(string session, FormSessionScope scope, string path) { lock (_gate) { Purge(); return _files.TryGetValue(path, out var g) && g.Scope == scope && g.Session == session ? g.Bytes.ToArray() : throw Missing(); } }
    internal bool Exists(string session, FormSessionScope scope, string path) { lock (_gate) { Purge(); return _files.TryGetValue(path, out var g) && g.Scope == scope && g.Session == session; } }
    /// <summary>
    /// Removes every grant of the session whatever its scope; expired grants of other sessions stay
    /// until the next Purge.
    /// </summary>
    internal void Release(string session) { lock (_gate) foreach (var key in _files.Where(p => p.Value.Session == session).Select(p => p.Key).ToArray()) _files.Remove(key); }
    /// <summary>
    /// Callers run this only while holding _gate, since it changes the dictionary.
    /// </summary>
    private void Purge() { foreach (var key in _files.Where(p => p.Value.Expires <= DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) _files.Remove(key); }
    private static ApiException Missing() => new(409, "source_file_scope", "Wybierz plik ponownie w tym formularzu. Ścieżki serwera nie są odczytywane.");
    /// <summary>
    /// The UTF-32 check comes first because the UTF-32 LE mark FF FE 00 00 begins with the UTF-16
    /// LE mark FF FE. Without a mark, the ANSI code page is used, and invalid bytes throw rather
    /// than being replaced.
    /// </summary>
    internal static string Text(byte[] bytes)
    {
        // Registering the provider lets GetEncoding resolve Windows code pages.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        System.Text.Encoding encoding; int skip = 0;
        if (bytes.AsSpan().StartsWith<byte>([0xFF, 0xFE, 0, 0]) || bytes.AsSpan().StartsWith<byte>([0, 0, 0xFE, 0xFF])) throw new ApiException(422, "source_file_encoding", "Pliki UTF-32 wymagają jawnej konwersji do UTF-8 lub UTF-16.");
        if (bytes.AsSpan().StartsWith<byte>([0xEF, 0xBB, 0xBF])) { encoding = new System.Text.UTF8Encoding(false, true); skip = 3; }
        else if (bytes.AsSpan().StartsWith<byte>([0xFF, 0xFE])) { encoding = new System.Text.UnicodeEncoding(false, false, true); skip = 2; }
        else if (bytes.AsSpan().StartsWith<byte>([0xFE, 0xFF])) { encoding = new System.Text.UnicodeEncoding(true, false, true); skip = 2; }
        else encoding = System.Text.Encoding.GetEncoding(Pascal.PascalNativeLocale.GetAnsiCodePage(), System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
        // The 413 for text over 500 000 characters is not a DecoderFallbackException, so it passes
        // through the catch unchanged.
        try { var text = encoding.GetString(bytes, skip, bytes.Length - skip); if (text.Length > 500000) throw new ApiException(413, "source_file_text_size", "Tekst pliku przekracza limit 500 000 znaków."); return text; }
        catch (System.Text.DecoderFallbackException error) { throw new ApiException(422, "source_file_encoding", "Niepoprawne kodowanie wybranego pliku.", error); }
    }
}

internal static class SourceFiscalDrawer
{
    private const string Key = "native:fiscalDrawer";
    /// <summary>
    /// Clears any pending request so the next action in this context may queue one again.
    /// </summary>
    internal static void Reset(PascalExecutionContext context) => context.HostValues.Remove(Key);
    internal static object? Queue(PascalExecutionContext context, Devices.DevicePreferenceValue settings, bool idleConfirmed)
    {
        // A second Queue in the same context throws until Reset runs. Settings are validated with
        // a printer required before anything is stored.
        if (context.HostValues.ContainsKey(Key)) throw new ApiException(422, "fiscal_drawer_multiple", "Jedna akcja może otworzyć szufladę tylko raz.");
        settings.Validate(requirePrinter: true);
        context.HostValues[Key] = System.Text.Json.JsonSerializer.Serialize(new Devices.FiscalDrawerRequest(Guid.NewGuid(), settings, idleConfirmed));
        return PascalNil.Instance;
    }
    /// <summary>
    /// Returns null when nothing is queued.
    /// </summary>
    internal static Devices.FiscalDrawerRequest? Pending(PascalExecutionContext context) => context.HostValues.TryGetValue(Key, out var value) ? System.Text.Json.JsonSerializer.Deserialize<Devices.FiscalDrawerRequest>(value) : null;
}
