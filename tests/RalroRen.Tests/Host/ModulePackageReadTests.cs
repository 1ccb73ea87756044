using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Modules;

namespace RalroRen.Tests.Host;

// How the web app reads an installed module package: a source is read only in the encrypted form
// the manifest lists, with the sizes and digests it records.
public sealed class ModulePackageReadTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"modules-{Guid.NewGuid():N}");

    public void Dispose() => Directory.Delete(_root, true);

    private string Module(string name) => Path.Combine(_root, "m1", name);

    // Writes m1/unit.pas encrypted as m1/unit.mts and a manifest that lists it.
    private string Package(string source, string version = "1.0.0")
    {
        Directory.CreateDirectory(Path.Combine(_root, "m1"));
        var plain = Encoding.UTF8.GetBytes(source);
        var cipher = ModuleCipher.Encrypt(plain, ModuleAssetKind.Pascal);
        File.WriteAllBytes(Module("unit.mts"), cipher);
        var manifest = new ModulePackageManifest(ModuleManifest.Format, ModuleManifest.Version, ModuleCipher.CodecId, version,
            [new ModulePackageFile("m1/unit.mts", "m1/unit.pas", "pascal", cipher.Length, plain.Length,
                Convert.ToHexString(SHA256.HashData(cipher)), Convert.ToHexString(SHA256.HashData(plain)))]);
        var path = Path.Combine(_root, "modules.manifest.json");
        File.WriteAllText(path, JsonSerializer.Serialize(manifest, ModuleManifest.JsonOptions));
        return path;
    }

    [Fact]
    public void ReadsTheListedSourceDecryptedAndRefusesOthers()
    {
        ModuleFiles.RequireEncryptedPackage(Package("begin end."), [_root], "1.0.0");

        Assert.Equal("begin end.", ModuleFiles.ReadText(Module("unit.pas")));
        // A plain source beside the package, and an encrypted file the manifest does not list.
        File.WriteAllText(Module("other.pas"), "begin end.");
        Assert.Throws<InvalidDataException>(() => ModuleFiles.ReadText(Module("other.pas")));
        File.Copy(Module("unit.mts"), Module("copy.mts"));
        Assert.Throws<InvalidDataException>(() => ModuleFiles.ReadText(Module("copy.pas")));
    }

    [Fact]
    public void RefusesASourceChangedAfterPacking()
    {
        ModuleFiles.RequireEncryptedPackage(Package("begin end."), [_root], "1.0.0");
        var bytes = File.ReadAllBytes(Module("unit.mts"));
        bytes[^1] ^= 1;
        File.WriteAllBytes(Module("unit.mts"), bytes);

        Assert.Throws<InvalidDataException>(() => ModuleFiles.ReadText(Module("unit.pas")));
    }

    [Theory]
    [InlineData("2.0.0", null)] // a package of another program version
    [InlineData("1.0.0", "../elsewhere")] // module folders that the manifest's files are not in
    public void RefusesAPackageThatDoesNotFitTheProgram(string programVersion, string? root)
    {
        var manifest = Package("begin end.");
        Assert.Throws<InvalidDataException>(() => ModuleFiles.RequireEncryptedPackage(manifest,
            [root is null ? _root : Path.Combine(_root, root)], programVersion));
    }
}
