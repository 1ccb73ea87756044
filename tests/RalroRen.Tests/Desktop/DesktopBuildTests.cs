using System.Runtime.Loader;
using RalroRen.Tests.Host;

namespace RalroRen.Tests.Desktop;

// The built desktop shell (net10.0-windows, built before the tests): its window's icon is embedded
// under the name CreateApplicationIcon reads, and the pages its window opens lie beside it.
public sealed class DesktopBuildTests
{
    [Fact]
    public void TheDesktopAssemblyHoldsItsIconAndThePagesLieBesideIt()
    {
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        var output = Path.Combine(WebHostFixture.Repository(), "004_RalroRenDesktop", "bin", configuration, "net10.0-windows");
        var context = new AssemblyLoadContext("desktop", isCollectible: true);
        try
        {
            using var icon = context.LoadFromAssemblyPath(Path.Combine(output, "RalroRenDesktop.dll"))
                .GetManifestResourceStream("MeteorytDesktop.ApplicationIcon");
            Assert.NotNull(icon);
            var header = new byte[4];
            icon.ReadExactly(header);
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, header); // an .ico file
        }
        finally { context.Unload(); }
        Assert.All(new[] { "index.html", "live-monitor.html" }, page => Assert.True(File.Exists(Path.Combine(output, "wwwroot", page))));
    }
}
