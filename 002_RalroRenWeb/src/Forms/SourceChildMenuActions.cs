/*
 * Decides which context-menu actions a child table on a form offers, and whether each one can run.
 * Menu rewrites every visible action from the XML source with its final ReadOnly, SingleSelection,
 * SelectionOptional, Supported and UnsupportedReason values. Attachment, reservation, SMS-contact
 * and campaign-recipient actions are handled first by their own rules. Other actions are judged by
 * kind (labels, xml-update, pascal) and by the script analysis and callbacks the caller passes in.
 * When the child is a training table, matching actions are then swapped for the versions the
 * training menu builds.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceChildMenuActions {
    internal const string InvoiceWriteReason = "Zmiana pozycji faktury wymaga standardowego zapisu dokumentu z kontrolą magazynu i rozliczeń. Ogólne menu nie udostępnia bezpośredniego zapisu tych pól.";
    internal static string? Script(LegacyFormShowTable source) {
        // Reads the src attribute of every script element, trimmed and deduplicated
        // case-insensitively, so "a.pas" and "A.pas" count as one path. A script element with no
        // src adds a null entry, so together with any other path the count becomes two and no
        // script is chosen.
        string[] scripts = source.Source?.Elements("script").Select(script => (string?)script.Attribute("src")).Select(path => path?.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
        return scripts.Length == 1 ? scripts[0] : null;
    }
    /// <summary>
    /// Menu scripts need both a physical parent relation and exactly one script path.
    /// </summary>
    internal static bool Supports(LegacyFormShowTable source)
        => SourceChildQueryPlan.PhysicalCommands(source) && !string.IsNullOrWhiteSpace(Script(source));
    internal static bool SupportsXmlUpdate(LegacyFormShowTable source)
        => SourceChildQueryPlan.PhysicalCommands(source) && LegacyChildActions.Allows(source, "edit");
    /// <summary>
    /// An empty handler is accepted; otherwise it must pass the catalog's identifier check before
    /// it can be called.
    /// </summary>
    internal static bool SupportsAction(LegacyFormShowTable source, NavigationContextAction action)
        => Supports(source) && action.Kind == "pascal" &&
            (action.Handler.Length == 0 || FormCatalog.ValidIdentifier(action.Handler));
    /// <summary>
    /// A pascal action writes only when it is supported and not flagged read-only; Menu passes the
    /// computed read flag through "with".
    /// </summary>
    internal static bool ScriptWriter(LegacyFormShowTable source, NavigationContextAction action)
        => SupportsAction(source, action) && action.Kind == "pascal" && !action.ReadOnly;
    internal static IReadOnlyList<NavigationContextAction> Menu(string module, string parent,
        LegacyFormShowTable source, IReadOnlyList<NavigationContextAction> sourceActions,
        LicenseStatus license, bool canWrite, bool canRead,
        Func<NavigationContextAction, SourceActionPlan?>? readOnly = null,
        Func<NavigationContextAction, bool>? draftAction = null) {
        // Without source XML there is nothing to review, so the menu is empty.
        if (source.Source is null) return [];
        var reviewed = sourceActions.Select(action => {
            // Hidden entries and group headers carry no behaviour and pass through unchanged.
            if (!action.Visible || action.Kind == "group") return action;
            // Attachment archive and mail are always read-only. They need read access and a
            // writable license, and the source must enable mail or download attachments to match
            // the kind.
            if (action.Kind is "attachment-archive" or "attachment-mail")
                return action with {
                    ReadOnly = true,
                    Supported = action.Supported && canRead && !license.ReadOnly &&
                        (action.Kind == "attachment-mail" ? source.MailAttachments : source.DownloadAttachments),
                    UnsupportedReason = action.UnsupportedReason ??
                        (canRead && !license.ReadOnly ? null : "Zapisz rekord i sprawdź dostęp do eksportu.")
                };
            // Reservation document and SMS contact actions are read-only and work on a single row;
            // the only thing they need is read access.
            if (SourceReservationDocument.Action(module, source, action))
                return action with {
                    ReadOnly = true,
                    SingleSelection = true,
                    Supported = action.Supported && canRead,
                    UnsupportedReason = action.UnsupportedReason ??
                        (canRead ? null : "Najpierw zapisz produkt.")
                };
            if (FormService.IsSmsContactAction(module, source, action))
                return action with {
                    ReadOnly = true,
                    SingleSelection = true,
                    Supported = action.Supported && canRead,
                    UnsupportedReason = action.UnsupportedReason ?? (canRead ? null : "Najpierw zapisz kampanię SMS.")
                };
            // Campaign-recipient actions may run with no rows selected, but they need write access
            // and a writable license.
            if (SourceCampaignRecipients.Matches(module, parent, source, action))
                return action with {
                    SelectionOptional = true,
                    Supported = action.Supported && canWrite && !license.ReadOnly,
                    UnsupportedReason = action.UnsupportedReason ??
                        (canWrite && !license.ReadOnly ? null : "Zapisz kampanię i sprawdź uprawnienia do edycji.")
                };
            var labels = action.Kind == "labels";
            var pascalRead = readOnly?.Invoke(action);
            // An action is read-only if it is a labels print, is flagged read-only, or the pascal
            // analysis callback reports that the handler only reads.
            var read = labels || action.ReadOnly || (pascalRead?.ReadOnly ?? false);
            var xmlUpdate = action.Kind == "xml-update";
            // Labels need a print definition, and xml-update needs an editable child plus a
            // selected-row key. A pascal action needs script support, or it must be read-only on a
            // source that allows read-only execution.
            var implemented = labels ? SourceChildLabels.Supports(source, action)
                : xmlUpdate ? SupportsXmlUpdate(source) && SourceChildXmlUpdate.HasSelectedKey(source, action)
                : SupportsAction(source, action) || (read && SourceChildReadOnly.SupportsSource(source));
            // Because && binds before ||, a write path exists with a writable license and either
            // write rights with an xml-update or script-writing action, or a supported,
            // implemented, non-read action that the draftAction callback approves while only read
            // rights are held.
            var draft = !license.ReadOnly && (canWrite && (xmlUpdate || ScriptWriter(source, action with { ReadOnly = read })) ||
                action.Supported && canRead && implemented && !read && (draftAction?.Invoke(action) ?? false));
            // Product opening from invoice lines is forced to a single row. The reason chain keeps
            // the source's own reason first, then reports what is missing, then whether the record
            // is opened. Last comes the pascal refusal, for example InvoiceWriteReason when a
            // writable invoice-line action is not implemented.
            return action with {
                ReadOnly = read,
                SingleSelection = action.SingleSelection ||
                    module == "04_faktury" && parent == "dk_faktury" && source.ParentLink?.ChildTable == "dk_faktury_pr" &&
                    action.Handler.Equals("otworzProdukt", StringComparison.OrdinalIgnoreCase),
                SelectionOptional = action.SelectionOptional || SourceChildRelationAttach.Match(module, parent, source, action) is not null,
                Supported = action.Supported && implemented && canRead && (read || draft),
                UnsupportedReason = !action.Supported ? action.UnsupportedReason
                    : !implemented ? source.ParentLink?.ChildTable == "dk_faktury_pr" && !read ? InvoiceWriteReason
                    : labels ? "Opcja etykiet wymaga obsługiwanej definicji wydruku w XML."
                    : xmlUpdate ? "Polecenie SQL wymaga edytowalnej podtabeli i aktualizacji po identyfikatorze zaznaczonej pozycji."
                    : "Menu wymaga jednoznacznego skryptu i fizycznej relacji tabeli z rodzicem."
                    : !canRead ? "Najpierw zapisz i otwórz rekord."
                    : read || draft ? null : pascalRead?.ReadOnlyRefusal ?? "Brak prawa zmiany pozycji."
            };
        }).ToArray();
        // Outside training tables the reviewed list is final.
        if (!SourceChildTrainingActions.Matches(module, parent, source)) return reviewed;
        var training = SourceChildTrainingActions.Menu(module, parent, source, license, canWrite, canRead);
        // Single throws unless the training menu holds exactly one action with the same key, so
        // every visible training or contact action must appear there once.
        return reviewed.Select(action => action.Visible && (SourceChildTrainingActions.Supports(action) ||
            SourceTrainingContact.Matches(module, "dk_u_szkolenia", action))
            ? training.Single(certificate => certificate.Key == action.Key) : action).ToArray();
    }
}
