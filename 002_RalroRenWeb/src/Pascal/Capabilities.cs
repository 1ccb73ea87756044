/*
 * Resolves CallFunction selectors of the form [file]%hook|args and keeps two in-memory caches of
 * Pascal sources, each evicted least-recently-used first. The text cache keys decoded file
 * contents by path and reuses an entry only while the file stamp and the module source policy
 * revision are unchanged. The parsed-unit cache keys stored syntax by path plus fragment. A unit
 * is reused only after Read has re-hashed every file it depends on, so both caches share the
 * access clock and the size limits.
 */
using System.Security.Cryptography;
using Modules = RalroRen.Web.Modules;

namespace RalroRen.Web.Pascal;

internal sealed record PascalSourceCallReference(
    string File,
    string Hook,
    string[] InlineArguments) {
    internal static PascalSourceCallReference Parse(string selector) {
        // Oversized selectors are rejected before the regex runs.
        if (selector.Length > 8_192)
            throw Failure("source_call_reference", "Referencja CallFunction przekracza obsługiwany rozmiar.");
        var parts = selector.Split('|');
        // Only the first pipe segment is matched, with a 50 ms timeout. For example
        // "[lib/u.pas]%Foo.Bar|x|y" yields the file lib/u.pas and the hook Foo.Bar.
        var match = System.Text.RegularExpressions.Regex.Match(parts[0].Trim(),
            @"\A\[(?<file>[^\]\r\n]{1,500})\]%(?<hook>[A-Za-z_][A-Za-z_0-9]*(?:\.[A-Za-z_][A-Za-z_0-9]*)?)\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
        if (!match.Success)
            throw Failure("source_call_reference", "CallFunction wymaga referencji [plik.pas]%funkcja.");
        // Both slash styles become the platform separator, so the "%modules%" check and the
        // extension test see one form.
        var file = match.Groups["file"].Value.Replace('\\', System.IO.Path.DirectorySeparatorChar)
            .Replace('/', System.IO.Path.DirectorySeparatorChar);
        // The 9 skips the "%modules%" prefix. For example "%modules%/a.mts" becomes modules/a.mts.
        if (file.StartsWith("%modules%", StringComparison.OrdinalIgnoreCase))
            file = System.IO.Path.Combine("modules", file[9..].TrimStart(System.IO.Path.DirectorySeparatorChar));
        // Wildcards and NUL are refused, and the extension must be .pas or .mts in any letter
        // case.
        if (file.IndexOfAny(['\0', '*', '?']) >= 0 ||
            System.IO.Path.GetExtension(file).ToLowerInvariant() is not ".pas" and not ".mts")
            throw Failure("source_call_reference", "CallFunction musi wskazywać plik źródłowy Pascal w skonfigurowanych modułach.");
        // A .mts reference is stored as its .pas sibling. Pipe segments after the fourth are
        // dropped, so at most three inline arguments survive.
        return new PascalSourceCallReference(System.IO.Path.ChangeExtension(file, ".pas"),
            match.Groups["hook"].Value, parts.Skip(1).Take(3).ToArray());
    }
    internal static PascalRuntimeException Failure(string code, string message, string? subject = null) =>
        new([new PascalDiagnostic(code, message, 0, 0) { Subject = subject }]);
}

internal sealed class PascalSourceMemory {
    internal object Statistics => new {
        reads = this._reads, parses = this._parses, textHits = this._textHits,
        unitHits = this._unitHits, texts = this._texts.Count, units = this._units.Count
    };
    internal void Clear() {
        _texts.Clear();
        _units.Clear();
    }
    internal Source Read(string path, HashSet<string>? checkedPaths = null) {
        // Reparse checks cover both the .pas path and its .mts companion before anything is read.
        PascalSourceLoader.CheckReparse(path, checkedPaths);
        PascalSourceLoader.CheckReparse(System.IO.Path.ChangeExtension(path, ".mts"), checkedPaths);
        var stamp = PascalSourceStamp.Read(path);
        var policy = Modules.ModuleFiles.SourcePolicyRevision;
        // A null stamp never produces a hit, so such files are re-read on every call.
        if (stamp != null && _texts.TryGetValue(path, out var cached) && cached.Stamp == stamp && cached.Policy == policy) {
            cached.Access = ++_clock;
            _textHits++;
            return cached.Source;
        }
        using var trace = Diagnostics.OperationTrace.Measure("pascal.source-file-read");
        var bytes = Modules.ModuleFiles.ReadBytes(path, 2_000_000);
        _reads++;
        try {
            using var stream = new MemoryStream(bytes, writable: false);
            // This decoder throws on invalid UTF-8, and that exception derives from
            // ArgumentException, which Unit catches. A BOM is detected and skipped.
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true), true);
            var source = new Source(reader.ReadToEnd(), Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
            // The stamp is taken again after decoding. If it or the policy revision changed
            // meanwhile, the read fails instead of caching text that may not match the stamp.
            var delayed = PascalSourceStamp.Read(path);
            if (policy != Modules.ModuleFiles.SourcePolicyRevision || (stamp != null && delayed != stamp))
                throw new IOException("Źródło zmieniło się podczas odczytu.");
            _texts[path] = new TextEntry(source, delayed, policy) { Access = ++_clock };
            Trim();
            return source;
        } finally {
            // The raw buffer is wiped whether decoding succeeds or throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
    internal ParsedProgram? Unit(string path, string fragment, HashSet<string> checkedPaths,
        out Dictionary<string, string> hashes, out long bytes) {
        // The out values start empty so that every early null return leaves them defined.
        hashes = new(StringComparer.OrdinalIgnoreCase);
        bytes = 0;
        var key = path + "\n" + fragment;
        if (!_units.TryGetValue(key, out var entry))
            return null;
        try {
            // Each dependency is re-read through Read, which usually hits the text cache. One hash
            // mismatch or read failure evicts the unit.
            if (entry.Hashes.Any(pair => Read(pair.Key, checkedPaths).Hash != pair.Value)) {
                _units.Remove(key);
                return null;
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or CryptographicException) {
            _units.Remove(key);
            return null;
        }
        entry.Access = ++_clock;
        _unitHits++;
        hashes = new(entry.Hashes, StringComparer.OrdinalIgnoreCase);
        bytes = entry.Bytes;
        // The program is rebuilt from the stored disk form on each hit.
        return PascalDiskSyntax.RestoreUnit(entry.Unit);
    }
    internal void RememberUnit(string path, string fragment, ParsedProgram program,
        Dictionary<string, string> hashes, long bytes) {
        // Every parse is counted, but only programs without diagnostics are cached.
        _parses++;
        if (program.Diagnostics.Count == 0)
            _units[path + "\n" + fragment] = new UnitEntry(PascalDiskSyntax.SaveUnit(program),
                new Dictionary<string, string>(hashes, StringComparer.OrdinalIgnoreCase), bytes) { Access = ++_clock };
        Trim();
    }

    private void Trim() {
        // Text size is estimated at two bytes per character. The entry with the lowest access tick
        // is evicted until both the count and the size limits hold.
        while (_texts.Count > 2_048 || _texts.Values.Sum(x => 2L * x.Source.Text.Length) > 64_000_000)
            _texts.Remove(_texts.MinBy(x => x.Value.Access).Key);
        while (_units.Count > 2_048 || _units.Values.Sum(x => x.Bytes) > 32_000_000)
            _units.Remove(_units.MinBy(x => x.Value.Access).Key);
    }
    internal sealed record Source(string Text, string Hash, long Bytes);
    private sealed record TextEntry(Source Source, PascalSourceStamp Stamp, long Policy) {
        internal long Access;
    }
    private sealed record UnitEntry(PascalDiskUnit Unit, Dictionary<string, string> Hashes, long Bytes) {
        internal long Access;
    }
    private readonly Dictionary<string, TextEntry> _texts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UnitEntry> _units = new(StringComparer.OrdinalIgnoreCase);
    private long _clock, _reads, _parses, _textHits, _unitHits;
}

internal sealed record GlobalBinding(ParsedProgram Unit, Variable Variable) {
    internal string Key => Unit.UnitName + "." + this.Variable.Identifier;
}
