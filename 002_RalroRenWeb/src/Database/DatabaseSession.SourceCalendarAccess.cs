/*
 * Authorizes calendar views built on a business table and maps calendar events to the form records
 * behind them. AuthorizeSourceCalendarAsync is the shared gate. It checks identity, license,
 * navigation conditions, hidden modules and fields, table access and the definition revision. It
 * then packs the results into an AuthorizedCalendar, which later steps ask for physical column
 * names, date storage, row restrictions and bound SQL. Each public entry point calls it first and
 * then reads the definition again through the supplied delegate, failing with 409 if the revision
 * moved during the awaits.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
	/// <summary>
	/// Checks run in a fixed order: identity, list permission, license, conditions and hidden
	/// entries, then the fingerprint, then write rights. An account without access therefore gets
	/// 403 before it learns whether its fingerprint is stale. A non-null writeAction needs role 0,
	/// a writable license and the action named in the item's actions.
	/// </summary>
	private async Task<AuthorizedCalendar> AuthorizeSourceCalendarAsync(System.Data.Common.DbConnection c,
							System.Data.Common.DbTransaction? tx, ConnectionInfo info, Func<SourceCalendarOrigin> current,
							string scope, string fingerprint, CancellationToken token, string? writeAction = null)
	{
		// Keep the diagnostic context around the complete authorization, so that
		// every exit, including an early one, restores the outer context.
		var notice = current();
		var item = notice.Item;
		var calendar = notice.Calendar;
		using var origin = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Bind(item.XmlSource);
		var (identity, role) = await WorkspaceIdentity(c, tx, info, scope, token);
		await RequireFormScopeAsync(c, tx, info, item.Module, calendar.Table + ":calendar",
							 "List", null, token);
		// A missing license service denies with 403 rather than treating the account as
		// unlicensed.
		var license = _licenses is null ? throw new ApiException(403, "license_required",
							"Brakuje licencji.") : await _licenses.StatusAsync(token);
		_programs?.RequireBookmark(item.Bookmark, license);
		// Conditions from the item, the calendar and each of its rules are merged so that one
		// catalog read and one permission read cover all of them.
		var conditions = NavigationReadRequirements.Conditions(item)
							 .Concat(calendar.Conditions)
							 .Concat(calendar.Rules.SelectMany(rule => rule.Conditions))
							 .Distinct().ToArray();
		// Only the table lists of the event and resource queries are used here, together with the
		// item's parent table. They are de-duplicated case-insensitively.
		var identifiers = RalroRen.Web.Navigation.SourceCalendarQuery.Events(calendar,
							 null, null).Tables
		  .Concat(calendar.Resource is null
							 ? [] : RalroRen.Web.Navigation.SourceCalendarQuery.Resources(calendar).Tables)
		  .Concat(item.Table is null ? [] : new[] { item.Table })
							 .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		var tables = await ReadChildCatalogAsync(c, tx, info.Database, conditions, identifiers, token);
		var permissions = await ReadNavigationPermissionContextAsync(c, tx, info.Database, tables,
							 identity.User.Id, token, conditions, calendar.Table, false);
		// The rejection is computed from the item and calendar conditions only; rule conditions
		// were used just for the reads above.
		var rejection = NavigationConditions.Rejection(
							 [.. item.Conditions.Concat(calendar.Conditions).Distinct()], license, permissions);
		// Every one of these cases denies with the same 403, with a specific condition message
		// replacing the generic text when there is one. Both the menu key without a name and the
		// entry key with the item's name are checked, so hiding either one blocks the calendar.
		if (!license.CanUse || rejection is not null
							 || _programs?.AllowsModule(item.Module, license, true) == false
							 || permissions.ModuleAccess.HiddenModules.Contains(item.Module)
							 || permissions.ModuleAccess.HiddenMenuEntries.Contains(
								 ModuleAccessCatalog.MenuKey(item.Module, item.Menu, null))
							 || permissions.ModuleAccess.HiddenMenuEntries.Contains(
								 ModuleAccessCatalog.MenuKey(item.Module, item.Menu, item.Name)))
			throw new ApiException(403, "calendar_access",
							 rejection ?? "Kalendarz nie jest dostępny dla bieżącego konta.");
		// The fingerprint must equal the revision of the definition read at the start of this
		// method.
		if (fingerprint != notice.Revision) throw new ApiException(409,
							 "calendar_source_changed", "Definicja kalendarza zmieniła się. Otwórz go ponownie.");
		if (writeAction is not null
							 && (role != 0 || license.ReadOnly
							 || !item.Actions.Contains(writeAction, StringComparer.Ordinal)))
			throw new ApiException(403, "calendar_readonly",
							 "Brak prawa wykonania tej akcji kalendarza.");
		// The calendar table and the parent table are checked as verified and must be readable.
		await RequireTableAllowedAsync(calendar.Table, token, verified: true);
		RequireTableReadAccess(calendar.Table);
		var parent = item.Table;
		if (parent is not null)
		{
			await RequireTableAllowedAsync(parent, token, verified: true);
			RequireTableReadAccess(parent);
		}

		var schema = await ReadUtilityColumnsAsync(c, tx, info.Database, calendar.Table, token);
		// A table with no columns or with more than 512 columns is rejected before any query is
		// built from it.
		if (schema.Count > 512 || schema.Count == 0)
			throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad("Źródło kalendarza nie ma obsługiwanego schematu.");
		var query = RalroRen.Web.Navigation.SourceCalendarQuery.Events(calendar, schema.Keys);
		var resources = calendar.Resource is null
							 ? null : RalroRen.Web.Navigation.SourceCalendarQuery.Resources(calendar);
		RequireCalendarProjectionAccess(item, calendar, query, resources, license, permissions);
		// Every table of each plan must be allowed, but only the plan's primary tables must also
		// be readable; joined tables are checked without the verified flag.
		foreach (var plan in resources is null ? [query] : (SourceReadTableQuery[])[query, resources])
			foreach (var table in plan.Tables)
			{
				await RequireTableAllowedAsync(table, token, plan.PrimaryTables.Contains(table));
				if (plan.PrimaryTables.Contains(table)) RequireTableReadAccess(table);
			}
		// The context starts empty, with record "0" and the List action, and carries the user and
		// branch ids; later Bind calls use it to fill query parameters.
		var state = new Pascal.PascalExecutionContext(new Dictionary<string, string>(), "0",
									 calendar.Table, "List") { LoginIdentity = new Pascal.PascalLoginIdentity(identity.User.Id, identity.Branch?.Id) };
		var authorized = new AuthorizedCalendar(notice, identity, role, license,
							 permissions, schema, query, resources, state);
		if (calendar.DeclaredDateStorage.HasValue)
		{
			authorized.Storage(calendar.StartField);
			authorized.Storage(calendar.EndField);
		}

		return authorized;
	}

	/// <summary>
	/// Names are matched against bare identifier tokens taken from the event and resource SQL,
	/// compared case-insensitively on the last dot segment. Example: a hidden field with
	/// PhysicalColumn "t.owner_id" denies the calendar if owner_id appears anywhere in either SQL
	/// text.
	/// </summary>
	private static void RequireCalendarProjectionAccess(
		RalroRen.Web.Navigation.NavigationItem item,
		RalroRen.Web.Navigation.SourceCalendarDefinition source,
		SourceReadTableQuery query, SourceReadTableQuery? resources,
		RalroRen.Web.Licensing.LicenseStatus license,
		RalroRen.Web.Navigation.NavigationPermissionContext permissions)
	{
		// A field hidden from the current account must deny the whole calendar
		// source when the calendar query references it, rather than show blank text.
		var selected = item.Fields.Where(field => RalroRen.Web.Navigation.NavigationConditions
							 .Rejection(field.Conditions, license, permissions) is not null)
		  .SelectMany(field => new[] { field.PhysicalColumn, field.DataColumn, field.Name })
							 .OfType<string>().Where(name => name.Length != 0).ToArray();
		if (selected.Length == 0) return;
		var references = System.Text.RegularExpressions.Regex
		  .Matches(query.Sql + "\n" + resources?.Sql, @"[A-Za-z_][A-Za-z0-9_]*",
							 System.Text.RegularExpressions.RegexOptions.CultureInvariant)
		  .Select(match => match.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// The id, owner filter, user and branch fields count as referenced even when they are
		// absent from the SQL text; empty names are dropped.
		references.UnionWith(new[] { "id", source.FilterOwnerField, source.UserField,
							 source.BranchField }.Select(name => name.Split('.').Last()).Where(name => name.Length != 0));
		// A planner whose user option opc_tsr is "1" also uses add_id_users, so a hidden field of
		// that name blocks it.
		if (source.Kind == "planner"
							 && permissions.UserOptions?.GetValueOrDefault("opc_tsr") == "1")
			references.Add("add_id_users");
		var unavailable = selected.FirstOrDefault(name => references.Contains(name.Split('.').Last()));
		if (unavailable is not null)
			throw new ApiException(403, "calendar_field_access",
							 $"Kalendarz wymaga pola „{unavailable}”, które jest niedostępne dla bieżącego konta.");
	}

	/// <summary>
	/// Only the listed formats, parsed with the invariant culture, are accepted; anything else is a
	/// 400.
	/// </summary>
	/// <summary>The date and time forms a calendar form sends, the same that stored dates are read in.</summary>
	private static readonly string[] CalendarDateFormats = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFF"];

	/// <summary>A stored calendar date in the column's storage form (date and time, or Unix seconds).</summary>
	private static DateTime? ReadCalendarDate(RalroRen.Web.Navigation.SourceCalendarDateStorage storage, System.Data.Common.DbDataReader reader, int index)
		=> reader.IsDBNull(index) ? null : RalroRen.Web.Navigation.SourceCalendarQuery.DateValue(RalroRen.Web.Navigation.SourceCalendarQuery.Text(reader.GetValue(index)), storage);

	internal static DateTime CalendarFormDate(string text)
	{
		// The parse is exact. A date-only form gives midnight, the last form accepts up to six
		// fractional digits, and the result's kind is unspecified, so comparisons are plain
		// wall-clock comparisons.
		if (!DateTime.TryParseExact(text,
							 CalendarDateFormats, System.Globalization.CultureInfo.InvariantCulture,
							 System.Globalization.DateTimeStyles.None, out var value))
			throw new ApiException(400, "calendar_dates",
							 "Wybierz poprawną datę i czas w formacie RRRR-MM-DD GG:MM:SS.");
		return value;
	}

	/// <summary>
	/// The eventId is matched against the calendar's IdField, but the method returns the row's id
	/// column. Example: if IdField maps to a code column, event "A7" returns the id of the single
	/// visible row whose code is A7.
	/// </summary>
	private async Task<string> SourceCalendarRecordAsync(System.Data.Common.DbConnection c,
							 System.Data.Common.DbTransaction? tx, AuthorizedCalendar access, string eventId,
							 CancellationToken ct)
	{
		// Event ids must be between 1 and 128 characters long.
		if (eventId.Length is 0 or > 128)
			throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad("Niepoprawny identyfikator zdarzenia.");
		access.Physical("id");
		var source = access.Origin.Calendar;
		var cbase = access.Physical(source.IdField);
		// The query adds the id column, is bound with record "0" and the authorization state, and
		// then passes through the row restriction. An event outside that restriction therefore
		// reads as missing (404).
		var query = access.RestrictRows(
							 RalroRen.Web.Navigation.SourceCalendarQuery.Events(source, access.Schema.Keys,
							 ["id"]).Bind("0", access.State));
		// LIMIT 2 is enough to tell a single match from several.
		var sql = SourceReadTableQuery.AddWhere(query.Sql,
							 $"{Identifier(source.Table)}.{Identifier(cbase)}=@calendarEventId") + " LIMIT 2";
		await using var command = CreateCommand(c, tx, sql);
		foreach (var parameter in query.Parameters)
			Providers.BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
		Providers.BusinessDb.AddWithValue(command.Parameters, "@calendarEventId", eventId);
		await using var lease = await MySqlReadLease.OpenAsync(command, ct,
							 behavior: System.Data.CommandBehavior.Default);
		var reader = lease.Reader;
		if (!await reader.ReadAsync(ct)) throw new ApiException(404, "calendar_record_missing",
							 "Pozycja nie istnieje lub nie należy do bieżącego kalendarza.");
		var record = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
		// Only the id column is kept, either bare or qualified with the calendar table; TryAdd
		// keeps the first if both appear.
		for (var index = 0; index < reader.FieldCount; index++)
			if (reader.GetName(index).Equals("id", StringComparison.OrdinalIgnoreCase)
							 || reader.GetName(index).Equals(source.Table + ".id", StringComparison.OrdinalIgnoreCase))
				record.TryAdd(reader.GetName(index),
							 reader.IsDBNull(index) ? null : SqlTextValue.Value(reader.GetValue(index)));
		var id = RalroRen.Web.Navigation.SourceCalendarTemplate.Value(record, "id", source.Table);
		if (id.Length == 0) throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad("Źródłowy wiersz kalendarza nie zawiera klucza formularza id.");
		// A second row means IdField is not unique within this calendar. The empty-id check runs
		// first, so a first row without an id fails as a definition error instead.
		if (await reader.ReadAsync(ct))
			throw new ApiException(422, "calendar_record_ambiguous",
							 "Identyfikator zdarzenia wskazuje wiele rekordów. Sprawdź mapowanie IDField kalendarza.");
		return id;
	}

	/// <summary>
	/// An eventId of "0" opens a new record and needs add, a move needs edit, and opening an
	/// existing event without a move needs no write right. The target's edit flag uses the same
	/// rule as write authorization.
	/// </summary>
	internal Task<SourceCalendarTarget> PrepareSourceCalendarFormAsync(Func<SourceCalendarOrigin> current, string scope,
							string fingerprint, string eventId, bool move, CancellationToken ct)
		=> ReadAsync(async (c, tx, info, token) =>
		{
			// Creating needs the add action and moving needs the edit action.
			var access = await AuthorizeSourceCalendarAsync(c, tx, info, current, scope,
									 fingerprint, token, writeAction: eventId == "0" ? "add" : move ? "edit" : null);
			var source = access.Origin.Calendar;
			var recordId = eventId == "0" ? "0"
							 : await SourceCalendarRecordAsync(c, tx, access, eventId, token);
			var target = new SourceCalendarTarget(access.Origin, recordId, access.Physical(source.StartField),
									 access.Physical(source.EndField), access.Storage(source.StartField),
									 access.Storage(source.EndField), access.Role == 0
									 && !access.License.ReadOnly && access.Origin.Item.Actions.Contains("edit", StringComparer.Ordinal));
			// The definition is read again after all awaits, so a reload during the database work
			// fails instead of returning a target for a replaced definition.
			if (current().Revision != access.Origin.Revision)
				throw new ApiException(409, "calendar_source_changed",
									 "Definicja kalendarza zmieniła się podczas otwierania.");
			return target;
		}, ct);

	/// <summary>
	/// Runs on the caller's connection and transaction. checkRow ties the form to the bound record,
	/// event, resource and owner. write demands add or edit, and for an existing row it requires
	/// that the stored dates still equal the ones the client saw.
	/// </summary>
	internal async Task RequireSourceCalendarFormAsync(System.Data.Common.DbConnection c,
							System.Data.Common.DbTransaction? tx, ConnectionInfo info, Func<SourceCalendarOrigin> current,
							SourceCalendarFormBinding binding, string formTable, string recordId,
							CancellationToken ct, bool checkRow = false, bool write = false)
	{
		var access = await AuthorizeSourceCalendarAsync(c, tx, info, current, binding.Scope,
							 binding.Fingerprint, ct, write ? recordId == "0" ? "add" : "edit" : null);
		var source = access.Origin.Calendar;
		// The form must use the calendar's own table, and with checkRow it must also use the
		// record the binding was issued for.
		if (formTable != source.Table || (checkRow && recordId != binding.RecordId))
			throw new ApiException(403, "calendar_form_source",
							 "Formularz nie odpowiada źródłu kalendarza.");
		// Resolving the event again detects an IdField value that now leads to a different row
		// than when the form was opened.
		if (checkRow && recordId != "0"
							 && await SourceCalendarRecordAsync(c, tx, access, binding.EventId, ct) != recordId)
			throw new ApiException(409, "calendar_record_changed",
							 "Powiązanie zdarzenia z rekordem zmieniło się. Odśwież kalendarz.");
		if (checkRow && binding.Resource is not null)
		{
			var selected = source.Resource
							 ?? throw RalroRen.Web.Navigation.SourceCalendarDefinition.Bad("To źródło nie udostępnia zasobów.");
			// The resource query is bound like the event query and narrowed to the chosen resource
			// id.
			var bound = access.Resources.Bind("0", access.State);
			await using var command = CreateCommand(c, tx,
							 SourceReadTableQuery.AddWhere(bound.Sql,
							 $"{Identifier(selected.Table)}.`id`=@selectedResource") + " LIMIT 2");
			foreach (var item in bound.Parameters)
				Providers.BusinessDb.AddWithValue(command.Parameters, item.Name, item.Value ?? DBNull.Value);
			Providers.BusinessDb.AddWithValue(command.Parameters, "@selectedResource", binding.Resource);
			await using (var lease = await MySqlReadLease.OpenAsync(command, ct,
							 behavior: System.Data.CommandBehavior.Default))
			{
				var reader = lease.Reader;
				// Exactly one row must come back: none means the resource is not visible, and two
				// mean its id is not unique.
				if (!await reader.ReadAsync(ct) || await reader.ReadAsync(ct))
					throw new ApiException(422, "calendar_resource_missing",
									 "Wybierz zasób dostępny w bieżącym kalendarzu.");
			}

		}
		// The owner is checked only on row checks and writes.
		if (binding.Owner is not null && (checkRow || write))
			await RequireCalendarOwnerAsync(c, tx, info, access, binding.Owner, ct);
		// Dates are compared only for updates of existing rows where both expected values were
		// sent.
		if (write && binding.ExpectedStart is not null && binding.ExpectedEnd is not null && recordId != "0")
		{
			var first = access.Physical(source.StartField);
			var last = access.Physical(source.EndField);
	 // Every write takes a row lock, so the comparison below holds
	 // until the transaction ends.
	 var sql = $"SELECT {Identifier(first)},{Identifier(last)} FROM {Qualified(info.Database, source.Table)} WHERE `id`=@id FOR UPDATE";
			await using var command = CreateCommand(c, tx, sql);
			Providers.BusinessDb.AddWithValue(command.Parameters, "@id", recordId);
			await using var lease = await MySqlReadLease.OpenAsync(command, ct,
							 behavior: System.Data.CommandBehavior.Default);
			var reader = lease.Reader;
			if (!await reader.ReadAsync(ct))
				throw new ApiException(404, "calendar_record_missing",
								 "Pozycja kalendarza została usunięta.");
			// Both sides are compared as DateTime values, so a "T" against a space does not count
			// as a change. A malformed expected value fails with 400 from CalendarFormDate.
			if (ReadCalendarDate(access.Storage(first), reader, 0) != CalendarFormDate(binding.ExpectedStart!)
								 || ReadCalendarDate(access.Storage(last), reader, 1)
								 != CalendarFormDate(binding.ExpectedEnd!))
				throw new ApiException(409, "calendar_task_changed",
								 "Termin pozycji zmienił się. Odśwież kalendarz i spróbuj ponownie.");
		}
		if (current().Revision != access.Origin.Revision)
			throw new ApiException(409, "calendar_source_changed",
							 "Definicja kalendarza zmieniła się podczas operacji.");
	}

	/// <summary>
	/// The fingerprint passed to authorization is the revision snapshot taken here, so it fails
	/// only if the definition changed between the two reads.
	/// </summary>
	internal Task<SourceCalendarOptions> SourceCalendarOptionsAsync(Func<SourceCalendarOrigin> current, string scope,
							CancellationToken ct)
		=> ReadAsync(async (c, tx, info, token) =>
		{
			var snapshot = current();
			var access = await AuthorizeSourceCalendarAsync(c, tx, info, current, scope,
						 snapshot.Revision, token);
			var source = access.Origin.Calendar;
			// The results are discarded, but the id, start and end mappings are still resolved
			// before options are built.
			access.Physical(source.IdField);
			access.Storage(source.StartField);
			access.Storage(source.EndField);
			// Add and edit follow the write rule: role 0, a writable license and the action listed
			// on the item.
			var allowAdd = access.Role == 0 && !access.License.ReadOnly
							 && access.Origin.Item.Actions.Contains("add");
			var allowEdit = access.Role == 0 && !access.License.ReadOnly
							 && access.Origin.Item.Actions.Contains("edit");
			// When DefaultPage is 0 this flag is true and no message is sent. Page 1 and every
			// other page each get their own message.
			var notYet = source.DefaultPage == 0;
			if (current().Revision != snapshot.Revision)
				throw new ApiException(409, "calendar_source_changed",
									 "Definicja kalendarza zmieniła się podczas otwierania.");
			// The owner filter is offered only when the last segment of the owner field is an
			// actual column. The resource caption is null without resources and falls back to
			// "Zasób" when it is empty.
			return new SourceCalendarOptions(scope, snapshot.Revision, source.Caption, source.Positions,
			 source.DefaultPage, allowAdd, allowEdit,
								 source.ShowUsers, source.FilterOwnerField.Length > 0
									 && access.Schema.ContainsKey(source.FilterOwnerField.Split('.').Last()),
								 source.StatusField.Length > 0,
			 source.StatusField,
								 source.Resource is null ? null
									 : source.Resource.Caption.Length > 0 ? source.Resource.Caption : "Zasób",
								 notYet, notYet ? null
									 : source.DefaultPage == 1
									 ? "Widok Plan dzienny wymaga jeszcze obsługi odrębnej siatki dni."
									 : "Widok Planowanie wymaga jeszcze odrębnego planera dziennego z zasobami.")
			{ Kind = source.Kind, Variants = access.Origin.Variants };
		}, ct);
}
