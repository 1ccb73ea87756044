/*
 * Nested helper classes that hold the connection, transaction, session and draft state shared by
 * InvoiceChildService's invoice-line work. ParentSaveScope saves the parent invoice on demand from
 * a child line, at most once, and caches either the saved result or the first failure.
 * SavedRowRemovalScope runs form-scope and parent checks, then hands a SavedDeletionScope to
 * snapshot materialization, which deletes the stored row through InvoiceSavedDeletion.
 * HintSelectionScope reruns a hint search, requires a single match, and then applies it with
 * confirmation answers wired into the Pascal host.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
	sealed class ParentSaveScope
	{
		public DbConnection? c;

		public DbTransaction? tx;

		public ConnectionInfo? info;

		public CancellationToken token;

		/// <summary>
		/// Once set, every later SaveParentAsync call rethrows this same exception with its
		/// original stack trace instead of retrying the save.
		/// </summary>
		public ExceptionDispatchInfo? parentSaveFailure;

		/// <summary>
		/// temporaryId identifies where the materialized line values are read from, while logicalId
		/// is the snapshot row id those values replace.
		/// </summary>
		public long temporaryId;

		public long logicalId;

		public Dictionary<long, long>? actualRowIds;

		public InvoiceChildService.dok owner;

		public ParentSaveScope()
		{
		}

		internal Task DeleteSavedRow(InvoiceDraftRow row)
		{
			return InvoiceSavedDeletion.Run(owner.baup.sfz, owner.baup.sgc, owner.baup.sga, owner.lease.Plan, owner.parent, owner.scope, this.c, this.tx, this.info, row, this.token);
		}

		/// <summary>
		/// Steps run in this order: rethrow an earlier failure, return the cached record id, and
		/// only then validate and save. A successful save is therefore done once per scope.
		/// </summary>
		internal async ValueTask<string> SaveParentAsync()
		{
			this.parentSaveFailure?.Throw();
			if(this.owner.parentSaved!=null) return this.owner.parentSaved.RecordId;
			try
			{
				// This rejection goes through the catch below, so it is cached and repeated on
				// later calls too.
				if(this.owner.keepParentDraft) throw new ApiException(422, "assistant_position_parent_save", "Ta pozycja wymaga zatwierdzenia zapisu dokumentu w formularzu.", null){ IsUserNotice=true };
				InvoiceChildService.RequireCompletedSourceOperation(new PascalExecutionContext[]{ this.owner.context, this.owner.parent });
				Dictionary<string, string> values=await InvoiceChildService.ReadMaterializedAsync(this.c!, this.tx!, this.info!, this.temporaryId, this.token);
				InvoiceChildService.RequireInvoiceLineRelation(values, this.owner.snapshot.RelationId.ToString(System.Globalization.CultureInfo.InvariantCulture));
				if(this.owner.fixedRate!=null) InvoiceDocumentPolicy.RequireFixedRateLine(values, this.owner.fixedRate);
				if(this.owner.correctionAddition) InvoiceChildService.RequireUnlinkedCorrectionAddition(values);
				// StoredVersion comes from the snapshot row with the same logicalId, or is null if
				// there is none. SingleOrDefault throws if two rows share that id.
				InvoiceDraftRow materialized=new InvoiceDraftRow(this.logicalId, "", values, Array.Empty<HookRun>()){ Changed=true, StoredVersion=this.owner.snapshot.Rows.SingleOrDefault(candidate => candidate.Id == this.logicalId)?.StoredVersion };
				// The row with logicalId is removed and the materialized row is appended at the
				// end, so the row order can change.
				InvoiceDraftSnapshot parent=this.owner.snapshot with{ Rows=this.owner.snapshot.Rows.Where(candidate => candidate.Id != this.logicalId).Append(materialized).ToArray() };
				FormService.AfterAddParentSave save=await this.owner.baup.sgh.SaveInvoiceParentFromChildAsync(this.owner.lease, this.owner.parent, this.c!, this.tx!, this.info!, this.owner.license, this.token, this.owner.confirmation, this.owner.context, new FormService.MaterializedInvoiceSave(parent, actualRowIds));
				this.owner.parentSaved=save;
				// After the save, the child context stops pointing at the draft relation and takes
				// the saved record id in id_dokumentu.
				this.owner.context.DraftRelationId=null;
				this.owner.context.Values["id_dokumentu"]=this.owner.parentSaved.RecordId;
				this.owner.runs.AddRange(this.owner.parentSaved.Saved.Runs);
				return this.owner.parentSaved.RecordId;
			}
			catch(Exception ex){ this.parentSaveFailure=ExceptionDispatchInfo.Capture(ex); throw; }
		}
	}

	sealed class InsertLimitScope
	{
		public LegacyRestrictions? restrictions;

		public InvoiceChildService.ParentSaveScope parentScope;

		public InsertLimitScope()
		{
		}

		/// <summary>
		/// The null-forgiving operators require parentScope's c, tx and info, and restrictions, to
		/// be set before this call. It checks the insert limit for the dk_faktury_pr table.
		/// </summary>
		internal Task RequireInsertAsync()
		{
			return LegacyTableLimits.RequireInsertAsync(this.parentScope.c!, this.parentScope.tx!, this.parentScope.info!.Database, "dk_faktury_pr", this.restrictions!, this.parentScope.owner.license, this.parentScope.token, true);
		}
	}

	sealed class FieldOptionScope
	{
		public LegacyFieldOptionsDefinition option;

		public FieldOptionScope()
		{
		}

		internal bool IsOptionField(FormField field)
		{
			return field.Name == this.option.Field;
		}

		internal bool IsOptionTarget(FormField field)
		{
			return field.Name == this.option.Field;
		}
	}

	sealed class SavedRowRemovalScope
	{
		public bool purchase;

		public long rowId;

		public InvoiceChildService service;

		public string? module;

		public string key;

		public string? parentId;

		public FormSessionScope scope;

		public FormSessions.Lease lease;

		public InvoiceDraftSnapshot snapshot;

		public InvoiceDraftRow row;

		public LicenseStatus license;

		public SavedRowRemovalScope()
		{
		}

		internal bool IsLineTable(LegacyFormShowTable table)
		{
			// If the idname attribute is missing, GetValueOrDefault gives null, so a non-purchase
			// table does not match.
			return this.purchase ? InvoiceChildService.PurchaseCorrectionTable(table) : table.Adapter=="invoice-lines" && table.QueryAttributes.GetValueOrDefault("idname")=="sprzedaz";
		}

		internal bool IsRemovedRow(InvoiceDraftRow row)
		{
			return row.Id == this.rowId;
		}

		/// <summary>
		/// Both scope checks run first and throw if they fail. A delete happens only for an
		/// existing document whose row has a StoredVersion. Otherwise nothing is written, yet the
		/// method still returns true.
		/// </summary>
		internal async Task<bool> RemoveSavedRowAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
		{
			InvoiceChildService.SavedDeletionScope deletion=new InvoiceChildService.SavedDeletionScope{ removal=this, c=c, tx=tx, info=info, token=token };
			await this.service.sga.RequireFormScopeAsync(deletion.c, deletion.tx, deletion.info, this.module, this.key, this.parentId, this.scope, deletion.token);
			await this.service.RequireCurrentSavedParentAsync(deletion.c, deletion.tx, deletion.info, this.lease, deletion.token, true);
			if(this.snapshot.ExistingDocument && this.row.StoredVersion != null)
			{
				// Deletion hooks run on a cloned context with its own host attached, so the
				// lease's context is not used directly for them.
				deletion.parent=FormSessions.Clone(this.lease.Context, null, null, null);
				InvoiceFormPascalHost.Attach(deletion.parent, deletion.c, deletion.tx, deletion.info, this.lease.Plan.Form, this.lease.Plan.Source, true, deletion.token, null, this.license, this.service.sgb);
				// The row moves from Rows to RemovedRows, which lets materialization route it to
				// deletion.DeleteAsync.
				InvoiceDraftSnapshot parent=this.snapshot with{ Rows=this.snapshot.Rows.Where(item => item.Id != this.rowId).ToArray(), RemovedRows=this.snapshot.RemovedRows.Append(this.row).ToArray() };
				await InvoiceChildService.MaterializeSnapshotAsync(deletion.c, deletion.tx, deletion.info, this.service.sfz.Get(this.module, "dk_faktury_pr:sprzedaz"), parent, this.scope, deletion.token, new Func<InvoiceDraftRow, Task>(deletion.DeleteAsync));
			}
			return true;
		}

		internal bool KeepsRow(InvoiceDraftRow item)
		{
			return item.Id != this.rowId;
		}
	}

	sealed class SavedDeletionScope
	{
		public DbConnection c;

		public DbTransaction tx;

		public ConnectionInfo info;

		public CancellationToken token;

		public PascalExecutionContext parent;

		public InvoiceChildService.SavedRowRemovalScope removal;

		public SavedDeletionScope()
		{
		}

		internal Task DeleteAsync(InvoiceDraftRow removed)
		{
			// Uses the removal's service components with this scope's cloned parent context and
			// its transaction.
			return InvoiceSavedDeletion.Run(this.removal.service.sfz, this.removal.service.sgc, this.removal.service.sga, this.removal.lease.Plan, this.parent, this.removal.scope, this.c, this.tx, this.info, removed, this.token);
		}
	}

	sealed class ChangedFieldScope
	{
		public XmlForm form;

		public PascalExecutionContext context;

		public ChangedFieldScope()
		{
		}

		/// <summary>
		/// Returns true when no field matches key case-insensitively and is writable. On a
		/// dk_faktury_pr form, id_dokumentu always counts as not editable. For example, key
		/// "ID_DOKUMENTU" there gives true even if the field is not read-only.
		/// </summary>
		internal bool IsNotEditable(string key)
		{
			return !this.form.Fields.Any(delegate(FormField field)
			{
				if(!field.Name.Equals(key, StringComparison.OrdinalIgnoreCase) || field.ReadOnly) return false;
				return this.form.Table != "dk_faktury_pr" || !field.Name.Equals("id_dokumentu", StringComparison.OrdinalIgnoreCase);
			});
		}

		internal bool IsChangedCorrectionLink(KeyValuePair<string, string> pair)
		{
			// A null value and a key missing from the context both count as "". So
			// ("id_korekty_pr", null) against a context without that key gives false.
			return new string[]{ "id_korekty_pr", "id_korekty_prf" }.Contains<string>(pair.Key, StringComparer.OrdinalIgnoreCase) && (pair.Value ?? "")!=this.context.Values.GetValueOrDefault(pair.Key, "");
		}
	}

	sealed class PairFieldScope
	{
		public KeyValuePair<string, string> pair;

		public PairFieldScope()
		{
		}

		internal bool MatchesPair(FormField field)
		{
			return field.Name.Equals(this.pair.Key, StringComparison.OrdinalIgnoreCase);
		}
	}

	sealed class HintSelectionScope
	{
		public SourceChildHintSelectRequest request;

		public InvoiceChildService.ChildState state;

		public PascalExecutionContext context;

		public InvoiceChildService.ChildHintSelection selection;

		public SourceAutoHints.Row choice;

		public NativeConfirmationSessions.Reply? confirmation;

		public List<HookRun> runs;

		public HintSelectionScope()
		{
		}

		internal bool IsChoice(SourceAutoHints.Row row)
		{
			return row.Public.Id == this.request.ChoiceId;
		}

		internal async Task<bool> SelectAsync(Action<bool> bind)
		{
			bind(true);
			// bind is called with true before the search and with false before the selection is
			// applied.
			IReadOnlyList<SourceAutoHints.Row> all=SourceAutoHints.Search(this.state.Plan, this.context, this.selection.Prompt, this.selection.Query);
			SourceAutoHints.Row[] rows=all.Where(row => row.Identity == this.choice.Identity).ToArray();
			// Exactly one row must still carry the chosen Identity. Zero or several matches mean
			// the hints changed since the choice was offered.
			if(rows.Length!=1) throw InvoiceChildService.ChildHintChanged();
			bind(false);
			InvoiceFormPascalHost host=(InvoiceFormPascalHost)this.context.Host!;
			// Each question is answered from the supplied reply. Without a reply,
			// NativeFormConfirmation is thrown carrying the question, so it can be shown to the
			// user. The cast requires the context's host to be an InvoiceFormPascalHost.
			host.ConfirmSourceAction=(arguments => this.confirmation?.Answer(NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite)) ?? throw new NativeFormConfirmation(NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite)));
			host.BindSourceInputs(q=> this.confirmation?.AnswerInput(q) ?? throw new NativeFormConfirmation(q));
			SourceAutoHints.Select(this.state.Plan, this.context, this.selection.Prompt, rows[0], this.runs);
			// A reply that was supplied but never consumed means the selection no longer asks the
			// same question, so this is treated as a changed hint.
			if(this.confirmation!=null && !this.confirmation.Used) throw InvoiceChildService.ChildHintChanged();
			this.state.Plan.ValidateFields(this.context);
			return await Task.FromResult(true);
		}
	}

	sealed partial class ChildStateScope<T>
	{
		public InvoiceChildService service;

		public FormSessions.Lease lease;

		public InvoiceChildService.ChildState state;

		public LicenseStatus license;

		public PascalExecutionContext context;

		public SourceAutoHints.Prompt prompt;

		public PascalExecutionContext parent;

		public InvoiceDraftSnapshot snapshot;

		public bool readOnly;

		public Func<Action<bool>, Task<T>> action;

		public ChildStateScope()
		{
		}

		internal bool IsFormTable(XElement t)
		{
			if((string?)t.Attribute("name") != this.state.Plan.Form.Table) return false;
			// A table without an idname attribute counts as "default". For example, <table
			// name="dk_faktury_pr"/> matches only when the form's Variant is "default".
			return ((string?)t.Attribute("idname") ?? "default") == this.state.Plan.Form.Variant;
		}

		internal bool IsChangedValue(KeyValuePair<string, string> pair)
		{
			// A key missing from the state context is compared as "", so an empty incoming value
			// for it is not a change.
			return pair.Value != this.state.Context.Values.GetValueOrDefault(pair.Key, "");
		}
	}
}
