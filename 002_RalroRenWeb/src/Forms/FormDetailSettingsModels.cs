using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// The <c>detail_settings</c> gestures for one embedded field: show the
/// lists that already fed that field, create the related record type
/// fresh, or edit one such list.
/// </summary>
/// <param name="SessionId">The owning form session.</param>
/// <param name="Field">The embedded field being configured.</param>
/// <param name="EditId">The pre-existing sibling record to edit, if any.</param>
public sealed record FieldSettingsRequest(string SessionId, string Field, string? EditId = null);

/// <summary>
/// The resolved settings dialog for one embedded field.
/// </summary>
/// <param name="List">The standard-list/grid record line currently feeding
/// this field, when there is one.</param>
/// <param name="Editor">The settings-list record being configured.</param>
public sealed record FieldSettingsResult(NavigationItem? List = null, FormRecord? Editor = null);
