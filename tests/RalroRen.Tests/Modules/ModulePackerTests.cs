using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRen.Tests.Modules;

// The module packer (003_Modules), run as the built program: pack a module tree, verify a package.
public sealed class ModulePackerTests : IDisposable
{
    /// <summary>
    /// Each instance packs into its own temporary folder, deleted in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("packer-").FullName;
    private string Input => Path.Combine(_root, "modules");
    private string Output => Path.Combine(_root, "package");
    private string Ai => Path.Combine(_root, "ai.ini");

    public void Dispose() => Directory.Delete(_root, true);

    // The packer built beside this test assembly's configuration (the test project builds it first).
    private static readonly string Packer = Path.Combine(Repository(), "003_Modules", "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net10.0", "Modules.dll");

    /// <summary>
    /// Walks up from the test output folder to the folder holding RalroRen.sln, so the tests run
    /// inside the repository tree.
    /// </summary>
    private static string Repository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "RalroRen.sln"))) directory = directory.Parent;
        return directory.FullName;
    }

    /// <summary>
    /// Runs the packer and returns the exit code with output and error text joined. Messages end in
    /// "\n", which the exact comparisons include.
    /// </summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Packer is 003_Modules/bin/<configuration>/net10.0/Modules.dll. From a base directory
        // ending "Debug/net10.0/", trimming the slash and naming the parent gives "Debug".
        start.ArgumentList.Add(Packer);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Output is read asynchronously while the error stream is read to its end, so neither pipe
        // can fill and stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    private void Tree(string modules = "m1")
    {
        // ai.ini declares the modules; "m1,m2" declares one that has no folder.
        File.WriteAllText(Ai, $"[1]\ntitle=Test\nseries=2026\nmodules={modules}\n");
        Directory.CreateDirectory(Path.Combine(Input, "m1"));
        // One XML, two Pascal sources and one resource are packed; notes.txt is skipped. That
        // gives the counts "XML 1, Pascal 2, zasoby 1; … 1".
        File.WriteAllText(Path.Combine(Input, "m1", "config.xml"), "<module name=\"m1\"><tables/></module>");
        File.WriteAllText(Path.Combine(Input, "m1", "a.pas"), "begin end.");
        File.WriteAllText(Path.Combine(Input, "m1", "b.pas"), "begin end.");
        File.WriteAllBytes(Path.Combine(Input, "m1", "icon.png"), [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        File.WriteAllText(Path.Combine(Input, "m1", "notes.txt"), "not packed");
    }

    private (int Code, string Output) Pack() => Run("--ai", Ai, "--modules", Input, "--output", Output);

    [Fact]
    public void PacksSourcesEncryptedAndTheManifestVerifies()
    {
        Tree();
        var pack = Pack();
        Assert.Equal(0, pack.Code);
        Assert.Contains("XML 1, Pascal 2, zasoby 1; pominięto pozostałe pliki: 1", pack.Output);
        var stored = Directory.GetFiles(Output, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Output, f).Replace('\\', '/')).Order();
        // config.xml is stored as .mtl, .pas as .mts, and the resource under its own name. The
        // manifest sits at the root and the skipped file is absent.
        Assert.Equal(new[] { "manifest.json", "source/m1/a.mts", "source/m1/b.mts", "source/m1/config.mtl", "source/m1/icon.png" }, stored);

        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(Output, "manifest.json")));
        foreach (var file in manifest.RootElement.GetProperty("files").EnumerateArray())
        {
            // logicalPath names the input file under "source/", e.g. "source/m1/a.pas" → m1/a.pas
            // in the modules folder.
            var plain = File.ReadAllBytes(Path.Combine(Input, file.GetProperty("logicalPath").GetString()!["source/".Length..]));
            var cipher = File.ReadAllBytes(Path.Combine(Output, file.GetProperty("path").GetString()!));
            // plainSize and plainSha256 describe the input file, size and sha256 the stored one.
            // ToHexString is uppercase, so the manifest must be too.
            Assert.Equal((plain.Length, Convert.ToHexString(SHA256.HashData(plain))), (file.GetProperty("plainSize").GetInt64(), file.GetProperty("plainSha256").GetString()));
            Assert.Equal((cipher.Length, Convert.ToHexString(SHA256.HashData(cipher))), (file.GetProperty("size").GetInt64(), file.GetProperty("sha256").GetString()));
            // Sources are stored encrypted (8 bytes of nonce longer), resources as they are.
            Assert.Equal(file.GetProperty("kind").GetString() == "resource", plain.SequenceEqual(cipher));
        }
        // A content packed once is stored with the same ciphertext again.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Output, "source/m1/a.mts")), File.ReadAllBytes(Path.Combine(Output, "source/m1/b.mts")));

        var verify = Run("--ai", Ai, "--verify", Output);
        // Four files are verified; the manifest is not counted. Only the first 29 characters,
        // "Weryfikacja pakietu: 4 plików", are compared.
        Assert.Equal((0, "Weryfikacja pakietu: 4 plików"), (verify.Code, verify.Output[..29]));
        // Installed version 99.0.0 lies within the accepted update range. 0.12.0 is refused in the
        // theory below.
        Assert.Equal(0, Run("--ai", Ai, "--verify", Output, "--installed", "99.0.0").Code);
    }

    [Fact]
    public void PacksTheTenantTableIntoTheContactModuleWhenTheTenantModuleIsNotInstalled()
    {
        // Without 02_dane_kontaktowe_najemcy in ai.ini, the contact module's include of its table
        // is pointed at a copy packed into the contact module; Verify expands the packed include.
        File.WriteAllText(Ai, "[1]\ntitle=Test\nseries=2026\nmodules=02_dane_kontaktowe\n");
        Directory.CreateDirectory(Path.Combine(Input, "02_dane_kontaktowe"));
        Directory.CreateDirectory(Path.Combine(Input, "02_dane_kontaktowe_najemcy", "inc"));
        File.WriteAllText(Path.Combine(Input, "02_dane_kontaktowe", "config.xml"), "<module><tables>\n  <include>../02_dane_kontaktowe_najemcy/inc/dk_firmy_lokale.xml</include>\n</tables></module>");
        File.WriteAllText(Path.Combine(Input, "02_dane_kontaktowe_najemcy", "inc", "dk_firmy_lokale.xml"), "<table name=\"dk_firmy_lokale\"/>");
        // Two XML files: the module's config.xml and the included table copied into it. The tenant
        // module itself is not packed.
        Assert.Equal((0, "Zapakowano: XML 2, Pascal 0, zasoby 0; pominięto pozostałe pliki: 0.\n"), Pack());
        Assert.True(File.Exists(Path.Combine(Output, "source", "02_dane_kontaktowe", "inc", "dk_firmy_lokale.mtl")));
        Assert.False(Directory.Exists(Path.Combine(Output, "source", "02_dane_kontaktowe_najemcy")));
        Assert.Equal(0, Run("--ai", Ai, "--verify", Output).Code);

        // The include is expanded on verification, so a packed include that points nowhere fails.
        File.Delete(Path.Combine(Output, "source", "02_dane_kontaktowe", "inc", "dk_firmy_lokale.mtl"));
        var manifest = Path.Combine(Output, "manifest.json");
        // The manifest is rewritten without the include's entry. The deleted file is then not
        // reported as missing from the package, and verification fails on expanding the include.
        using (var document = JsonDocument.Parse(File.ReadAllText(manifest)))
            File.WriteAllText(manifest, JsonSerializer.Serialize(new
            {
                format = "AsystentG5.Modules", version = 1, codec = document.RootElement.GetProperty("codec").GetString(),
                applicationVersion = document.RootElement.GetProperty("applicationVersion").GetString(),
                files = document.RootElement.GetProperty("files").EnumerateArray().Where(f => !f.GetProperty("path").GetString()!.Contains("/inc/")).ToArray(),
            }));
        Assert.Contains("Brak pliku include: inc/dk_firmy_lokale.xml", Run("--ai", Ai, "--verify", Output).Output);
    }

    [Fact]
    public void PackRefusesAFilledOutputAndOverlappingFolders()
    {
        Tree();
        Directory.CreateDirectory(Output);
        // A single empty file is enough to make the output folder not empty. The pack is refused
        // with code 1.
        File.WriteAllText(Path.Combine(Output, "old.txt"), "");
        Assert.Equal((1, "Katalog pakietu musi być nowy lub pusty; niczego nie nadpisano.\n"), Pack());

        // An output folder inside the input folder is refused before being created.
        var inside = Run("--ai", Ai, "--modules", Input, "--output", Path.Combine(Input, "out"));
        Assert.Equal((1, "Katalog wejściowy i wyjściowy nie mogą się nakładać.\n"), inside);
        Assert.False(Directory.Exists(Path.Combine(Input, "out")));
    }

    [Theory]
    [InlineData("changed", "Suma kontrolna zasobu modułu jest nieprawidłowa.")]
    [InlineData("extra", "Pakiet zawiera plik spoza manifestu; nie można tworzyć instalatora.")]
    [InlineData("empty module", "Brak zasobów modułów zadeklarowanych w ai.ini: m2")]
    [InlineData("version", "Wersja zainstalowanego pakietu nie należy do obsługiwanego zakresu aktualizacji.")]
    public void VerifyRefusesAPackageThatDoesNotMatch(string fault, string message)
    {
        // m2 is declared but has no folder. The pack still succeeds, and only verification refuses
        // it.
        Tree(fault == "empty module" ? "m1,m2" : "m1");
        Assert.Equal(0, Pack().Code);
        // One byte of the stored resource is changed, so its checksum no longer matches the
        // manifest.
        if (fault == "changed") File.WriteAllBytes(Path.Combine(Output, "source", "m1", "icon.png"), [0x89, 0x50, 0x4E, 0x47, 1, 2, 4]);
        // A file the manifest does not list.
        if (fault == "extra") File.WriteAllText(Path.Combine(Output, "source", "m1", "c.mts"), "");
        // 0.12.0 is outside the update range the package accepts.
        var verify = fault == "version" ? Run("--ai", Ai, "--verify", Output, "--installed", "0.12.0") : Run("--ai", Ai, "--verify", Output);
        Assert.Equal((1, message + "\n"), verify);
    }
}
