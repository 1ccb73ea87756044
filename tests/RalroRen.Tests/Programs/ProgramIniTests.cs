using RalroRen.Web.Programs;

namespace RalroRen.Tests.Programs;

// The program catalogue ai.ini: the catalogue, the module packer and the module set of every
// program rest on it.
public sealed class ProgramIniTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"ai-{Guid.NewGuid():N}.ini");

    public void Dispose() => File.Delete(_path);

    private ProgramIni Read(string text)
    {
        File.WriteAllText(_path, text);
        return ProgramIni.Read(_path);
    }

    [Fact]
    public void ReadsProgramsWithTheirModulesAndTheGlobalOnes()
    {
        var ini = Read("[info]\nmodules_global=wspolne, Wspolne ,slowniki\nmodules_hiden=ukryty\n\n[1]\nid=1\ntitle=Biuro\nname=Biuro\nseries=2024\nmodules=01_klienci,02_faktury\n[info2]\nmodules=x\n");
        var program = Assert.Single(ini.Programs).Value;
        Assert.Equal(("Biuro", 2024), (program.Title, program.Series));
        Assert.Equal(new[] { "01_klienci", "02_faktury" }, program.Modules);
        Assert.Null(program.GlobalModules);
        Assert.Equal(new[] { "wspolne", "slowniki" }, ini.GlobalModules);
        Assert.Equal(new[] { "ukryty" }, ini.HiddenModules);
    }

    [Theory]
    [InlineData("[1]\ntitle=A\nseries=2024\nmodules=a\n[1]\nmodules=b\n")] // repeated section
    [InlineData("modules=a\n[1]\ntitle=A\nseries=2024\n")] // key before any section
    [InlineData("[7]\nid=07\ntitle=A\nseries=2024\nmodules=a\n")] // id unlike its section
    [InlineData("[1]\ntitle=A\nseries=1999\nmodules=a\n")] // series out of range
    [InlineData("[1]\ntitle=A\nseries=2024\nmodules=a-b\n")] // module name with a dash
    [InlineData("[info]\nmodules_global=a\n")] // no program at all
    public void RejectsAMalformedCatalogue(string text) =>
        Assert.Throws<InvalidDataException>(() => Read(text));
}
