using RalroRen.Web.Modules;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Prepares a child table's foninitialize script while its first page is read, so the
    /// initialization that follows finds it prepared. Only the first page of a table with an
    /// explicit script in an open session initializes; anything else has nothing to warm.
    /// </summary>
    public void WarmChildInitialization(string module, LegacyFormShowTable source, SourceChildPreviewRequest request)
    {
        if (request.SessionId is null || request.Offset != 0 || source.Source?.Elements("script").Any() != true) return;
        var file = SourceChildMenuActions.Script(source);
        if (string.IsNullOrEmpty(file)) return;
        var path = catalog.ResolveScript(module, file);
        if (ModuleFiles.Exists(path)) _childPascal.Prepare(path, ["foninitialize"]);
    }
}
