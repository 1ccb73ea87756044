/*
 * Packs module source trees into an encrypted package directory with a JSON manifest, or verifies
 * such a package. Main reads paired options, builds the set of allowed module folders from the
 * program catalogue, and dispatches to Pack or Verify. Pack gets its inputs from Files, which
 * sorts and may rewrite what Enumerate walks. It encrypts Pascal and XML files, or takes them from
 * the cache, copies resources as they are, and records the sizes and SHA-256 hashes of both forms.
 * Verify reloads that manifest and checks paths, versions and stray files. It then reads each file
 * back and compares its plain size and hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;

internal class Program
{
    /// <summary>
    /// Options come as "--name value" pairs. --ai names the program catalogue: the package may hold
    /// each program's modules and the global ones. --verify checks a package (--installed gives the
    /// target version for an installed one); otherwise the roots are packed into --output.
    /// </summary>
    internal static int Main(string[] args)
    {
        // Arguments are read two at a time, so a repeated option overwrites the earlier value,
        // ignoring case; with an odd count the last argument is left out and the check below
        // rejects the call.
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
        try
        {
            // && binds tighter than ||, so a call needs an even count, --ai, and either --verify
            // or --output; if both are given, --verify wins below.
            if (args.Length % 2 != 0 || !options.ContainsKey("--ai") || !options.ContainsKey("--verify") && !options.ContainsKey("--output"))
                throw new ArgumentException("Użycie: Modules --ai ai.ini (--modules KATALOG | --merged KATALOG --source KATALOG --fallback KATALOG) --output PAKIET\n"
                    + "       Modules --ai ai.ini --verify PAKIET [--installed WERSJA_DOCELOWA]");
            var ini = ProgramIni.Read(options["--ai"]);
            // A program with null GlobalModules falls back to the catalogue-wide global list; the
            // union of all names is compared ignoring case, like the folder checks in Enumerate
            // and Verify.
            var allowed = ini.Programs.Values.SelectMany(program => program.Modules.Concat(program.GlobalModules ?? ini.GlobalModules)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Without --installed the flag is false, and Verify reads the target version only in
            // installed mode.
            if (options.TryGetValue("--verify", out var package))
                Verify(package, options.TryGetValue("--installed", out var target), target ?? PackageVersion.Current, allowed);
            else
                Pack(options, options["--output"], new BuildAssetCache(), allowed);
            return 0;
        }
        catch (Exception e)
        {
            // Every failure, including the usage text, becomes a message on standard error and
            // exit code 1.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Produces upper-case hexadecimal; Verify compares these strings ignoring case.
    /// </summary>
    internal static string Sha256(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// With a null cache, each Pascal or XML file is encrypted here and written directly; otherwise
    /// a non-null cache Read result replaces encryption, and cache.Write stores the output.
    /// </summary>
    internal static void Pack(Dictionary<string, string> options, string output, BuildAssetCache? cache, IReadOnlySet<string> allowed)
    {
        // A non-empty output is refused so that leftover files cannot end up beside the new
        // manifest.
        if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
            throw new IOException("Katalog pakietu musi być nowy lub pusty; niczego nie nadpisano.");
        // --modules packs one tree under the source prefix; otherwise all three roots are required
        // and are packed in merged, source, fallback order.
        var roots = options.ContainsKey("--modules") ? new[] { ("--modules", "source") }
            : new[] { ("--merged", "merged"), ("--source", "source"), ("--fallback", "fallback") };
        foreach (var (option, _) in roots)
        {
            if (!options.TryGetValue(option, out var inputRoot) || !Directory.Exists(inputRoot)) throw new IOException("Brak jednego z katalogów wejściowych.");
            // One trailing separator makes the prefix test compare whole folder names: C:\m\src
            // and C:\m\src2 become C:\m\src\ and C:\m\src2\, which do not overlap.
            var inputFull = inputRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var outputFull = output.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (outputFull.StartsWith(inputFull, StringComparison.OrdinalIgnoreCase) || inputFull.StartsWith(outputFull, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Katalog wejściowy i wyjściowy nie mogą się nakładać.");
        }
        Directory.CreateDirectory(output);
        var files = new List<ModulePackageFile>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".tpl", ".html", ".css", ".js", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".ico", ".wav", ".lng", ".woff", ".woff2", ".ttf", ".pdf", ".dic", ".xsd" };
        var skipped = 0;
        foreach (var (option, prefix) in roots)
            foreach (var input in Files(options[option], allowed))
            {
                var source = input.Source;
                var extension = Path.GetExtension(source).ToLowerInvariant();
                // .pas and .mts are both Pascal, and .xml and .mtl are both XML; null means a
                // resource or an unsupported file.
                var kind = extension switch { ".pas" or ".mts" => ModuleAssetKind.Pascal, ".xml" or ".mtl" => ModuleAssetKind.Xml, _ => (ModuleAssetKind?)null };
                if (kind is null && !supported.Contains(extension)) { skipped++; continue; }
                var logical = $"{prefix}/{input.Relative}";
                // For source/a/b.mts, the logical path is source/a/b.pas, the kind is pascal and
                // the archive path is source/a/b.mts; resources keep one path for all three.
                var physical = kind switch { ModuleAssetKind.Pascal => Path.ChangeExtension(logical, ".pas"), ModuleAssetKind.Xml => Path.ChangeExtension(logical, ".xml"), _ => logical };
                var kindName = kind switch { ModuleAssetKind.Pascal => "pascal", ModuleAssetKind.Xml => "xml", _ => "resource" };
                var archivePath = kind switch { ModuleAssetKind.Pascal => Path.ChangeExtension(logical, ".mts"), ModuleAssetKind.Xml => Path.ChangeExtension(logical, ".mtl"), _ => logical };
                // Because the extensions are normalised, a.pas and a.mts in one folder both map to
                // a.mts, and the second one aborts the run rather than overwriting the first.
                if (!names.Add(archivePath)) throw new IOException("Dwa zasoby wejściowe mają tę samą nazwę docelową. Usuń nieaktualną kopię z wejścia.");
                var maximum = kind == ModuleAssetKind.Pascal ? 2_000_000 : 50_000_000;
                var metadata = new FileInfo(source);
                // This metadata check allows 4096 bytes over the limit; the exact limit of
                // 2,000,000 bytes for Pascal or 50,000,000 for other kinds is enforced on the
                // bytes actually read.
                if (metadata.Length > maximum + 4096L) throw new ModuleAssetLimitException(maximum);
                byte[]? plain = null, encrypted = null, check = null;
                try
                {
                    plain = input.Content ?? ModuleFiles.ReadBytes(source, maximum);
                    if (plain.Length > maximum) throw new ModuleAssetLimitException(maximum);
                    var cached = cache?.Read(plain, kind);
                    encrypted = cached ?? (kind is not null ? ModuleCipher.Encrypt(plain, kind.Value) : plain);
                    // Fresh ciphertext is decrypted again and compared in constant time, so
                    // content loss stops the run before anything is written.
                    if (kind is not null && cached is null)
                    {
                        check = ModuleCipher.Decrypt(encrypted, kind.Value, maximum);
                        if (!CryptographicOperations.FixedTimeEquals(plain, check)) throw new IOException("Szyfrowanie nie zachowało treści zasobu.");
                    }
                    var destination = ModuleManifest.Resolve(output, archivePath);
                    if (directories.Add(Path.GetDirectoryName(destination)!)) Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (cache is null) File.WriteAllBytes(destination, encrypted); else cache.Write(destination, plain, kind, encrypted);
                    // Verify later checks the plain size and plain hash recorded here.
                    files.Add(new(archivePath, physical, kindName, encrypted.LongLength, plain.LongLength, Sha256(encrypted), Sha256(plain)));
                }
                finally
                {
                    // For a resource with no cache hit, encrypted is the same array as plain, so
                    // it is simply cleared twice.
                    if (plain is not null) CryptographicOperations.ZeroMemory(plain);
                    if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
                    if (check is not null) CryptographicOperations.ZeroMemory(check);
                }
            }
        // The manifest is written last, so a run that fails midway leaves no manifest.json.
        var manifest = new ModulePackageManifest("AsystentG5.Modules", 1, ModuleCipher.CodecId, PackageVersion.Current, files);
        File.WriteAllText(Path.Combine(output, "manifest.json"), JsonSerializer.Serialize(manifest, ModuleManifest.JsonOptions));
        Console.WriteLine($"Zapakowano: XML {files.Count(f => f.Kind == "xml")}, Pascal {files.Count(f => f.Kind == "pascal")}, zasoby {files.Count(f => f.Kind == "resource")}; pominięto pozostałe pliki: {skipped}.");
    }

    internal static bool ExcludedPath(string name) => name.Equals("tmp", StringComparison.OrdinalIgnoreCase)
        || name.Equals("output", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".git", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Yields each file's full path and its slash-separated relative path. Content is null when the
    /// file should be read from disk, or holds rewritten XML bytes.
    /// </summary>
    internal static IEnumerable<(string Source, string Relative, byte[]? Content)> Files(string root, IReadOnlySet<string> allowed)
    {
        // Ordinal sorting makes the packing order and the duplicate-name check independent of file
        // system enumeration order.
        foreach (var source in Enumerate(root, allowed).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(root, source).Replace('\\', '/');
            byte[]? content = null;
            // The rewrite applies only when 02_dane_kontaktowe_najemcy is not allowed, and only to
            // 02_dane_kontaktowe/config.xml or config.mtl.
            if (!allowed.Contains("02_dane_kontaktowe_najemcy")
                && Path.ChangeExtension(relative, ".xml").Equals("02_dane_kontaktowe/config.xml", StringComparison.OrdinalIgnoreCase)
                && Path.GetExtension(relative).ToLowerInvariant() is ".xml" or ".mtl")
            {
                using (var input = ModuleFiles.OpenRead(source, 50_000_000))
                using (var reader = XmlReader.Create(input, new()
                {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 50_000_000,
                }))
                {
                    var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                    // Include values are trimmed and their backslashes turned into slashes before
                    // matching; with no match, the file is yielded unchanged.
                    var includes = document.Descendants("include")
                        .Where(node => node.Value.Trim().Replace('\\', '/')
                            .Equals("../02_dane_kontaktowe_najemcy/inc/dk_firmy_lokale.xml", StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    if (includes.Length != 0)
                    {
                        foreach (var node in includes) node.Value = "inc/dk_firmy_lokale.xml";
                        using (var output = new MemoryStream())
                        {
                            document.Save(output, SaveOptions.DisableFormatting);
                            content = output.ToArray();
                        }
                        // The definition may exist as .xml or .mtl, and finding both aborts.
                        var definition = Path.Combine(root, "02_dane_kontaktowe_najemcy", "inc/dk_firmy_lokale.xml");
                        var xmlDefinition = Path.ChangeExtension(definition, ".mtl");
                        if (File.Exists(xmlDefinition))
                        {
                            if (File.Exists(definition))
                                throw new InvalidDataException("Definicja tabeli najemców występuje równocześnie jako XML i MTL.");
                            definition = xmlDefinition;
                        }
                        // File.GetAttributes throws on a missing path, so a missing folder or
                        // definition also stops packing, as does a reparse point.
                        foreach (var candidate in new[] {
                            Path.Combine(root, "02_dane_kontaktowe_najemcy"), Path.GetDirectoryName(definition)!, definition })
                            if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                                throw new InvalidDataException("Dowiązanie w źródle definicji tabeli najemców.");
                        // The definition is yielded under 02_dane_kontaktowe/inc to match the
                        // redirected include, before the config; if that module has its own copy,
                        // Pack rejects the duplicate name.
                        yield return (definition, "02_dane_kontaktowe/inc/dk_firmy_lokale.xml", null);
                    }
                }
            }
            yield return (source, relative, content);
        }
    }

    /// <summary>
    /// Walks depth first and yields full paths unsorted. With allowed set, only allowed top-level
    /// folders are entered, loose root files are ignored, and tmp, output and .git are skipped at
    /// any depth. Without it, every file is returned. Any reparse point that is not skipped aborts
    /// the walk.
    /// </summary>
    internal static IEnumerable<string> Enumerate(string root, IReadOnlySet<string>? allowed = null)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Katalog modułów nie może być dowiązaniem.");
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var name = Path.GetFileName(entry);
                // directory == root holds only for the first level, so the module filter applies
                // there alone.
                if (allowed is not null && (ExcludedPath(name) || directory == root && !allowed.Contains(name))) continue;
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Zasób modułów nie może być dowiązaniem.");
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                else if (allowed is null || directory != root) yield return Path.GetFullPath(entry);
            }
        }
    }

    internal static void Verify(string output, bool installed, string targetVersion, IReadOnlySet<string>? allowed)
    {
        var manifestPath = Path.GetFullPath(Path.Combine(output, "manifest.json"));
        var manifest = ModuleManifest.Load(manifestPath);
        if (allowed is not null)
        {
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                var parts = file.Path.Split('/');
                // Each path needs at least root/module/file, one of the three root prefixes, an
                // allowed module and no excluded folder.
                if (parts.Length < 3 || parts[0] is not ("source" or "merged" or "fallback")
                    || !allowed.Contains(parts[1]) || parts[..^1].Any(ExcludedPath))
                    throw new InvalidDataException("Niedozwolona ścieżka w pakiecie modułów: " + file.Path);
                sources.Add(parts[1]);
            }
            // Every allowed module, global ones included, must contribute at least one file.
            var missing = allowed.Except(sources, StringComparer.OrdinalIgnoreCase).Order().ToArray();
            if (missing.Length != 0) throw new InvalidDataException("Brak zasobów modułów zadeklarowanych w ai.ini: " + string.Join(", ", missing));
        }
        if (installed)
        {
            var current = Version.TryParse(manifest.ApplicationVersion, out var version) ? version : null;
            var limit = Version.TryParse(targetVersion, out var targetVersionValue) ? targetVersionValue : null;
            // For target 1.2.0, packages 0.11.0 through 1.2.0 pass, while 0.10.5, 1.2.1 and a
            // two-part 1.2 fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(targetVersion, @"^\d+\.\d+\.\d+$")
                || !System.Text.RegularExpressions.Regex.IsMatch(manifest.ApplicationVersion ?? "", @"^\d+\.\d+\.\d+$")
                || limit is null || current is null || current < new Version(0, 11, 0) || current > limit)
                throw new IOException("Wersja zainstalowanego pakietu nie należy do obsługiwanego zakresu aktualizacji.");
        }
        else
        {
            if (manifest.ApplicationVersion != PackageVersion.Current) throw new IOException("Wersja programu i pakietu modułów są różne.");
        }
        // An unfiltered walk, which also rejects reparse points, must find only manifest.json and
        // resolved manifest paths.
        var expectedFiles = manifest.Files.Select(file => ModuleManifest.Resolve(output, file.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var actual in Enumerate(output))
            if (!actual.Equals(manifestPath, StringComparison.OrdinalIgnoreCase) && !expectedFiles.Contains(actual))
                throw new IOException("Pakiet zawiera plik spoza manifestu; nie można tworzyć instalatora.");
        // The package's own version is passed in installed mode, otherwise the current one.
        ModuleFiles.RequireEncryptedPackage(manifestPath,
            new[] { "merged", "source", "fallback" }.Select(name => Path.Combine(output, name)),
            installed ? manifest.ApplicationVersion : PackageVersion.Current);
        // The return value of Fingerprint is not used.
        if (allowed is not null)
            foreach (var file in manifest.Files.Where(f => f.LogicalPath.EndsWith("/02_dane_kontaktowe/config.xml", StringComparison.OrdinalIgnoreCase)))
                ModuleXmlIncludes.Fingerprint(ModuleManifest.Resolve(output, file.LogicalPath));
        foreach (var file in manifest.Files)
        {
            // Pascal files are read back with the 2,000,000-byte limit and all others with
            // 50,000,000, as in Pack, and the buffer is wiped even when the check fails.
            var plain = ModuleFiles.ReadBytes(ModuleManifest.Resolve(output, file.LogicalPath),
                file.Kind == "pascal" ? 2_000_000 : 50_000_000);
            try { if (plain.Length != file.PlainSize || !Sha256(plain).Equals(file.PlainSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Treść modułu nie odpowiada sumie kontrolnej źródła."); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        Console.WriteLine($"Weryfikacja pakietu: {manifest.Files.Count} plików, stare formaty MTS/MTL, bez jawnych PAS/XML.");
    }
}
