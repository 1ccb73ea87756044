/*
 * Projects a Pascal execution context's host values into a case-insensitive dictionary of effects
 * for the host. Project keeps only keys on its fixed prefix and name list. When publishActions is
 * false, it also drops action-like keys such as exports, revision counters, clipboard and message
 * openers, and last-modified selection effects. WithNoModalOwner then copies the result and adds
 * derived entries on top: refresh owner, policy-blocked field flags, an invoice type lock, dynamic
 * controls and disabled layout.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public static class FormHostEffects
{
    /// <summary>Publishes generic host effects from the normal Pascal environment.</summary>
    public static IReadOnlyDictionary<string, string> Project(PascalExecutionContext context, bool publishActions = true) =>
        WithNoModalOwner(context, context.HostValues
            .Where(pair => pair.Key.StartsWith("field:", StringComparison.OrdinalIgnoreCase)
                || pair.Key.StartsWith("page:", StringComparison.OrdinalIgnoreCase)
                || pair.Key.StartsWith("button:", StringComparison.OrdinalIgnoreCase)
                || pair.Key.StartsWith("table:", StringComparison.OrdinalIgnoreCase)
                || pair.Key.StartsWith("panel:", StringComparison.OrdinalIgnoreCase)
                || pair.Key == "creator:Pages"
                || publishActions && pair.Key == "creator:StructureReview"
                || pair.Key.StartsWith("section:", StringComparison.OrdinalIgnoreCase)
                || pair.Key is "ui:FormChangeFlag" or "ui:PrintPreviewClose"
                || pair.Key.StartsWith("export:", StringComparison.OrdinalIgnoreCase)
                || pair.Key is "list:RefreshRevision" or "mail:AccountsRevision" or "mail:UnreadRevision"
                || pair.Key.StartsWith("progress:", StringComparison.OrdinalIgnoreCase)
                || pair.Key == "read:FormEnabled"
                || pair.Key is "focus" or "focus:Sequence" or "ui:RefreshNoModal"
                    or "ui:CallCenterScenarioEditor" or "ui:CallCenterScenarioRun"
                    or "ui:CallCenterCampaignRun"
                || pair.Key.StartsWith("autohint:", StringComparison.OrdinalIgnoreCase)
                || pair.Key == "trash:Count"
                || pair.Key is "wait:Visible" or "wait:Text" or "wait:Info"
                    or "clipboard:Text" or "ui:OpenSupport" or "ui:OpenMessage" or "clipboard:Revision"
                    or "ui:ViewAttachments"
                    or "application:CloseRevision" or "ui:ComposeMessage"
                    or "ui:RefreshLists" or "ui:ApplicationUpdates" or "ui:NotificationsRefresh"
                    or "ui:RequiredFieldPreference")
             .Where(pair => publishActions
                 || !pair.Key.StartsWith("export:", StringComparison.OrdinalIgnoreCase)
                 && pair.Key is not ("list:RefreshRevision" or "mail:AccountsRevision"
                     or "ui:ApplicationUpdates"
                     or "mail:UnreadRevision")
                     and not "clipboard:Text" and not "ui:OpenSupport" and not "ui:OpenMessage"
                     and not "clipboard:Revision"
                     and not "ui:ViewAttachments" and not "application:CloseRevision"
                     and not "ui:ComposeMessage" and not "ui:RefreshNoModal"
                     and not "ui:RefreshLists" and not "ui:NotificationsRefresh"
                     and not "ui:RequiredFieldPreference")
             .Where(pair => publishActions || !SourceLastModifiedSelection.IsEffect(pair.Key)
                 && pair.Key is not ("ui:FormChangeFlag" or "ui:PrintPreviewClose"
                     or "table:ActiveTreeFocus"
                     or "ui:CallCenterScenarioEditor" or "ui:CallCenterScenarioRun"
                     or "ui:CallCenterCampaignRun"))
            // Export file paths and deletion markers are not published.
            .Where(pair => !pair.Key.StartsWith("export:", StringComparison.OrdinalIgnoreCase)
                || !(pair.Key.EndsWith(":Path", StringComparison.OrdinalIgnoreCase)
                    || pair.Key.EndsWith(":Deleted", StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Its only caller is Project, which passes a non-null context, so the null-forgiving
    /// dereference below holds. Host values must be unique when case is ignored, or the
    /// ToDictionary call in Project throws before this runs.
    /// </summary>
    private static IReadOnlyDictionary<string, string> WithNoModalOwner(
        PascalExecutionContext? context, IReadOnlyDictionary<string, string> values)
    {
        // Copies into a mutable dictionary so derived entries can be added or overwrite filtered
        // ones, since indexer assignment replaces an existing key.
        Dictionary<string, string> result = new(values, StringComparer.OrdinalIgnoreCase);
        // Added after filtering, so this key is present whatever publishActions is.
        result["ui:RefreshOwner"] = SourceNoModalRefresh.Owner(context);
        // Scans the unfiltered host values, so policy blocks apply even when publishActions is
        // false. For example, "policy:blocked:Amount" becomes "field:Amount:PolicyBlocked" =
        // "true".
        foreach (string key in context!.HostValues.Keys.Where(key =>
            key.StartsWith("policy:blocked:", StringComparison.OrdinalIgnoreCase)))
        {
            // Slicing by the prefix length works for any casing, because the prefix match above
            // ignores case.
            string component = key["policy:blocked:".Length..];
            // Components that fail ValidIdentifier are skipped without any entry.
            if (FormCatalog.ValidIdentifier(component))
                result[$"field:{component}:PolicyBlocked"] = "true";
        }
        // Table and form id names must match exactly and case-sensitively. A RecordId of "0" marks
        // an unsaved record, which is left editable.
        if (context is { TableName: "dk_faktury", FormIdName: "idsprzedazowa" }
            && context.RecordId != "0")
        {
            // Once the invoice is saved, its type field is locked. The hint explains that the type
            // can change only before the first save and that a saved document keeps its numbering
            // series.
            result["field:id_dl:PolicyBlocked"] = "true";
            result["field:id_dl:Hint"] =
                "Typ można zmienić przed pierwszym zapisem. Zapisany dokument zachowuje swoją serię numeracji.";
        }
        // A null projection adds no key. "controls:" and "layout:" keys are not on Project's list,
        // so these entries come only from these projections.
        string? controls = SourceDynamicControls.Project(context);
        if (controls != null) result["controls:Dynamic"] = controls;
        string? disabled = SourceControlEnabled.Project(context);
        if (disabled != null) result["layout:Disabled"] = disabled;
        return result;
    }
}
