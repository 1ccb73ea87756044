/*
 * Checks that each lifecycle event goes through ModuleStartupRuntime against temporary module
 * folders and reports a status, a result and diagnostics. Unit writes a small Pascal unit into a
 * folder, and Run builds a fresh configuration and runtime on each call, so a test can add files
 * between runs and see the lookup change. Each test instance has its own random root, which
 * Dispose removes with everything in it.
 */
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Modules;

// The modules' lifecycle events (open database, cron, backup ...): each runs its fixed hook from
// modules/<file>.pas of the first module folder holding that file, with the host's arguments.
public sealed class ModuleLifecycleTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lifecycle-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    private void Unit(string folder, string file, string body)
    {
        var path = Path.Combine(_root, folder, "modules", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The unit is named after the file without its extension, so "system.pas" becomes "unit
        // system;", with an empty interface and the hook body under implementation.
        File.WriteAllText(path, $"unit {Path.GetFileNameWithoutExtension(file)};\ninterface\nimplementation\n{body}\nend.\n");
    }

    private ModuleLifecycleResult Run(ModuleLifecycleEvent operation, params object[] arguments)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MergedModulesPath"] = Path.Combine(_root, "merged"),
            ["LegacyModulesPath"] = Path.Combine(_root, "legacy"),
        }).Build();
        // The merged root is listed before the legacy one; this order is why a merged file hides a
        // legacy file of the same name.
        var runtime = new PascalRuntime(new PascalRuntimeOptions { ModuleRoots = [Path.Combine(_root, "merged"), Path.Combine(_root, "legacy")], HostCapabilities = new PascalHostCapabilities() });
        return new ModuleStartupRuntime(configuration, runtime).Execute(operation,
            new PascalExecutionContext(new Dictionary<string, string>(), null, "", "test"), arguments);
    }

    // The hooks use no operators: the lifecycle profile's variant operators need Windows.
    [Fact]
    public void AnEventRunsItsHookFromTheFirstFolderHoldingTheFile()
    {
        // Nothing has been written yet, so no folder holds the hook file and the event reports
        // "missing" rather than "hook_absent".
        Assert.Equal("missing", Run(ModuleLifecycleEvent.Cron).Status);

        Unit("legacy", "system.pas", "function fopendatabase(name: string): string;\nbegin\n  Result := name;\nend;");
        var opened = Run(ModuleLifecycleEvent.OpenDatabase, "biuro");
        Assert.Equal(("executed", "biuro", ""), (opened.Status, opened.Result, string.Join(";", opened.Diagnostics)));

        // The merged folder's system.pas hides the legacy one, and it has no such hook.
        Unit("merged", "system.pas", "function fonclosedatabase: string;\nbegin\n  Result := 'zamknieto';\nend;");
        Assert.Equal("hook_absent", Run(ModuleLifecycleEvent.OpenDatabase, "biuro").Status);
    }

    [Fact]
    public void ABackupHookTakesOnlyTheHostsNumber()
    {
        Unit("merged", "system.pas", "function fonbeforebackup(kind: integer): string;\nbegin\n  Result := IntToStr(kind);\nend;");

        var backup = Run(ModuleLifecycleEvent.BeforeBackup, 1);
        Assert.Equal(("1", ""), (backup.Result, string.Join(";", backup.Diagnostics)));
        // The string "1" is not converted to the integer parameter; a wrongly typed host argument
        // makes the event "unsupported".
        Assert.Equal("unsupported", Run(ModuleLifecycleEvent.BeforeBackup, "1").Status);
    }
}
