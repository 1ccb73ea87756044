/*
 * Keeps generated export files as base64 entries in the execution context's HostValues, so Pascal
 * scripts can check, read, delete, save and open them by path without touching the disk. Each
 * export uses a group of keys "export:<guid>:" followed by Path, Data, Name, Charset, Deleted or
 * Open. Stage creates or rewrites such a group, and Exists, Read, Deleted, Delete, Charset and
 * Open find it by comparing normalized paths. Paths known to SourceReceivedFiles go to that view
 * instead. SourceThreadRequest separately checks and copies the parameters that StartThread reads
 * from a TStringList.
 */
using System.Globalization;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Text files received from sourceFile[N] controls and generated downloads retain native TFileStream
/// semantics while the actual filesystem operations stay inside declared host capabilities.
/// </summary>
internal static class SourceTextExports
{
    internal static bool Exists(PascalExecutionContext context, string path)
    {
        // Received files are checked first, so a path present in both stores resolves to the
        // received file and skips the export permission check.
        if (SourceReceivedFiles.Known(context, path))
            return SourceReceivedFiles.View(context).Exists(context, path);
        var normalized = path.Replace('\\', '/');
        // Backslashes become slashes and the comparison ignores case, so "Out\A.txt" matches a
        // stored "out/a.txt"; if several groups match, the last one enumerated wins. With no
        // match, LastOrDefault returns a default pair whose Key is null.
        var pair = context.HostValues.LastOrDefault(pair => pair.Key.StartsWith("export:", StringComparison.Ordinal)
            && pair.Key.EndsWith(":Path", StringComparison.Ordinal)
            && pair.Value.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (pair.Key is null) return false;
        if (!PascalPermissionScope.Check(context, PascalPermissionScope.Export,
                context.TableName, "0"))
            throw new ApiException(403, "application_export_forbidden",
                "Bieżące konto nie ma prawa eksportu danych.");
        // Slicing off the trailing "Path" leaves the group prefix, e.g. "export:abc:Path" becomes
        // "export:abc:". A deleted group keeps its Path but loses Data, so it reports false here.
        return context.HostValues.ContainsKey(pair.Key[..^4] + "Data");
    }

    internal static byte[]? Read(PascalExecutionContext context, string path)
    {
        if (SourceReceivedFiles.Known(context, path))
            return SourceReceivedFiles.View(context).Read(context, path);
        var normalized = path.Replace('\\', '/');
        var pair = context.HostValues.LastOrDefault(pair => pair.Key.StartsWith("export:", StringComparison.Ordinal)
            && pair.Key.EndsWith(":Path", StringComparison.Ordinal)
            && pair.Value.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (pair.Key is null) return null;
        if (!PascalPermissionScope.Check(context, PascalPermissionScope.Export,
                context.TableName, "0"))
            throw new ApiException(403, "application_export_forbidden",
                "Bieżące konto nie ma prawa eksportu danych.");
        // The Deleted flag takes precedence over a missing Data entry, so reading a file deleted
        // in the same run raises a conflict instead of returning null.
        if (context.HostValues.GetValueOrDefault(pair.Key[..^4] + "Deleted") == "true")
            throw new ApiException(409, "source_file_missing",
                "Plik został usunięty w bieżącej operacji.");
        // A group with a Path but no Data reads as null, the same result as an unknown path.
        if (!context.HostValues.TryGetValue(pair.Key[..^4] + "Data", out var encoded)) return null;
        // Data always holds base64 written by Stage, so this reverses that encoding.
        return Convert.FromBase64String(encoded);
    }

    /// <summary>
    /// Unlike Exists, this checks no permissions and is also true for deleted exports, because
    /// Delete keeps the Path key.
    /// </summary>
    internal static bool Known(PascalExecutionContext context, string path)
    {
        return SourceReceivedFiles.Known(context, path) || Prefix(context, path) is not null;
    }

    internal static bool Deleted(PascalExecutionContext context, string path)
    {
        if (SourceReceivedFiles.Known(context, path))
            return !SourceReceivedFiles.View(context).Exists(context, path);
        var prefix = Prefix(context, path);
        if (prefix is null) return false;
        if (!PascalPermissionScope.Check(context, PascalPermissionScope.Export,
                context.TableName, "0"))
            throw new ApiException(403, "application_export_forbidden",
                "Bieżące konto nie ma prawa eksportu danych.");
        return context.HostValues.GetValueOrDefault(prefix + "Deleted") == "true";
    }

    /// <summary>
    /// Returns the group prefix with its trailing colon, or null when no Path entry matches the
    /// normalized path.
    /// </summary>
    private static string? Prefix(PascalExecutionContext context, string path)
    {
        var normalized = path.Replace('\\', '/');
        return context.HostValues.LastOrDefault(pair => pair.Key.StartsWith("export:", StringComparison.Ordinal)
            && pair.Key.EndsWith(":Path", StringComparison.Ordinal)
            && pair.Value.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Key is { } key
            ? key[..^4]
            : null;
    }

    internal static bool Delete(PascalExecutionContext context, string path)
    {
        if (SourceReceivedFiles.Known(context, path))
            return SourceReceivedFiles.View(context).Delete(context, path);
        // Exists already applies the export permission check and returns false for groups that are
        // already deleted, so a second Delete returns false.
        if (!Exists(context, path)) return false;
        var prefix = Prefix(context, path)!;
        // The keys are copied with ToArray before removal, because the dictionary cannot change
        // while it is being enumerated. Path is kept so Known and Deleted can still find the entry
        // after deletion.
        foreach (var key in context.HostValues.Keys
            .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && key != prefix + "Path")
            .ToArray())
            context.HostValues.Remove(key);
        context.HostValues[prefix + "Deleted"] = "true";
        return true;
    }

    internal static string Charset(PascalExecutionContext context, string path)
    {
        // Received files always report the generic binary type. Exports report the charset stored
        // by Stage, with the same fallback when none is stored.
        return SourceReceivedFiles.Known(context, path)
            ? "application/octet-stream"
            : context.HostValues.GetValueOrDefault(Prefix(context, path)
                + "Charset", "application/octet-stream");
    }

    internal static void AuthorizeWrite(PascalExecutionContext context, string path)
    {
        var received = SourceReceivedFiles.Known(context, path);
        // The permission depends on the target: writing over a received file needs Import, and any
        // other path needs Export.
        if (!PascalPermissionScope.Check(context, received
                ? PascalPermissionScope.Import
                : PascalPermissionScope.Export, context.TableName, "0"))
            throw new ApiException(403, received
                ? "application_import_forbidden"
                : "application_export_forbidden",
                received
                    ? "Bieżące konto nie ma prawa importu danych."
                    : "Bieżące konto nie ma prawa eksportu danych.");
    }

    /// <summary>
    /// Arguments are text, file name and an optional encoding name, and success returns decimal
    /// zero.
    /// </summary>
    internal static object? Save(PascalExecutionContext context, IReadOnlyList<object?> arguments)
    {
        if (arguments.Count < 2)
            throw new ApiException(422, "pascal_export_arguments", "SaveTextToFile wymaga tekstu, nazwy pliku i opcjonalnego kodowania.");
        // The write is authorized before anything else is checked, so a forbidden account gets 403
        // even for a bad file name or encoding.
        AuthorizeWrite(context, Convert.ToString(arguments[1], CultureInfo.InvariantCulture) ?? "");
        var text = Convert.ToString(arguments[0], CultureInfo.InvariantCulture) ?? "";
        // The text goes through a string list's Text property, so the saved text takes whatever
        // form that list gives back, not the raw argument.
        var list = new PascalStringList();
        list.SetMember("Text", text);
        text = (string)list.GetMember("Text");
        var filename = Convert.ToString(arguments[1], CultureInfo.InvariantCulture) ?? "";
        // The full path is limited to 32,768 characters with no control characters. The last
        // segment after either slash type must be a real file name of at most 200 characters.
        if (filename.Length > 32_768 || filename.Any(char.IsControl))
            throw new ApiException(422, "pascal_export_filename",
                "Nieprawidłowa nazwa pliku eksportu.");
        var leaf = filename.Replace('\\', '/').Split('/')[^1];
        if (string.IsNullOrWhiteSpace(leaf) || leaf is "." or ".." || leaf.Length > 200
            || leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ApiException(422, "pascal_export_filename", "Podaj nazwę pliku eksportu.");
        // With no third argument the default is "utf", which the switch below maps to UTF-8 with a
        // BOM.
        var encodingName = arguments.Count < 3
            ? "utf"
            : Convert.ToString(arguments[2], CultureInfo.InvariantCulture) ?? "";
        // Registering the code pages provider makes Windows code pages such as 1250 and the system
        // ANSI page available on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var requested = encodingName.ToLowerInvariant();
        // These names are lowercased but not trimmed, unlike the switch below. Their bytes come
        // from SourceStringListExports.EncodeLegacy, but the stored charset is the WebName of the
        // ANSI code page.
        if (requested is "cp852" or "ibm" or "iso" or "iso88592")
        {
            var legacyBytes = SourceStringListExports.EncodeLegacy(text, requested);
            Stage(context, filename, legacyBytes,
                Encoding.GetEncoding(PascalNativeLocale.GetAnsiCodePage()).WebName);
            return decimal.Zero;
        }
        // Every encoding is built with exception fallbacks, so characters that cannot be encoded
        // raise an error instead of being silently replaced.
        var encoding = encodingName.Trim().ToLowerInvariant() switch
        {
            "utf" or "utf-8" or "utf8" or "utf-8-bom" => new UTF8Encoding(true, true),
            "utf-8-no-bom" => new UTF8Encoding(false, true),
            "windows-1250" or "windows1250" => Encoding.GetEncoding(1250,
                EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
            "ansi" => Encoding.GetEncoding(PascalNativeLocale.GetAnsiCodePage(),
                EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
            _ => throw new ApiException(422, "pascal_export_encoding",
                "Nieobsługiwane kodowanie eksportu. Dostępne: UTF-8, Windows-1250, ANSI systemu Windows, CP852/IBM, ISO/ISO88592.")
        };
        byte[] bytes;
        try { bytes = encoding.GetBytes(text); }
        catch (EncoderFallbackException exception)
        {
            throw new ApiException(422, "pascal_export_characters",
                "Tekst zawiera znaki spoza wybranego kodowania. Wybierz UTF-8.", exception);
        }
        // ANSI output never gets a preamble. For UTF-8 the preamble is the BOM, or empty for
        // "utf-8-no-bom", and windows-1250 returns an empty preamble anyway.
        var preamble = encodingName.Trim().Equals("ansi", StringComparison.OrdinalIgnoreCase)
            ? []
            : encoding.GetPreamble();
        var final = preamble.Concat(bytes).ToArray();
        Stage(context, filename, final, encoding.WebName);
        return decimal.Zero;
    }

    internal static object? Stage(PascalExecutionContext context, string path, byte[] bytes, string charset)
    {
        // Writes to received paths go to their view and skip the name and quota checks below.
        if (SourceReceivedFiles.Known(context, path))
            return SourceReceivedFiles.View(context).Write(context, path, bytes);
        if (!PascalPermissionScope.Check(context, PascalPermissionScope.Export,
                context.TableName, "0"))
            throw new ApiException(403, "application_export_forbidden",
                "Bieżące konto nie ma prawa eksportu danych.");
        var leafValue = path.Replace('\\', '/').Split('/')[^1];
        // This is the same file name rule as in Save, applied again because callers can reach
        // Stage directly.
        if (path.Length > 32_768 || path.Any(char.IsControl) || string.IsNullOrWhiteSpace(leafValue)
            || leafValue is "." or ".." || leafValue.Length > 200
            || leafValue.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ApiException(422, "pascal_export_filename", "Nieprawidłowa nazwa pliku eksportu.");
        var normalized = path.Replace('\\', '/');
        var existing = context.HostValues.LastOrDefault(pair => pair.Key.StartsWith("export:", StringComparison.Ordinal)
            && pair.Key.EndsWith(":Path", StringComparison.Ordinal)
            && pair.Value.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        // A path already stored reuses its group prefix, which overwrites it in place. A new path
        // gets a fresh GUID prefix in "N" format, with no hyphens.
        var prefix = existing.Key is null ? "export:" + Guid.NewGuid().ToString("N") + ":" : existing.Key[..^4];
        var encoded = Convert.ToBase64String(bytes);
        var existingData = context.HostValues.Keys
            .Where(key => key.StartsWith("export:", StringComparison.Ordinal)
                && key.EndsWith(":Data", StringComparison.Ordinal))
            .ToArray();
        var files = context.HostValues.Keys.Count(key => key.StartsWith("export:", StringComparison.Ordinal)
            && key.EndsWith(":Path", StringComparison.Ordinal));
        // At most 8 Path groups may exist, counting deleted ones because their Path remains;
        // overwriting an existing path is exempt from this count. The total base64 length of all
        // other groups' Data plus the new data must stay at or below 1,200,000 characters, about
        // 900,000 raw bytes at 4 characters per 3 bytes. The old Data of this group is left out of
        // the sum so it is not counted twice.
        if ((existing.Key is null && files >= 8) || existingData
            .Where(key => key != prefix + "Data")
            .Sum(key => (long)context.HostValues[key].Length) + encoded.Length > 1_200_000)
            throw new ApiException(422, "pascal_export_size", "Przekroczono limit plików bieżącego eksportu.");
        // Clearing Deleted before rewriting the group lets a deleted export be saved again under
        // the same path.
        context.HostValues.Remove(prefix + "Deleted");
        context.HostValues[prefix + "Name"] = leafValue;
        context.HostValues[prefix + "Data"] = encoded;
        context.HostValues[prefix + "Charset"] = charset;
        context.HostValues[prefix + "Path"] = normalized;
        return PascalNil.Instance;
    }

    internal static object? Open(PascalExecutionContext context, IReadOnlyList<object?> arguments)
    {
        // One or two arguments are accepted, and a second argument is allowed only if it converts
        // to null or an empty string.
        if (arguments.Count is < 1 or > 2
            || arguments.Count == 2 && !string.IsNullOrEmpty(Convert.ToString(arguments[1])))
            throw new ApiException(422, "pascal_runfile_arguments", "RunFile obsługuje dokument eksportu bez argumentów uruchomienia.");
        if (!PascalPermissionScope.Check(context, PascalPermissionScope.Export,
                context.TableName, "0"))
            throw new ApiException(403, "application_export_forbidden",
                "Bieżące konto nie ma prawa eksportu danych.");
        var path = (Convert.ToString(arguments[0], CultureInfo.InvariantCulture) ?? "").Replace('\\', '/');
        var pair = context.HostValues.LastOrDefault(pair => pair.Key.StartsWith("export:", StringComparison.Ordinal)
            && pair.Key.EndsWith(":Path", StringComparison.Ordinal)
            && pair.Value.Equals(path, StringComparison.OrdinalIgnoreCase));
        // The export must have Data, so a path that was never staged or was deleted in this
        // operation is rejected.
        if (pair.Key is null || !context.HostValues.ContainsKey(pair.Key[..^4] + "Data"))
            throw new ApiException(422, "pascal_runfile_not_exported",
                "RunFile: dokument musi zostać wygenerowany w tej samej operacji przez SaveTextToFile lub SaveToFile.");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Only text-like extensions are allowed, compared after lowercasing, so ".CSV" passes.
        if (extension is not (".xml" or ".xsd" or ".txt" or ".csv" or ".epp"
            or ".log" or ".mig" or ".htm" or ".sql" or ".json" or ".html"))
            throw new ApiException(422, "pascal_runfile_type",
                "RunFile: ten typ dokumentu nie ma podglądu tekstowego.");
        // The call only sets an Open flag on the group and returns integer zero; nothing is
        // launched here.
        context.HostValues[pair.Key[..^4] + "Open"] = "true";
        return 0;
    }
}

internal sealed record SourceThreadRequest(string Name, string Reference,
    string[] Arguments, string Description)
{
    /// <summary>
    /// Checks the same limits as Read on an existing request and returns a copy whose Arguments
    /// array is cloned, so later changes to the source array do not reach the copy.
    /// </summary>
    internal SourceThreadRequest Snapshot()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 128 || Name.Any(char.IsControl))
            throw Failure("thread_name", "StartThread: niepoprawna nazwa zadania.");
        // Exactly four arguments are required, and the null check runs before the length sum so
        // the sum never reaches a null entry.
        if (Arguments.Length != 4
            || Arguments.Any(value => value is null)
            || Arguments.Sum(value => (long)value.Length) > 500_000
            || Description.Length > 2_000)
            throw Failure("thread_parameters_size", "StartThread: parametry zadania przekraczają limit.");
        // Parse is called only to validate Reference, and its result is discarded.
        PascalBackgroundReference.Parse(Reference);
        return this with { Arguments = Arguments.ToArray() };
    }

    internal static SourceThreadRequest Read(IReadOnlyList<object?> arguments)
    {
        if (arguments.Count != 2)
            throw Failure("thread_arguments", "StartThread wymaga nazwy zadania i TStringList parametrów.");
        var name = PascalEvaluator.Text(arguments[0]);
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.Any(char.IsControl))
            throw Failure("thread_name", "StartThread: nazwa zadania musi mieć od 1 do 128 znaków bez znaków sterujących.");
        if (arguments[1] is not PascalStringList parameters)
            throw Failure("thread_parameters", "StartThread wymaga obiektu TStringList parametrów.");
        // The raw Text is length-checked first and then parsed into a fresh list, so the caller's
        // list is never changed.
        var rawText = (string)parameters.GetMember("Text");
        if (rawText.Length > 500_000)
            throw Failure("thread_parameters_size", "Parametry zadania przekraczają limit 500 000 znaków.");
        var list = new PascalStringList();
        list.SetMember("Text", rawText);
        try
        {
            var values = (IPascalHostObject)list.GetMember("Values");
            // Values are looked up by name: "file", "description" and "param1" to "param4".
            string ParamValue(string key) => (string)values.GetIndex([key]);
            var file = ParamValue("file");
            PascalBackgroundReference.Parse(file);
            var description = ParamValue("description");
            if (description.Length > 2_000)
                throw Failure("thread_description", "Opis zadania przekracza limit 2000 znaków.");
            return new SourceThreadRequest(name, file,
                Enumerable.Range(1, 4).Select(index => ParamValue("param" + index)).ToArray(), description);
        }
        finally { list.InvokeMember("Free", []); }
    }

    private static PascalRuntimeException Failure(string code, string message)
    {
        // Failures carry the code and message in one diagnostic with zero line and column values.
        return new PascalRuntimeException([new PascalDiagnostic(code, message, 0, 0)], null);
    }
}
