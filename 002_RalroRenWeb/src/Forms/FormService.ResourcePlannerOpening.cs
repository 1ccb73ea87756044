/*
 * Holds the per-request state and callbacks that FormService passes into its form-opening flows,
 * with each nested class capturing the values one flow needs so its methods can serve as
 * delegates. A reservation document opening confirms that a reserved item still points at the same
 * document, using permission and scope checks plus a live query, and only then issues a token that
 * opens that document's form. The resource planner classes load either an existing record or a
 * fresh draft through a tracked job, and they turn a faulted or cancelled job into a conflict
 * error. The selection classes pick one form per configuration group, filter the list attributes
 * to copy, and build tab and column descriptions.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ReservationDocumentOpening
    {
        public FormService service;
        public FormSessions.Lease lease;
        public LegacyFormShowTable source;
        public NavigationContextAction action;
        public LicenseStatus license;
        public string id;
        /// <summary>
        /// Owner, Value and Id are matched against the reservation row's tabela, id_dokumentu and
        /// id_magazynu columns, while Module and Parent choose the form that is finally opened.
        /// </summary>
        public (string Owner, string Module, string Parent, string Value, long Id) destination;
        /// <summary>
        /// The checks run in a fixed order: resolve the parent, check program and menu permission
        /// for the reservation view, verify the row, then check access to the target document. Any
        /// failure throws ApiException before an open token is issued.
        /// </summary>
        internal async Task<NavigationContextResult> OpenDocumentAsync(DbConnection connection, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
        {
            await service.ChildParentAsync(lease, source, connection, tx, info, token, false, null, false, null);
            SourceFormProgramAccess.Require(service._configuration, service._programs, license, lease.Scope.Module, new[] { "view_tmp_rezerwacje" });
            var permissions = await service._database.GetNavigationPermissionContextAsync(connection, tx, info, token, action.Conditions, "view_tmp_rezerwacje", (IReadOnlyList<string>?)null);
            var actions = NavigationContextMenus.Context(FormService.ChildActions(lease, source), license, permissions);
            // Single throws when the requested key appears zero or several times in the rebuilt
            // menu, so an unknown key fails instead of resolving to an arbitrary entry.
            var selected = actions.Single(item => item.Key == action.Key);
            // Sessions limited to branch reads are refused even when the menu entry is visible and
            // supported.
            if (!selected.Visible || !selected.Supported || service._database.IsBranchLimitedRead(tx)) throw new ApiException(403, "reservation_document_access", "Bieżąca sesja nie udostępnia dokumentów tej listy rezerwacji.");
            service._database.RequireTableReadAccess("view_tmp_rezerwacje");
            await service._database.RequireJoinedSchemaAsync(connection, tx, info, source.ParentLink!.Query, token);
            // Re-reads the reservation view with every identifying column, so the request only
            // proceeds if the listed row still has the same product, document type, document and
            // warehouse. Only existence matters, which is why LIMIT 1 is enough.
            await using var command = DatabaseSession.Command(connection, tx, $"SELECT id FROM {DatabaseSession.Identifier(info.Database)}.`{"view_tmp_rezerwacje"}`\nWHERE id=@id AND id_produktu=@product AND tabela=@type AND id_dokumentu=@document AND id_magazynu=@warehouse LIMIT 1");
            // The product is the parent value from the navigation context, falling back to the
            // scope's record id when that value is null.
            BusinessDb.AddWithValue(command.Parameters, "@id", id); BusinessDb.AddWithValue(command.Parameters, "@product", SourceNavigationFormIdentity.ParentValue(lease.Context) ?? lease.Scope.RecordId);
            BusinessDb.AddWithValue(command.Parameters, "@type", destination.Owner); BusinessDb.AddWithValue(command.Parameters, "@document", destination.Value); BusinessDb.AddWithValue(command.Parameters, "@warehouse", destination.Id);
            // A missing row means the list is out of date, so the caller gets 404 and is asked to
            // refresh rather than open a different document.
            var found = await command.ExecuteScalarAsync(token); if (found is null) throw new ApiException(404, "reservation_document_changed", "Ta pozycja rezerwacji uległa zmianie. Odśwież listę.");
            // The target form key is the parent name plus ":default", so Parent "X" looks up
            // "X:default" in destination.Module.
            var target = service._catalog.Get(destination.Module, destination.Parent + ":default"); service.RequireProgramAccess(target, license);
            await service._database.RequireFormScopeAsync(connection, tx, info, target.Module, target.Key, destination.Value, null, token);
            await service._database.RequireTableAllowedAsync(target.Table, token, true); service._database.RequireTableReadAccess(target.Table);
            // A per-record check through PascalPermissionScope, separate from the table-level
            // checks above; a false result alone produces this 403.
            if (!PascalPermissionScope.Check(6, target.Table, destination.Value)) throw new ApiException(403, "reservation_document_access", "Bieżące konto nie może odczytać wskazanego dokumentu.");
            // The record is read only to prove the document still exists; its content is
            // discarded.
            _ = await FormService.ReadRecord(connection, tx, info.Database, target.Table, destination.Value, false, token) ?? throw new ApiException(404, "record_missing", "Dokument rezerwacji już nie istnieje.");
            var open = new FormOpenCommand(target.Module, target.Key, destination.Value, target.Caption);
            // The open token is issued for the lease scope and takes the lease's continuation
            // cancellation, so the form opens with the same command it was issued for.
            return new NavigationContextResult(true, false, Array.Empty<PascalMessage>(), null, null)
            {
                OpenRequested = open with { OpenToken = service._sourceOpens.Issue(lease.Scope, open, new Dictionary<string, string>(), null, null, null, lease.SourceContinuationCancellation) }
            };
        }
    }

    /// <summary>An opening whose job failed or was cancelled by its owner; the form must be opened again.</summary>
    internal static ApiException OpeningAborted() =>
        new(409, "form_open_aborted", "Otwieranie formularza zostało przerwane. Otwórz go ponownie.");

    /// <summary>
    /// Captures one resource planner open request so its loaders and observer can run as callbacks
    /// of a SourceOpeningDialogs job.
    /// </summary>
    private sealed class ResourcePlannerOpening
    {
        public FormService service;
        public SourceResourcePlannerFormBinding provisional;
        public LicenseStatus license;
        public XmlForm form;
        public SourceResourcePlannerFormRequest request;
        public SourceResourcePlannerFormBinding binding;
        /// <summary>
        /// Key into _resourceDrafts; a draft load only completes while the draft is still the entry
        /// stored under this key.
        /// </summary>
        public string cacheKey;
        public FormSessionScope owner;
        public CancellationToken ct;
        internal SourceResourcePlannerOrigin CurrentOrigin()
        {
            return service.CurrentResourcePlanner(provisional);
        }

        internal bool Allows(XmlForm candidate)
        {
            return service.ProgramAllows(candidate.Module, candidate.Table, license);
        }

        /// <summary>
        /// Loads the requested record id with the planner binding, cancelled through the job rather
        /// than through the request token.
        /// </summary>
        internal Task<FormRecord> LoadExisting(SourceOpeningDialogs.Job job)
        {
            return service.LoadCoreAsync(form.Module, form.Key, request.Id, null, null, job.Cancellation, null, null, false, false, null, null, null, null, null, null, binding, null, job);
        }

        /// <summary>
        /// Loads a new record (id "0") seeded with the defaults, then attaches it to the draft only
        /// if that draft is still current.
        /// </summary>
        internal async Task<FormRecord> LoadDraftAsync(SourceOpeningDialogs.Job job, ResourceDraft draft, IReadOnlyDictionary<string, string> defaults)
        {
            var record=await service.LoadCoreAsync(form.Module,form.Key,"0",null,new(defaults),job.Cancellation,null,null,false,false,null,null,null,null,null,null,binding,null,job);
            // Any failure after the load, including the 409 below, closes the form session the
            // load opened, so a discarded draft holds no session.
            try
            {
                // The gate serialises access to the draft cache, so the check and the assignments
                // below happen together.
                await service._resourceDraftGate.WaitAsync(job.Cancellation);
                try
                {
                    // The reference comparison fails if the cache entry was removed or replaced by
                    // another draft while loading, which means this opening was superseded.
                    if (!service._resourceDrafts.TryGetValue(cacheKey,out var current)||!ReferenceEquals(current,draft))throw new ApiException(409,"resource_planner_draft_closed","Otwarcie szkicu planera zostało przerwane.");
                    // A draft record expires 15 minutes after it is attached, e.g. attached at
                    // 10:00 UTC it expires at 10:15 UTC.
                    draft.Record=record;draft.Expires=DateTimeOffset.UtcNow.AddMinutes(15);
                }finally{service._resourceDraftGate.Release();}
                return record;
            }catch{if(record.SessionId is not null)service._sessions.Close(record.SessionId,owner);throw;}
        }

        /// <summary>
        /// Waits for the job's result on behalf of one caller, turning job failure into
        /// OpeningAborted.
        /// </summary>
        internal async Task<FormRecord> ObserveAsync(SourceOpeningDialogs.Job job)
        {
            // A job that has already faulted is reported as aborted at once instead of being
            // observed.
            if(job.Execution.IsFaulted)throw FormService.OpeningAborted();
            // Cancellation that did not come from ct came from the job itself, so it is reported
            // as an aborted opening; the caller's own cancellation propagates unchanged.
            try{return await service._openingDialogs.Observe(job,ct);}
            catch(OperationCanceledException) when(!ct.IsCancellationRequested){throw FormService.OpeningAborted();}
        }
    }

    private sealed class ResourcePlannerDraftOpening
    {
        public FormService.ResourceDraft draft;
        public Dictionary<string,string> defaults;
        public FormService.ResourcePlannerOpening opening;
        /// <summary>
        /// Stores the job on the draft before loading starts, so the draft refers to its loading
        /// job for the whole load.
        /// </summary>
        internal Task<FormRecord> OpenDraft(SourceOpeningDialogs.Job job)
        {
            draft.Opening=job;return opening.LoadDraftAsync(job,draft,defaults);
        }
    }

    private sealed class NativeSelectionResolution
    {
        public NativeSourceSelection selection;
        public FormService service;
        public LicenseStatus license;
        public string variant;
        public XAttribute predicate;
        public bool attachmentDelete;
        public bool flatRead;
        /// <summary>
        /// Left null by default and filled lazily with MatchesVariant on the first ResolveGroup
        /// call.
        /// </summary>
        public Func<XmlForm,bool>variantFilter;
        internal bool QueryMatchesTable(XElement query)
        {
            return (string?)query.Attribute("table") == selection.Table;
        }

        internal bool FormAllowed(XmlForm form)
        {
            return service.ProgramAllows(form.Module, form.Table, license);
        }

        internal bool ListQueryMatchesTable(XElement query)
        {
            return (string?)query.Attribute("table") == selection.Table;
        }

        internal bool ListFormAllowed(XmlForm form)
        {
            return service.ProgramAllows(form.Module, form.Table, license);
        }

        /// <summary>
        /// Returns the group's form only when exactly one candidate matches, together with the
        /// named lists read from that group's configuration.
        /// </summary>
        internal (XmlForm Form, XElement[] Lists)ResolveGroup(IGrouping<string,XmlForm>group)
        {
            var mainVariant=new MainVariantFilter();
            var doc=service._catalog.ReadConfig(group.Key);var lists=NamedSelectionLists(doc,selection.List);
            var candidates=group.Where(variantFilter??(variantFilter=MatchesVariant)).ToArray();
            // Fallback used only when nothing matched, no list module was given, the variant is
            // "default" and exactly one named list exists: the variant of the selection table's
            // main form is tried instead.
            if(candidates.Length==0&&selection.ListModule==null&&variant=="default"&&lists.Length==1)
            {mainVariant.mainVariant=SelectionMainTableVariant(doc,selection.Table);if(mainVariant.mainVariant!=null)candidates=group.Where(mainVariant.Matches).ToArray();}
            // Zero or several candidates both give a null form, which callers can report as an
            // ambiguous target.
            var form=candidates is[var exact]?exact:null;return(form,lists);
        }

        internal bool MatchesVariant(XmlForm form)
        {
            return form.Variant == variant;
        }

        internal bool EntryMatchesVariant((XmlForm Form, XElement[] Lists)entry)
        {
            return entry.Form.Variant == variant;
        }

        internal ApiException MissingTarget()
        {
            return new ApiException(422, "form_selection_target", "Nie znaleziono jednoznacznego źródła listy „" + selection.List + "” dla tabeli " + selection.Table + " w bieżącym programie.");
        }

        /// <summary>
        /// Decides which list attributes are copied. Excluded are the predicate attribute, names
        /// starting with '_' or "if", the fixed list of structural names, attachment-delete
        /// metadata when deleting attachments, "query" in flat reads, and join names such as
        /// "leftjoin", "leftjoin2", "cloud_leftjoin" or "dynamicleftjoin3".
        /// </summary>
        internal bool KeepsAttribute(XAttribute attribute)
        {
            return attribute!=predicate&&!attribute.Name.LocalName.StartsWith('_')&&attribute.Name.LocalName is not("table"or"width"or"name"or"idname"or"height"or"search"or"getfields"or"buttons"or"default"or"fieldid"or"groupssupport"or"pominoddzialy"or"fieldid_visible"or"queryautogroups"or"search_scanbarcode"or"bufferfields"or"fieldoddzial"or"tableoddzial"or"bufferfieldsid"or"groupsshowaddons"or"noonlyowner"or"uniquename")
                &&(!attachmentDelete||!SourceSelectionAttachmentDelete.Metadata(attribute.Name.LocalName))&&(!flatRead||attribute.Name.LocalName!="query")&&!attribute.Name.LocalName.StartsWith("if",StringComparison.Ordinal)&&!Regex.IsMatch(attribute.Name.LocalName,"^(?:cloud_|dynamic)?leftjoin[0-9]*$");
        }

        internal FormSelectionTab Tab(XElement node, int index)
        {
            var i = index;
            var caption = (string?)node.Attribute("caption") ?? (string?)node.Attribute("name") ?? "Lista";
            // The caption falls back from caption to name to "Lista". The tab is usable only with
            // exactly one query child whose table is a valid identifier and is allowed; a null
            // AllowedTables allows any table, because the null comparison is not false.
            return new FormSelectionTab(i, caption, node.Elements("query").Count() == 1 && FormCatalog.ValidIdentifier((string?)node.Element("query")?.Attribute("table") ?? "") && selection.AllowedTables?.Contains((string?)node.Element("query")!.Attribute("table") ?? "") != false, null);
        }
    }

    /// <summary>
    /// Holds the fallback variant found in ResolveGroup, so Matches can be passed to Where as a
    /// predicate.
    /// </summary>
    private sealed class MainVariantFilter
    {
        public string? mainVariant;
        internal bool Matches(XmlForm form)
        {
            return form.Variant == mainVariant;
        }
    }

    private sealed partial class NativeSelectionPageReading
    {
        public FormService service;
        public string module;
        public string key;
        public string id;
        public FormSessionScope scope;
        public FormSessions.Lease lease;
        public FormService.SelectionDefinition target;
        public NativeSourceSelection selection;
        public FormSelectionRequest request;
        public LicenseStatus license;
        public Func<XElement,SourceFieldPicker.Column>columnOf;

        internal SourceFieldPicker.Column TableColumn(XElement field)
        {
            var name = (string?)field.Attribute("name") ?? "";
            // Strips the target table prefix, e.g. with table "orders" the name "orders.total"
            // becomes "total", while names without that prefix stay unchanged.
            if (name.StartsWith(target.Table + ".", StringComparison.Ordinal)) name = name.Substring(target.Table.Length + 1);
            return new SourceFieldPicker.Column(target.Table, name, name, true, field);
        }
    }
}
