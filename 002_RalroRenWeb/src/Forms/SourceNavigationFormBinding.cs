using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Binds a dedicated form to the source row, selection and panel values of a navigation path, together with the
/// session scope the form was opened in.
/// </summary>
internal sealed record SourceNavigationFormBinding(
    string Module,
    string Menu,
    string Item,
    string Fingerprint,
    SourceNavigationFormIdentity Plan,
    SourceListRow Row,
    SourceListRow[] Selection,
    IReadOnlyDictionary<string, NavigationPanelValue> Panels,
    string RecordId,
    FormSessionScope Scope,
    bool Draft = false,
    bool Created = false,
    string? PhysicalTargetKey = null);
