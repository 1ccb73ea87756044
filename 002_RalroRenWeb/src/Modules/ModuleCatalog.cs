using RalroRen.Web.Forms;

namespace RalroRen.Web.Modules;

/// <summary>The modules installed for the selected program, in ordinal name order.</summary>
public sealed record ModuleCatalogSnapshot(IReadOnlyList<XmlModule> Modules);

/// <summary>
/// What the lists, exports and imports show of the installed modules: the modules themselves and
/// the captions their XML gives the database tables. Without a form catalogue (a catalogue made
/// outside the host) both are empty.
/// </summary>
public sealed class ModuleCatalog(FormCatalog? forms = null)
{
    public ModuleCatalogSnapshot GetCatalog() => new(Module);

    /// <summary>The installed modules, as the start screen lists them.</summary>
    public IReadOnlyList<XmlModule> Module => forms?.Modules() ?? [];

    /// <summary>
    /// Table name to caption, case-insensitive; where two modules name one table, the module that
    /// comes first by name gives the caption.
    /// </summary>
    public IReadOnlyDictionary<string, string> CaptionSnapshot() =>
        forms?.KnownTableCaptions() ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
