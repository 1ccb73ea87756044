using System.Diagnostics;
using System.Security.Cryptography;

namespace RalroRen.Tests.Setup;

// SetupValidation (001_part), run under Mono as an installer runs it. A copy of the program sits in
// a folder of the test with its baselines and components list; the working folder holds "C:", so
// that the Windows paths the program takes resolve there, and HOME holds Mono's registry.
public sealed class SetupValidationTests : IDisposable
{
    private const string AppId = "{6F1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D}";
    private readonly string _root = Directory.CreateTempSubdirectory("setup-").FullName;
    private string Program => Path.Combine(_root, "program");
    private string Drive => Path.Combine(_root, "C:");

    public SetupValidationTests()
    {
        // The build configuration folder is taken from this test's own output path. For example
        // .../bin/Debug/net8.0/ gives Debug, so the same configuration of SetupValidation is run.
        var built = Path.Combine(Repository(), "001_part", "bin",
            Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net48", "SetupValidation.exe");
        Directory.CreateDirectory(Program);
        // The program runs from a copy, so the baselines and components list written beside it
        // stay out of the build output.
        File.Copy(built, Path.Combine(Program, "SetupValidation.exe"));
        Directory.CreateDirectory(Drive);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static string Repository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "RalroRen.sln"))) directory = directory.Parent;
        return directory.FullName;
    }

    private string Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = _root, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["HOME"] = Path.Combine(_root, "home");
        start.ArgumentList.Add(Path.Combine(Program, "SetupValidation.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard output is read to the end before waiting, so a full pipe can't block the child
        // while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        // The exit code is the result's number; the last line names the result.
        Assert.StartsWith("Torririx: ", output);
        // The result reads like "Ready 0": the name from the output, then the exit code.
        return $"{output["Torririx: ".Length..]} {process.ExitCode}";
    }

    /// <summary>
    /// The arguments are positional and passed in this order on every installation check.
    /// </summary>
    private string Installation(string path, string appId = AppId) => Run("installation", path, appId, "App", "SetupValidation", "current-user", "paths");

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    [Fact]
    public void AFreshOrEmptyFolderIsReadyAndALinkInThePathIsRefused()
    {
        Assert.Equal("Ready 0", Installation("C:/Programs/App"));
        Directory.CreateDirectory(Path.Combine(Drive, "Empty"));
        Assert.Equal("Ready 0", Installation("C:/Empty"));
        Directory.CreateSymbolicLink(Path.Combine(Drive, "Link"), Path.Combine(Drive, "Empty"));
        // A symbolic link anywhere in the path is refused even though its target folder is itself
        // ready.
        Assert.Equal("LinkInPath 16", Installation("C:/Link/App"));
    }

    [Fact]
    public void UnknownArgumentsOrAWrongAppIdFailValidation()
    {
        // "install" is not a known command, so it fails validation.
        Assert.Equal("ValidationFailed 21", Run("install", "C:/App"));
        Assert.Equal("ValidationFailed 21", Installation("C:/App", AppId.Trim('{', '}')));
    }

    [Fact]
    public void ProgramAssetsMustMatchTheirManifestAndItsShippedBaseline()
    {
        // An installed program registered for the current user, with two assets in its manifest.
        var app = Path.Combine(Drive, "App");
        Directory.CreateDirectory(Path.Combine(app, "program-data", "data"));
        File.Copy(Path.Combine(Program, "SetupValidation.exe"), Path.Combine(app, "App.exe"));
        // Mono keeps registry keys as folders with a values.xml inside. The key name is the
        // lower-cased AppId followed by "_is1".
        var key = Path.Combine(_root, "home", ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", AppId.ToLowerInvariant() + "_is1");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"InstallLocation\" type=\"string\">C:/App/</value>\n</values>\n");
        var assets = new Dictionary<string, byte[]> { ["ai.ini"] = "[1]\n"u8.ToArray(), ["data/splash.png"] = [0x89, 0x50, 0x4E, 0x47] };
        foreach (var (path, bytes) in assets) File.WriteAllBytes(Path.Combine(app, "program-data", path), bytes);
        // Each entry gives the path relative to program-data, the upper-case hex SHA-256 from
        // Hash, and the size in bytes.
        var manifest = "{\"format\":\"AsystentG5.ProgramAssets\",\"version\":1,\"files\":["
            + string.Join(",", assets.Select(a => $"{{\"path\":\"{a.Key}\",\"sha256\":\"{Hash(a.Value)}\",\"size\":{a.Value.Length}}}")) + "]}";
        File.WriteAllText(Path.Combine(app, "program-data", "manifest.json"), manifest);
        // The files match the manifest, but with no shipped baseline for it the assets are still
        // unknown.
        Assert.Equal("UnknownAssets 17", Installation("C:/App"));
        Directory.CreateDirectory(Path.Combine(Program, "g5-program-assets-baselines"));
        // The baseline is named after the lower-case hex SHA-256 of the manifest's bytes, plus
        // ".json".
        File.WriteAllText(Path.Combine(Program, "g5-program-assets-baselines", Hash(File.ReadAllBytes(Path.Combine(app, "program-data", "manifest.json"))).ToLowerInvariant() + ".json"), manifest);
        // manifest.json itself is not listed, yet it isn't reported as an extra asset.
        Assert.Equal("Ready 0", Installation("C:/App"));

        var splash = Path.Combine(app, "program-data", "data", "splash.png");
        File.WriteAllBytes(splash, [0x89, 0x50, 0x4E, 0x48]);
        // The size is unchanged and only one byte differs, so the content hash is what gets
        // checked, not just the length.
        Assert.Equal("ChangedAsset 18", Installation("C:/App"));
        File.Delete(splash);
        Assert.Equal("MissingAsset 19", Installation("C:/App"));
        File.WriteAllBytes(splash, assets["data/splash.png"]);
        // Any file under program-data that the manifest doesn't list makes the check fail, even an
        // empty one.
        File.WriteAllText(Path.Combine(app, "program-data", "data", "other.png"), "");
        Assert.Equal("ExtraAsset 20", Installation("C:/App"));
    }

    [Fact]
    public void ComponentsMustMatchTheListBesideTheProgram()
    {
        Directory.CreateDirectory(Path.Combine(Drive, "App", "lib"));
        var component = Path.Combine(Drive, "App", "lib", "light.dll");
        File.WriteAllText(component, "component");
        // The list sits beside the program. Its paths are relative to the installation folder,
        // with each file's SHA-256.
        File.WriteAllText(Path.Combine(Program, "update-light-components.json"), $"[{{\"path\":\"lib/light.dll\",\"sha256\":\"{Hash("component"u8.ToArray())}\"}}]");
        Assert.Equal("Ready 0", Run("components", "C:/App"));
        // Changing the component's content, even with the file still in place, makes it
        // incompatible.
        File.WriteAllText(component, "other");
        Assert.Equal("IncompatibleComponents 22", Run("components", "C:/App"));
    }
}
