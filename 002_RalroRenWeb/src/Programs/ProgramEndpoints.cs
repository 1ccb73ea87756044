using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Programs;

/// <summary>Program steps shared by the web host and the desktop shell.</summary>
internal static class ProgramEndpoints
{
    /// <summary>
    /// Runs the start routines of the selected program's plugins, once per program. A plugin that
    /// fails is reported in its result and does not stop the others.
    /// </summary>
    internal static IReadOnlyList<PluginInitializationResult> InitializePlugins(
        IServiceProvider services, int program, CancellationToken ct) =>
        services.GetRequiredService<PluginInstallations>().Initialize(
            services.GetRequiredService<FormCatalog>().ScriptRoot,
            program,
            services.GetRequiredService<PascalRuntime>(),
            ct);
}
