/*
 * Adds two nested helpers to the form service. QuickTextSaveScope saves one text or binary field
 * of an existing record: it checks scope, layout visibility, the version the client read and the
 * field's rules, then issues a single UPDATE, writes an audit entry, rereads the row and returns
 * the stored value with the new version. ReceiptInvoiceScope holds one branch, document id,
 * connection, transaction and audit identity, and offers helpers to read, lock, copy and update
 * rows tied to that document through id_faktury. Both run all their SQL on the connection and
 * transaction handed to them.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService(BusinessDatabase database, FormLibrary library, SourceOperatorStore operators, SourceDocumentNumberService numbers, LegacyFormLayoutService layouts, DocumentOperatorService documentOperators, SourcePdfService pdf, IHttpClientFactory client, NavigationPermissionService permissions, TimeProvider clock, PrintJobService? print = null, SourceLabelService? labels = null)
{
	/// <summary>
	/// Explicit fields copied from the primary constructor so the nested scopes can reach them as
	/// owner.permissions and owner.clock.
	/// </summary>
	private readonly NavigationPermissionService permissions = permissions;
	private readonly TimeProvider clock = clock;

	private sealed partial class QuickTextSaveScope
	{
		/// <summary>
		/// Checks run first and the UPDATE runs only after every check has passed, so a rejected
		/// request never writes anything; all reads and writes share the caller's transaction.
		/// </summary>
		public async Task<QuickTextResult> HelloAsync(
			FormService owner,
			DbTransaction? transaction,
			QuickTextRequest request,
			QuickTextLease lease,
			LicenseStatus license,
			LegacyFormProgram plan,
			XmlForm form,
			SourceFormScope scope,
			PascalExecutionContext context,
			ConnectionInfo info,
			DbConnection c,
			string module,
			string key,
			string? id,
			FormField field,
			string value,
			CancellationToken token)
		{
			_ = await owner.permissions.RequireFormScopeAsync(c, transaction, info, module, key, id, scope, token);
			await owner.RequireSourceViewContextAsync(context, form, c, transaction, info, token, true);
			EnsureCurrentAccess();
			var authorization = await owner.permissions.GetNavigationPermissionContextAsync(
				c,
				transaction,
				info,
				token,
				LegacyFormLayoutService.RequiredConditions(plan.Layout),
				formTable: form.Table);
			// The permission context is copied with the session's current field values so layout
			// conditions are evaluated against the record as edited.
			var state = LegacyFormLayoutService.ResolveContext(plan.Layout, license, authorization with
			{
				FieldValues = context.Values
			});
			// Single requires exactly one standard button named save; a hidden save button or an
			// invisible field makes quick text unavailable.
			if (state.StandardButtons.Single(button => button.Name == "save").Hidden
				|| !FormRequiredFields.Visible(field.Name, state, context))
			{
				throw QuickTextUnavailable();
			}
			await RequireTransactionalTable(c, transaction, info.Database, form.Table, token);
			var columns = await Columns(c, transaction, info.Database, form.Table, token);
			var primaryKey = FormPhysicalKey(form, columns).Name;
			var column = columns.SingleOrDefault(col => col.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
			// Only an existing, non-key column of a blob type or one of the listed text types can
			// be quick-saved.
			if (column is null || primaryKey.Equals(field.Name, StringComparison.OrdinalIgnoreCase) || !(SourceBinaryFields.Blob(column.Type) || column.Type is "text" or "mediumtext" or "longtext" or "varchar" or "tinytext"))
			{
				throw QuickTextUnavailable();
			}
			BindStorageTypes(form, columns, context);
			// The true argument differs from the reread further down, which passes false; this
			// read supplies the baseline version and the current stored value.
			var current = await ReadRecord(
				c,
				transaction,
				info.Database,
				form.Table,
				id!,
				true,
				token,
				primaryKey);
			var baseline = Version(current);
			// The stored version must equal both the request's and the lease's, e.g. row version 7
			// with request 7 but lease 6 gives 409.
			if (baseline != request.Version || baseline != lease.Version)
			{
				throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia. Wczytaj go ponownie przed zapisem pola.");
			}
			context.Values[field.Name] = value;
			// A copy of the form holding only this field limits validation and the uniqueness
			// check to it.
			var fieldForm = form with { Fields = [field] };
			FormRequiredFields.Validate(fieldForm, state, context, false, owner.clock);
			await SourceFieldRules.RequireUniqueAsync(
				fieldForm,
				context,
				c,
				transaction,
				info.Database,
				new HashSet<string>(StringComparer.OrdinalIgnoreCase) { field.Name },
				token,
				new Dictionary<string, string> { [field.Name] = column.Type },
				primaryKey);
			var wireValue = WireValue(field, context, current[field.Name]);
			// A null wire value compares as an empty string; when nothing changed the method
			// returns without an UPDATE or an audit entry.
			if (value == (wireValue ?? ""))
			{
				return new(wireValue, baseline);
			}
			var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
			{
				[field.Name] = SourceBinaryFields.Storage(field, column.Type, value, current[field.Name], alreadyStored: true)
			};
			// Managed columns are added beside the edited field and written in the same statement.
			AddManagedValues(values, form, columns, context.Values, scope);
			var user = owner.permissions.AdministrationUser ?? throw new ApiException(401, "form_login_required", "Zaloguj się przed zapisem formularza.");
			var audit = await LegacyRecordAudit.CaptureAsync(c, transaction, info.Database, false, token);
			// Parameter names follow dictionary order, e.g. the field plus one managed column
			// gives SET field=@v0,managed=@v1. The loop below binds values.Values in that same
			// order.
			var sets = values.Keys.Select((name, index) => DatabaseSession.Identifier(name) + "=@v" + index.ToString());
			var table = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(form.Table);
			await using (var save = DatabaseSession.Command(c, transaction,
				$"UPDATE {table} SET {string.Join(',', sets)} WHERE {DatabaseSession.Identifier(primaryKey)}=@id"))
			{
				var n = 0;
				foreach (var parameter in values.Values) BusinessDb.AddWithValue(save.Parameters, "@v" + n++.ToString(), parameter);
				BusinessDb.AddWithValue(save.Parameters, "@id", id);
				await save.ExecuteNonQueryAsync(token);
			}
			// The cache is invalidated only when dk_variables is saved, and only once the
			// transaction commits.
			if (form.Table == "dk_variables"
				&& SourceVariableCache.TryGet(info, transaction, out var cached))
			{
				cached.InvalidateAfterCommit(transaction);
			}
			// The row is read again so the returned value and version reflect what the database
			// actually stored.
			var source = await ReadRecord(
				c,
				transaction,
				info.Database,
				form.Table,
				id!,
				false,
				token,
				primaryKey);
			await LegacyRecordAudit.RecordAsync(c, transaction, info.Database, audit, user, scope.BranchId, form.Table, id!, form.Variant, false, true, token);
			EnsureCurrentAccess();
			owner.RequireSourceViewRevision(context, form);
			var saved = WireValue(field, context, source[field.Name]);
			// The session keeps the saved value, with null stored as an empty string, before its
			// state is validated.
			context.Values[field.Name] = saved ?? "";
			FormSessions.ValidateState(context);
			return new(saved, Version(source));
		}
	}

	private sealed partial class ReceiptInvoiceScope(
		FormService owner,
		string branch,
		string id,
		ConnectionInfo info,
		DbConnection c,
		DbTransaction tx,
		CancellationToken ct,
		LicenseStatus license,
		LegacyRestrictions restrictions,
		long? audit,
		ApplicationIdentity auditUser,
		XmlForm form,
		HashSet<string> sourceLines,
		Dictionary<string, string> copies)
	{
		/// <summary>
		/// Rows are read as string arrays; these predicates assume column 1 holds a branch or
		/// source-line id and column 2 a flag.
		/// </summary>
		private bool OutsideBranchOrUnflagged(string[] row)
		{
			return row[1] != branch || row[2] != "1";
		}

		private bool IsNewSourceLine(string[] row)
		{
			return !sourceLines.Contains(row[1]);
		}

		private bool IsOtherBranch(string[] row)
		{
			return row[1] != branch;
		}

		private bool IsCopiedRow(string[] old, string[] saved)
		{
			// A row counts as copied when its old id maps through copies to the new id and every
			// later column matches.
			return copies[old[0]] == saved[0] && old.AsSpan(1).SequenceEqual(saved.AsSpan(1));
		}

		private bool IsCopiedLine(string[] old, string[] saved)
		{
			// Same test for lines: the first column is equal, the second is mapped through copies,
			// and the rest match.
			return old[0] == saved[0] && copies[old[1]] == saved[1] && old.AsSpan(2).SequenceEqual(saved.AsSpan(2));
		}

		private string Identifier(string reportTable)
		{
			return DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(reportTable);
		}

		private async Task<List<string[]>> Sources(string reportTable, string columns)
		{
			// Binary comparison makes the schema and table name lookup case-sensitive.
			await using var metadata = DatabaseSession.Command(c, tx, "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY @table");
			BusinessDb.AddWithValue(metadata.Parameters, "@db", info.Database);
			BusinessDb.AddWithValue(metadata.Parameters, "@table", reportTable);
			// A missing table yields an empty list instead of an error.
			if (await metadata.ExecuteScalarAsync(ct) is null) return [];
			await owner.permissions.RequireTableAllowedAsync(reportTable, ct, serializeAuthorization: true);
			var rows = await ReadRows(
				reportTable,
				columns,
				id,
				activeOnly: true,
				lockRows: true);
			if (rows.Count == 0) return rows;
			// Every returned row id must be updatable; otherwise the form is treated as read-only.
			if (!PascalPermissionScope.CheckMany(PascalPermissionScope.Update, reportTable, [.. rows.Select(row => row[0])])) throw ReadOnlyFormFailure();
			await RequireTransactionalTable(c, tx, info.Database, reportTable, ct);
			return rows;
		}

		private Task<List<string[]>> ReadRows(
			string reportTable,
			string columns,
			string documentId,
			bool activeOnly = false,
			bool lockRows = false)
		{
			// Returns at most 201 rows ordered by id, optionally only active ones and locked FOR
			// UPDATE.
			return ReadQueryAsync(
				$"SELECT {columns} FROM {Identifier(reportTable)} WHERE id_faktury=@source{(activeOnly ? " AND COALESCE(row_status,0)=0" : "")} ORDER BY id LIMIT 201{(lockRows ? " FOR UPDATE" : "")}",
				documentId);
		}

		private Task<List<string[]>> ReceiptLines(string documentId, bool activeOnly = false)
		{
			// Lines are found through their parent document's id_faktury, and they are locked only
			// when activeOnly is set.
			return ReadQueryAsync(
				$"""
				SELECT p.id,p.id_faktury_pr,p.id_dokumentu,p.id_produktu,p.id_magazynu,p.sztuk,p.s_cena_netto,p.s_cena_brutto,p.k_cena_netto
				FROM {Identifier("dk_dokumenty_pr")} p JOIN {Identifier("dk_dokumenty")} d ON d.id=p.id_dokumentu
				WHERE d.id_faktury=@source{(activeOnly ? " AND COALESCE(d.row_status,0)=0" : "")}
				ORDER BY p.id LIMIT 201{(activeOnly ? " FOR UPDATE" : "")}
				""",
				documentId);
		}

		private async Task<string> Copy(string reportTable, string sourceId, IReadOnlyList<Column> schema, Func<string, bool> include, Dictionary<string, string> overrides)
		{
			if (license is not null) await LegacyTableLimits.RequireInsertAsync(c, tx, info.Database, reportTable, restrictions, license, ct, requireLock: true);
			// Copied columns exclude id, the primary key and generated columns. Unique columns are
			// copied only when overridden, and other columns only when include accepts them or an
			// override exists.
			var explicitColumns = schema.Where(column => column.Name != "id" && column.Key != "PRI" && !column.Extra.Contains("VIRTUAL GENERATED", StringComparison.OrdinalIgnoreCase) && !column.Extra.Contains("STORED GENERATED", StringComparison.OrdinalIgnoreCase) && (overrides.ContainsKey(column.Name) || (column.Key != "UNI" && include(column.Name)))).Select(column => column.Name).ToArray();
			var names = explicitColumns.Select(DatabaseSession.Identifier).ToArray();
			// Overridden columns take a parameter and the rest read the source row, e.g.
			// overriding column 2 of [a,b,c] selects a,b,@p2.
			var selected = explicitColumns.Select((name, i) => overrides.ContainsKey(name) ? "@p" + i : names[i]);
			await using var insert = DatabaseSession.Command(c, tx,
				$"INSERT INTO {Identifier(reportTable)} ({string.Join(',', names)}) SELECT {string.Join(',', selected)} FROM {Identifier(reportTable)} WHERE id=@id");
			BusinessDb.AddWithValue(insert.Parameters, "@id", sourceId);
			for (var i = 0; i < explicitColumns.Length; i++)
			{
				if (overrides.TryGetValue(explicitColumns[i], out var value)) BusinessDb.AddWithValue(insert.Parameters, "@p" + i, value);
			}
			var affected = await insert.ExecuteNonQueryAsync(ct);
			// Exactly one inserted row with a positive generated id is required.
			if (affected != 1 || BusinessDb.InsertedId(insert) <= 0) throw ReceiptInvoiceUnavailable();
			var copied = BusinessDb.InsertedId(insert).ToString(CultureInfo.InvariantCulture);
			await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, auditUser, branch, reportTable, copied,
				reportTable == "dk_faktury" ? form.Variant : "sprzedaz", true, true, ct);
			return copied;
		}

		private async Task Set(string reportTable, string rowId, string assignment, string value)
		{
			// assignment is inserted as raw SQL and is expected to refer to @value; exactly one
			// row must change.
			await using var update = DatabaseSession.Command(c, tx,
				$"UPDATE {Identifier(reportTable)} SET {assignment} WHERE id=@id");
			BusinessDb.AddWithValue(update.Parameters, "@id", rowId);
			BusinessDb.AddWithValue(update.Parameters, "@value", value);
			var affected = await update.ExecuteNonQueryAsync(ct);
			if (affected != 1) throw ReceiptInvoiceUnavailable();
		}
	}
}
