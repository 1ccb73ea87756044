/*
 * Reads one page of a navigation list from a MySQL business database for the logged-in application
 * user, or instead counts selectable records or reads a single record chosen by the AI assistant
 * together with its items. Before any rows are read, the method resolves the list definition,
 * reads the table catalog and the permission context, and checks the license, module visibility,
 * branch profile, conditions, sort rules and schema; any failure throws ApiException. It then
 * combines list, panel and group predicates into one WHERE plan and may wrap the table in a
 * derived projection query. After that it takes the assistant path, the count path or the page
 * path. The page path fetches limit+1 rows to detect a following page, formats the cells and
 * strips denied columns, then resolves field options and actions, with optional callbacks around
 * the read.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Rag;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
/// <summary>
/// The result tuple depends on the path taken. Preview is set on a page read, or on an assistant
/// read without an items callback. Skipped is true only when beforeRead returns false.
/// SelectionCount is set when countOnly is true. AssistantItems is set when both assistant and
/// assistantItems are given. The assistant branch is tested before countOnly, so it wins when both
/// are set.
/// </summary>
private async Task<(RowPreview? Preview, bool Skipped, long? SelectionCount, AssistantItemsResult? AssistantItems)> PreviewNavigationCoreAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, NavigationItem sourceDefinition, LicenseStatus license, int limit, int offset, Action<NavigationItem>? resolve, string? sortColumn, bool descending, Func<DbConnection, DbTransaction?, ConnectionInfo, ApplicationLoginResult, CancellationToken, Task<bool>>? beforeRead, Func<ConnectionInfo, ApplicationLoginResult, CancellationToken, Task>? afterRead, Func<RowPreview, CancellationToken, Task<RowPreview>>? present, CancellationToken token, bool countOnly = false, AssistantRecordRead.Selection? assistant = null, Func<DbConnection, DbTransaction?, ConnectionInfo, LicenseStatus, long, CancellationToken, Task<(string Kind, RowPreview Items)>>? assistantItems = null, IReadOnlyDictionary<string, NavigationPanelValue>? panels = null, bool includeCounterRows = false, bool visibleColumnsOnly = false, Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<NavigationItem>>? loadDefinition = null)
{
// Every path needs an application login; without one the call fails with 401 before any database
// work.
var application = _applicationSession ?? throw new ApiException(401, "navigation_login_required",
"Zaloguj się do aplikacji, aby otworzyć moduł.");
// The assistant selection carries the scope it was created in. A new scope is built from the
// administration connection id, the user id and the login time. If the user logged in again,
// LoggedInAt differs, the scopes are unequal, and the call fails with 409.
if (assistant is not null && assistant.Scope != new RagScope(AdministrationConnectionId(info), application.User.Id, application.LoggedInAt))
throw new ApiException(409, "assistant_session_changed",
"Sesja się zmieniła. Otwórz ponownie rozmowę Asystenta AI.")
{ IsUserNotice = true };
// loadDefinition lets the caller re-read the definition on the same connection and transaction;
// otherwise the passed definition is used unchanged.
var current = loadDefinition is null
? sourceDefinition
: await loadDefinition(connection, transaction, info, token);
// The list's own read conditions plus those of every search relation source, deduplicated, decide
// what the catalog and permission reads below must cover.
var requirements = NavigationReadRequirements.Conditions(current);
if (current.SearchRelationSources.Count > 0)
requirements = requirements.Concat(current.SearchRelationSources.SelectMany(
static relation => relation.Conditions)).Distinct().ToArray();
// The catalog is limited to the invoice list's required tables, the projection and filter query
// tables, and the list table itself. Distinct here uses the default case-sensitive string
// comparison.
var tableNames = (current.InvoiceList?.RequiredTables ?? [])
.Concat(current.SourceProjection?.Query.Tables ?? [])
.Concat(current.FilterQuery?.Tables ?? [])
.Append(current.Table).Distinct().ToArray();
var tables = await ReadChildCatalogAsync(connection, transaction, info.Database, requirements,
tableNames, token);
var permissions = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database,
tables, application.User.Id, token, requirements, current.Table);
// When a license service is present, its current status replaces the license snapshot that was
// passed in.
var currentLicense = _licenses is null
? license
: await _licenses.StatusAsync(token);
_programs?.RequireBookmark(current.Bookmark, currentLicense);
// Only count and assistant reads pass this gate; plain page reads skip it. A module hidden from
// the user, or a hidden menu entry keyed at menu level (name null) or at item level, yields 403.
if ((countOnly || assistant is not null) && (!currentLicense.CanUse || permissions.ModuleAccess.HiddenModules.Contains(current.Module)
|| permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(current.Module, current.Menu, null))
|| permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(current.Module, current.Menu, current.Name))))
throw new ApiException(403, "navigation_item_unsupported",
"Odczyt tej listy jest niedostępny w bieżącym profilu.") { IsUserNotice = true };
// The comparisons use == false, so a missing _programs service does not block the module or table
// here. Only the blocked-tables list still applies.
if (assistant is not null && (_programs?.AllowsModule(current.Module, currentLicense) == false
|| _programs?.AllowsTable(current.Table, currentLicense) == false || permissions.ModuleAccess.BlockedTables.Contains(current.Table)))
throw new ApiException(403, "navigation_item_unsupported",
"Wybrany program lub profil nie udostępnia tej listy.") { IsUserNotice = true };
// Branch-limited profiles must match the current branch and the program's form access. They cannot
// open invoice lists or raw native-identity projections at all.
if (permissions.BranchLimitedProfile)
{
await RequireCurrentNavigationBranchAsync(connection, transaction, info.Database, application,
token);
SourceFormProgramAccess.Require(_schemaConfiguration, _programs, currentLicense,
current.Module, [current.Table]);
if (_programs?.AllowsModule(current.Module, currentLicense) == false)
throw new ApiException(403, "navigation_item_unsupported",
"Wybrana wersja programu nie udostępnia tej listy.");
if (current.InvoiceList is not null || current.SourceProjection?.NativeIdentity?.RawProjection is not null)
throw SourceBranchFilter.Invalid();
}
// A non-null rejection message means the list-level conditions fail for this license and
// permission set, and the call fails with 422.
var dataRejection = NavigationConditions.Rejection(current.Conditions, currentLicense, permissions);
if (dataRejection is not null)
throw new ApiException(422, "navigation_item_unsupported", dataRejection);
// For unrestricted profiles, resolve receives the resolved fields here, before any read, and
// receives them again near the end once options and actions are known.
if (!permissions.BranchLimitedProfile)
resolve?.Invoke(NavigationConditions.ResolveFields(current, currentLicense, permissions));
var table = current.Table;
RequireTableReadAccess(table);
if (sortColumn is not null && !current.Sortable)
throw new ApiException(403, "navigation_sort_disabled",
"Źródłowy XML wyłącza sortowanie tej listy.");
// A field is denied when its own conditions fail. Its column key is DataColumn, then
// PhysicalColumn, then Name, compared case-insensitively. The set removes values from the query
// and from the result later on.
var denied = current.Fields
.Where(field => !NavigationConditions.Matches(field.Conditions, currentLicense, permissions))
.Select(field => field.DataColumn ?? field.PhysicalColumn ?? field.Name)
.ToHashSet(StringComparer.OrdinalIgnoreCase);
var sourceProjection = current.SourceProjection;
// ToArray finishes the projection's enumeration before the set is changed, since DeniedShowColumns
// receives the same set that UnionWith modifies.
if (sourceProjection is not null)
denied.UnionWith(sourceProjection.DeniedShowColumns(denied).ToArray());
current.SourceProjection?.NativeIdentity?.ProtectRawOutput(current, denied);
// This check runs after the raw-output protection step, so a sort on any column denied up to this
// point is refused with 403.
if (sortColumn is not null && denied.Contains(sortColumn))
throw new ApiException(403, "navigation_sort_hidden",
"Nie można sortować po kolumnie niedostępnej w bieżącym kontekście.");
// The per-field sort flag is matched against PhysicalColumn or Name with a case-sensitive
// comparison.
if (sortColumn is not null && current.Fields.Any(field => !field.Sortable
&& (field.PhysicalColumn ?? field.Name) == sortColumn))
throw new ApiException(403, "navigation_sort_disabled",
"Źródłowy XML wyłącza sortowanie tej kolumny.");
await RequireTableAllowedAsync(table, token, true);
// The catalog lookup is case-insensitive; a table missing from it yields 404.
var tableInfo = tables.FirstOrDefault(item => item.Name.Equals(table, StringComparison.OrdinalIgnoreCase));
if (tableInfo is null)
throw new ApiException(404, "navigation_table_missing",
"Baza nie zawiera tabeli wskazanej przez źródłowe menu.");
Dictionary<string, UtilityColumn> schema;
try
{
schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, token);
// A view whose column read comes back empty is probed with a zero-row SELECT. That makes the
// server report the view's failure, which the filter below turns into a navigation error when it
// is MySQL error 1356.
if (schema.Count == 0 && tableInfo.Kind == "VIEW")
{
await using var check = CreateCommand(connection, transaction,
$"SELECT * FROM {Qualified(info.Database, table)} LIMIT 0");
await using var view = await MySqlReadLease.OpenAsync(check, token);
}
}
catch (MySqlException exception) when (exception.Number == 1356 && tableInfo.Kind == "VIEW")
{
throw NavigationInvalidView(exception, current, info, currentLicense,
permissions.UserStatus, table);
}
// The table or view must have between 1 and 512 columns. An empty schema left over after a
// successful probe is rejected here as well.
if (schema.Count > 512 || schema.Count == 0)
throw new ApiException(422, "navigation_schema_unsupported",
"Tabela nie ma obsługiwanej liczby pól.");
var ownerColumn = NavigationOwnerColumn(current, schema,
permissions.BranchRestricted || permissions.BranchLimitedProfile);
// When the owner column is not exactly "id", several later steps change. The preview sets
// RecordIdColumn, the row actions are cut down, row colors and thumbnails are skipped, and
// assistant item reads are refused.
var alternateOwnerRead = ownerColumn != "id";
await RequireAlternateJoinedKeyAsync(connection, transaction, info, current, ownerColumn, schema,
token);
// The raw projection is bound to the real column names through a record copy of the definition.
// Output protection and the sort check are then repeated, because the resolved projection can deny
// further columns.
if (current.SourceProjection?.NativeIdentity?.RawProjection?.NeedsPhysicalSchema == true)
{
current = current with
{
SourceProjection = current.SourceProjection.ResolveSchema([.. schema.Keys])
};
current.SourceProjection.NativeIdentity.ProtectRawOutput(current, denied);
if (sortColumn is not null && denied.Contains(sortColumn))
throw new ApiException(403, "navigation_sort_hidden",
"Nie można sortować po kolumnie niedostępnej w bieżącym kontekście.");
}
// Only relation searches whose conditions pass are kept. Their field names are later read as SQL
// text rather than through generic cell formatting.
var searchRelations = current.SearchRelationSources.Where(relation => NavigationConditions.Matches(relation.Conditions, currentLicense, permissions))
.Select(static relation => relation.Field).ToArray();
var declaredRelations = searchRelations.Select(static field => field.Name).ToHashSet(
StringComparer.OrdinalIgnoreCase);
// Local time is taken once, so the list predicate, the panel predicate (which uses its date part)
// and the projection binding all see the same moment.
var readStarted = DateTime.Now;
var nativeIdentity = current.SourceProjection?.NativeIdentity;
var flatNavigation = current.SourceProjection?.FlatNavigation;
// The technical row key is added internally for native identities and cannot be chosen as a user
// sort column.
if (nativeIdentity is not null && sortColumn == "__g5_native_row_key")
throw new ApiException(400, "navigation_sort_invalid",
"Techniczny klucz wiersza nie jest kolumną układu listy.");
// Flat navigation skips the list predicate. Its panel filter is applied inside the derived query
// through FlatPredicate instead.
var listPredicate = flatNavigation is null
? await SourceListPredicateAsync(connection, transaction, info, current, application.User.Id,
readStarted, [.. schema.Keys], token, permissions,
nativeIdentity is not null, ownerColumn)
: new NavigationPredicatePlan("", [], []);
// The group panel entry is left out here because SourceGroups.FilterAsync below reads the group
// selection from the full panels map.
var panelPredicate = await SourcePanelPredicateAsync(current,
panels?.Where(p => p.Key != "source-groups/group").ToDictionary(p => p.Key, p => p.Value),
[.. schema.Keys], application.User.Id, currentLicense, permissions, readStarted.Date,
token, nativeRows: nativeIdentity is not null,
flatRows: flatNavigation is not null, ownerColumn: ownerColumn);
var where = CombineNavigationPredicates(listPredicate, panelPredicate);
var group = await SourceGroups.FilterAsync(connection, transaction, info, this, current, panels,
token);
// The group SQL is ANDed with both sides parenthesised, and its parameters are appended. For
// example, "a=@x" and "g=@g" give "(a=@x) AND (g=@g)"; with an empty WHERE the group SQL stands
// alone.
if (group.Sql.Length > 0)
where = new NavigationPredicatePlan(where.Sql.Length == 0
? group.Sql
: $"({where.Sql}) AND ({group.Sql})",
[.. where.Parameters.Concat(group.Parameters)], where.Columns);
var invoiceList = current.InvoiceList;
if (invoiceList is not null)
{
// Every table the invoice list depends on must exist in the catalog. The error lists all missing
// names, comma separated.
var missing = invoiceList.RequiredTables.Where(name => tables.All(item =>
!item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToArray();
if (missing.Length > 0)
throw new ApiException(422, "invoice_list_dependency_missing",
$"Baza nie zawiera obiektów źródłowej listy faktur: {string.Join(", ", missing)}.");
}
// The invoice list's computed columns are keyed by output name, case-insensitively, so they can be
// both sorted on and selected. Without an invoice list the map is empty.
var projected = invoiceList?.Columns.ToDictionary(c => c.Name, c => c.Expression,
StringComparer.OrdinalIgnoreCase) ?? new(StringComparer.OrdinalIgnoreCase);
var projection = current.SourceProjection;
var showProjection = projection?.ReadOutputNames ?? [];
// A sort column is valid if it is a physical column, an invoice projection column or a projection
// output name; otherwise the call fails with 400.
if (sortColumn is not null && !schema.ContainsKey(sortColumn)
&& !projected.ContainsKey(sortColumn)
&& !showProjection.Contains(sortColumn, StringComparer.OrdinalIgnoreCase))
throw new ApiException(400, "navigation_sort_invalid",
"Tej kolumny nie ma w wybranej tabeli.");
// Without a requested sort, rows are ordered by the owner column descending, or by the technical
// row key for native identities. This default applies only when the owner column exists in the
// schema.
if (sortColumn is null && schema.TryGetValue(ownerColumn, out var id))
{
sortColumn = nativeIdentity is null ? id.Name : "__g5_native_row_key";
descending = true;
}
// beforeRead runs after all checks but before any row, count or assistant read. Returning false
// ends the call with Skipped set. Branch-limited profiles never call it.
if (!permissions.BranchLimitedProfile && beforeRead is not null && !await beforeRead(
connection, transaction, info, application, token))
return (null, true, null, null);
// The table is aliased by its own name so that predicates qualified with the table name still
// resolve. The invoice joins are appended here.
var tableReference = $"{Qualified(info.Database, table)} AS {QuoteIdentifier(table)}{invoiceList?.Joins}";
SourceSqlBoundCommand? derived = null;
var derivedRequiresOwnOwner = false;
IReadOnlyDictionary<string, string> derivedAliases = new Dictionary<string, string>();
if (projection is not null)
{
using (XmlDiagnosticContext.Bind(current.XmlSource))
{
// A branch predicate is built only for branch-restricted users, and only when the filter
// attributes require one given whether id_oddzial exists in the schema. The "where" entry of the
// applied filter is used.
var branchFilter = permissions.BranchRestricted && SourceBranchFilter.RequiresPredicate(
current.FilterAttributes, schema.ContainsKey("id_oddzial"))
? SourceBranchFilter.Apply(current.FilterAttributes, "")["where"]
: null;
if (flatNavigation is not null && panelPredicate.FlatPredicate.Length > 0)
{
branchFilter = branchFilter is null
? panelPredicate.FlatPredicate
: $"({branchFilter}) AND ({panelPredicate.FlatPredicate})";
}
// When this flag is set, the derived query becomes the table reference and the outer WHERE filters
// it. Otherwise count and assistant reads inline the WHERE into the subquery, and page reads apply
// LIMIT inside it.
derivedRequiresOwnOwner = branchFilter is not null || flatNavigation is not null;
var (boundQuery, boundAliases) = projection.ForSchema(schema.Keys,
tables.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase), branchFilter);
SourceListIdentity.RequireOwnerOutput(boundQuery, ownerColumn);
derivedAliases = boundAliases;
// Each projection dependency must appear in the catalog. With a branch filter, a table missing
// from the catalog is still accepted when its columns can be read. The table-allowed check
// receives whether the dependency is a primary table.
foreach (var dependency in boundQuery.Tables)
{
if (!tables.Any(t => t.Name.Equals(dependency,
StringComparison.OrdinalIgnoreCase))
&& (branchFilter is null || (await ReadUtilityColumnsAsync(connection, transaction,
info.Database, dependency, token)).Count == 0))
throw new ApiException(422, "navigation_projection_table_missing",
$"Kolumny listy „{current.Caption}” wymagają tabeli {dependency}.");
await RequireTableAllowedAsync(dependency, token,
boundQuery.PrimaryTables.Contains(dependency));
}
// This context is used only on the plain Bind path below. It carries the list table and the
// logged-in user and branch for date binding.
var dateBinding = new PascalExecutionContext(new Dictionary<string, string>(), "0",
table, "List")
{
LoginIdentity = new PascalLoginIdentity(application.User.Id, application.Branch?.Id)
};
derived = (derivedRequiresOwnOwner || projection.NativeIdentity?.RawProjection is not null)
? SourceListFilter.Bind(boundQuery, application.User.Id, readStarted, permissions,
panelPredicate.FlatValues)
: boundQuery.Bind("0", dateBinding);
if (derivedRequiresOwnOwner)
{
// Derived parameters get a "@branchProjection" prefix, so "@user" becomes "@branchProjectionuser".
// They cannot then collide with same-named WHERE parameters added to the same command. The lookup
// always succeeds because its keys come from the same parameter list.
var parameterNames = derived.Parameters.ToDictionary(
parameter => parameter.Name,
parameter => "@branchProjection" + parameter.Name.TrimStart('@'),
StringComparer.OrdinalIgnoreCase);
derived = new SourceSqlBoundCommand(
NavigationSqlText.Rewrite(derived.Sql,
name => parameterNames.GetValueOrDefault(name, name)),
[.. derived.Parameters.Select(parameter =>
(parameterNames[parameter.Name], parameter.Value))]);
}
// The derived subquery replaces the physical table under the same alias, and the invoice joins are
// not carried over.
tableReference = $"({derived.Sql}) AS {QuoteIdentifier(table)}";
}
}
var whereClause = where.Sql.Length == 0 ? "" : $" WHERE {where.Sql}";
if (assistant is not null)
{
// When the derived query is inlined, the WHERE sits inside the subquery, so an empty WHERE is
// passed to the selection reader to avoid applying it twice.
var inlineDerived = derived is not null && !derivedRequiresOwnOwner;
var assistantSource = inlineDerived
? $"({derived!.Sql}{whereClause}) AS {QuoteIdentifier(table)}"
: tableReference;
var preview = await ReadAssistantSelectionAsync(connection, transaction, assistant, current,
assistantSource, inlineDerived ? "" : where.Sql, where.Parameters, derived, schema, projected,
showProjection, denied, derivedAliases, ownerColumn,
(command, cancellationToken) => OpenNavigationRowsAsync(command, current, info, currentLicense,
permissions.UserStatus, tableInfo, tables, schema.Keys, cancellationToken),
token);
if (assistantItems is null)
return (preview, false, null, null);
// Item reads need an id-owned list and exactly one matching row. A missing row and a row owned by
// another column both give the same not-found error.
if (alternateOwnerRead || preview.Rows.Count == 0)
throw AssistantRecordRead.Invalid("Nie znaleziono dostępnego zapisanego dokumentu pasującego do podanego ID lub numeru.");
if (preview.HasMore || preview.Rows.Count != 1)
throw AssistantRecordRead.Invalid("Numer wskazuje więcej niż jeden dokument. Wyszukaj rekordy i podaj ID wybranego dokumentu.");
var identityRow = preview.Rows[0];
// The record identity is taken from the first column of the single row and converted to long. The
// number is returned only when a "number" column exists and holds a string.
var itemIdentity = Convert.ToInt64(identityRow[0], CultureInfo.InvariantCulture);
var numberIndex = preview.Columns.ToList().IndexOf("number");
var (kind, items) = await assistantItems(connection, transaction, info, currentLicense,
itemIdentity, token);
return (null, false, null, new AssistantItemsResult(itemIdentity,
numberIndex < 0 ? null : identityRow[numberIndex] as string, kind, items));
}
if (countOnly)
{
// A selection count needs a readable owner column; a missing or denied owner column yields 422.
if (!schema.TryGetValue(ownerColumn, out var countId) || denied.Contains(ownerColumn))
{
throw new ApiException(422, "navigation_selection_count",
"Lista nie udostępnia identyfikatora zaznaczanych rekordów.");
}
var selector = $"{QuoteIdentifier(table)}.{QuoteIdentifier(ownerColumn)}";
// Integer owners count when they are greater than 0. Other types, and any raw projection, count
// only when the text is a positive integer without a leading zero: "12" counts, while "012", "0"
// and "-3" do not.
var countPredicate = IntegerType(countId.Type) && nativeIdentity?.RawProjection is null
? $"{selector}>0" : $"CAST({selector} AS CHAR) REGEXP '^[1-9][0-9]*$'";
var inlineDerived = derived is not null && !derivedRequiresOwnOwner;
var countSource = inlineDerived
? $"({derived!.Sql}{whereClause}) AS {QuoteIdentifier(table)}"
: tableReference;
var countWhere = inlineDerived || where.Sql.Length == 0
? countPredicate
: $"({where.Sql}) AND {countPredicate}";
// COUNT(DISTINCT owner) is used when joins, a derived source, a non-primary owner or a composite
// or absent primary key could repeat an owner. For example, a table with a two-column primary key
// counts distinct owners. An exposed native identity counts every row with *.
var distinctOwner = !(nativeIdentity?.Exposed(current, denied, ownerColumn) ?? false)
&& (derived is not null || invoiceList is not null
|| countId.Key != "PRI"
|| schema.Values.Count(column => column.Key == "PRI") != 1);
var countSelector = distinctOwner ? $"DISTINCT {selector}" : "*";
using (OperationTrace.Measure("navigation.selection-count"))
{
await using var countCommand = CreateCommand(connection, transaction,
$"SELECT COUNT({countSelector}) FROM {countSource} WHERE {countWhere}");
foreach (var parameter in where.Parameters) BusinessDb.AddWithValue(countCommand.Parameters,
parameter.Name, parameter.Value ?? DBNull.Value);
if (derived is not null) foreach (var parameter in derived.Parameters)
BusinessDb.AddWithValue(countCommand.Parameters, parameter.Name, parameter.Value);
await using var countReader = await OpenNavigationRowsAsync(countCommand, current, info,
currentLicense, permissions.UserStatus, tableInfo, tables, schema.Keys, token);
await countReader.Reader.ReadAsync(token);
return (null, false, countReader.Reader.GetInt64(0), null);
}
}
// The page order is the sort column with its direction, then the remaining primary key columns
// without a direction, then the technical key in the sort direction, then the flat tie-breakers.
// For example, sorting by data DESC with key id gives ORDER BY `data` DESC,`id`.
var keys = await ReadPrimaryKeyAsync(connection, transaction, info.Database, table,
token);
var keyOrder = new List<string>();
if (sortColumn is not null)
keyOrder.Add(
$"{QuoteIdentifier(schema.TryGetValue(sortColumn, out var requested) ? requested.Name : sortColumn)}"
+ $"{(descending ? " DESC" : " ASC")}");
keyOrder.AddRange(keys.Where(p => !p.Equals(sortColumn,
StringComparison.OrdinalIgnoreCase)).Select(QuoteIdentifier));
if (nativeIdentity is not null && sortColumn != "__g5_native_row_key")
keyOrder.Add($"{QuoteIdentifier("__g5_native_row_key")}"
+ $"{(descending ? " DESC" : " ASC")}");
if (flatNavigation is not null)
keyOrder.AddRange(flatNavigation.TieBreakers.Select(QuoteIdentifier));
var order = keyOrder.Count == 0 ? "" : $" ORDER BY {string.Join(',', keyOrder)}";
var direction = descending ? " DESC" : " ASC";
// For native identities, the text form of the technical key is appended as a final tie-breaker in
// the same direction.
var readOrder = nativeIdentity is null ? order
: $"{order},{SourceListIdentity.TextKey(QuoteIdentifier("__g5_native_row_key"))}{direction}";
// Visible image fields are selected as NULL; their content is supplied later as thumbnails rather
// than read as raw bytes.
var binaryColumns = current.Fields.Where(field => field.Visible
&& field.DisplayFormat == "image" && field.PhysicalColumn is not null)
.ToArray();
var imageColumns = binaryColumns.Select(field => field.PhysicalColumn!)
.ToHashSet(StringComparer.OrdinalIgnoreCase);
IEnumerable<UtilityColumn> selectedColumns = schema.Values;
if (visibleColumnsOnly)
{
// With visibleColumnsOnly, "id" is always included and denied names are dropped. Any name missing
// from the schema yields 422, and the sort column must be among the visible ones.
var visible = current.Fields.Where(field => field.Visible)
.Select(field => field.PhysicalColumn ?? field.Name).Prepend("id")
.Distinct(StringComparer.OrdinalIgnoreCase)
.Where(name => !denied.Contains(name))
.ToArray();
if (visible.Any(name => !schema.ContainsKey(name)))
throw new ApiException(422, "creator_legacy_schema",
$"Brakuje kolumn listy w tabeli {table}. Zaktualizuj strukturę projektu.");
if (sortColumn is not null && !visible.Contains(sortColumn, StringComparer.OrdinalIgnoreCase))
throw new ApiException(400, "navigation_sort_invalid",
"Wybierz widoczną kolumnę sortowania.");
selectedColumns = visible.Select(name => schema[name]);
}
var selected = selectedColumns
.Select(column => column.Name)
.Where(name => !denied.Contains(name) && !imageColumns.Contains(name))
.Select(QuoteIdentifier)
.Concat(projected.Where(column => !denied.Contains(column.Key))
.Select(column => $"({column.Value}) AS {QuoteIdentifier(column.Key)}"))
.Concat(imageColumns.Select(name => $"NULL AS {QuoteIdentifier(name)}"));
// A derived source selects all physical names plus the projection outputs. Denied columns are then
// removed from the result after reading rather than from the SELECT.
if (derived is not null)
selected = schema.Keys.Concat(showProjection)
.Distinct(StringComparer.OrdinalIgnoreCase)
.Select(name => QuoteIdentifier(name));
var counterField = SourceMenuCounter.TimeField(table);
string? counterSince = null;
// New-row marking is computed only for unrestricted, status-0 users with a writable license, and
// only when the table's counter field is a date, datetime or timestamp column.
if (includeCounterRows
&& !permissions.BranchLimitedProfile
&& permissions.UserStatus == 0
&& !currentLicense.ReadOnly
&& schema.TryGetValue(counterField, out var counterColumn)
&& counterColumn.Type
is "date" or "datetime" or "timestamp")
{
counterSince = await ReadNavigationCounterCheckpointAsync(connection, transaction,
info, current, application.User.Id, token);
}
if (counterSince is not null)
selected = selected.Concat([
$"IF({QuoteIdentifier(table)}.{QuoteIdentifier(counterField)}>=@counterSince,1,0)"
+ " AS `__asystent_counter_new`"]);
var sql = $"SELECT {string.Join(',', selected)} FROM {tableReference}"
+ whereClause
+ readOrder + " LIMIT @limit OFFSET @offset";
// With an inlined derived query, filtering, ordering and LIMIT run inside the subquery, ordered by
// the native expression when present. The outer ORDER BY then re-sorts just that page.
if (derived is not null && !derivedRequiresOwnOwner)
{
var derivedOrder = order;
if (nativeIdentity is not null)
{
var key = string.Join('.', nativeIdentity.Expression.Split('.').Select(QuoteIdentifier));
derivedOrder += $",{SourceListIdentity.TextKey(key)}{direction}";
}
var inner = $"{derived.Sql}{whereClause}{derivedOrder}"
+ " LIMIT @limit OFFSET @offset";
sql = $"SELECT {string.Join(',', selected)} FROM ({inner}) AS {QuoteIdentifier(table)}"
+ readOrder;
}
await using var command = CreateCommand(connection, transaction, sql);
foreach (var parameter in where.Parameters) BusinessDb.AddWithValue(command.Parameters,
parameter.Name, parameter.Value ?? DBNull.Value);
if (derived is not null) foreach (var parameter in derived.Parameters)
BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value);
// One row more than the page size is requested. For example, with limit 50, the 51st row only sets
// the more flag and is never returned.
BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1);
BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
if (counterSince is not null)
BusinessDb.AddWithValue(command.Parameters, "@counterSince", counterSince);
await using var lease = await OpenNavigationRowsAsync(command, current,
info, currentLicense, permissions.UserStatus, tableInfo, tables, schema.Keys, token);
var reader = lease.Reader;
// The counter flag, when present, is the last column and is excluded from the row values.
var rowColumns = reader.FieldCount - (counterSince is null ? 0 : 1);
var columns = Enumerable.Range(0, rowColumns).Select(reader.GetName).ToArray();
var rowKeyIndex = Array.FindIndex(columns, name => name == "__g5_native_row_key");
var keyType = rowKeyIndex < 0 ? null : reader.GetFieldType(rowKeyIndex);
// A numeric technical key uses "0" as its empty native value; other key types use "".
var nativeNull = keyType == typeof(byte) || keyType == typeof(sbyte)
|| keyType == typeof(short) || keyType == typeof(ushort)
|| keyType == typeof(int) || keyType == typeof(uint)
|| keyType == typeof(long) || keyType == typeof(ulong)
|| keyType == typeof(decimal) || keyType == typeof(double)
|| keyType == typeof(float) ? "0" : "";
var textBlobs = current.Fields.Where(static field => field.TransportType == NavigationCatalog.BinaryTransport)
.Select(static field => field.DataColumn ?? field.PhysicalColumn ?? field.Name)
.ToHashSet(StringComparer.OrdinalIgnoreCase);
var outputProjection = projection?.ShowProjection;
if (outputProjection is not null)
textBlobs.UnionWith(outputProjection.Owners.Keys.Where(declaredRelations.Contains));
// Columns the driver returns as byte arrays are reported back as BinaryColumns and checked later
// against the technical key.
var badText = Enumerable.Range(0, rowColumns)
.Where(index => reader.GetFieldType(index) == typeof(byte[]))
.Select(index => reader.GetName(index)).ToHashSet(StringComparer.OrdinalIgnoreCase);
var rows = new List<IReadOnlyList<object?>>(limit);
var more = false;
var counterNew = counterSince is null ? null : new List<int>();
while (await reader.ReadAsync(token))
{
if (rows.Count == limit) { more = true; break; }
var values = new object?[rowColumns];
for (var index = 0; index < values.Length; index++)
{
// Byte-array cells in declared text blobs are decoded as SQL text. Other byte arrays become a
// placeholder with their byte length, which GetBytes returns when given a null buffer. Decimal
// cells use DecimalText, relation columns are read as SQL text, and everything else goes through
// FormatCell.
if (reader.IsDBNull(index)) values[index] = null;
else if (reader.GetFieldType(index) == typeof(byte[]))
values[index] = textBlobs.Contains(columns[index])
? SqlTextValue.Read(reader, index)
: $"[dane binarne: {reader.GetBytes(index, 0, null, 0, 0)} B]";
else if (reader.GetFieldType(index) == typeof(decimal))
values[index] = BusinessDb.DecimalText(reader, index);
else if (declaredRelations.Contains(columns[index]))
values[index] = SqlTextValue.Value(reader.GetValue(index), "wartość tekstowa SQL",
"database_text_encoding");
else values[index] = FormatCell(reader.GetValue(index));
}
// The counter flag records the row's index in the page before the row is added.
if (counterNew is not null && reader.GetBoolean(rowColumns))
counterNew.Add(rows.Count);
rows.Add(values);
}
// The reader is released here, before the summary, option, color and thumbnail queries that use
// the same connection.
await lease.DisposeAsync();
IReadOnlyList<SourceListRow>? sourceRows = null;
if (nativeIdentity is not null)
{
var keyIndex = Array.FindIndex(columns,
name => name == "__g5_native_row_key");
// The physical identity column is the output column whose name equals the table name, matched
// case-sensitively.
var physicalIndex = Array.FindIndex(columns, table.Equals);
if (keyIndex < 0 || physicalIndex < 0
|| badText.Contains("__g5_native_row_key"))
throw new ApiException(422, "list_identity_projection",
"Nie można powiązać fizycznego i natywnego klucza wiersza listy.");
if (nativeIdentity.Exposed(current, denied, ownerColumn))
{
sourceRows = [.. rows.Select(row => new SourceListRow(
SourceListIdentity.PhysicalText(row[physicalIndex]),
SourceListIdentity.NativeText(row[keyIndex], nativeNull)))];
if (sourceRows.Any(row => !SourceListRow.ValidPhysical(row.PhysicalId)
|| row.NativeId.Length > 8192))
{
throw new ApiException(422, "list_identity_projection",
"Źródłowy klucz wiersza listy ma nieobsługiwaną wartość.");
}
// Rows that share the same combined key would be indistinguishable when selected, so the page is
// rejected rather than merged.
if (sourceRows.Select(row => row.Key).Distinct(StringComparer.Ordinal).Count()
!= sourceRows.Count)
{
throw new ApiException(422, "list_row_selection_ambiguous",
"fieldid wskazuje kilka wierszy z tym samym kluczem właściciela. Ustaw jednoznaczny klucz wyniku; nie scalono różnych wierszy listy.");
}
}
// The technical key column is always removed from the visible columns and rows, whether or not
// source rows were built.
var keepColumns = Enumerable.Range(0, columns.Length).Where(index => index != keyIndex).ToArray();
columns = keepColumns.Select(index => columns[index]).ToArray();
rows = rows.Select(row => keepColumns.Select(index => row[index]).ToArray())
.ToList<IReadOnlyList<object?>>();
}
IReadOnlyDictionary<string, string>? summary = null;
// Totals are read only for invoice lists filtered by year. They use the same source and WHERE, and
// NULL totals become empty strings.
if (invoiceList is not null && panelPredicate.HasYearFilter)
{
using (OperationTrace.Measure("navigation.list-summary"))
{
await using var summaryCommand = CreateCommand(connection, transaction,
invoiceList.SummarySql(tableReference, whereClause));
foreach (var parameter in where.Parameters) BusinessDb.AddWithValue(summaryCommand.Parameters,
parameter.Name, parameter.Value ?? DBNull.Value);
await using var summaryLease = await MySqlReadLease.OpenAsync(summaryCommand,
token);
var values = summaryLease.Reader;
if (await values.ReadAsync(token))
{
summary = Enumerable.Range(0, values.FieldCount).ToDictionary(values.GetName,
index => values.IsDBNull(index) ? ""
: SqlTextValue.Value(values.GetValue(index), "wartość tekstowa SQL",
"database_text_encoding"), StringComparer.Ordinal);
}
}
}
// afterRead runs once rows and totals are read, and is skipped for branch-limited profiles.
if (!permissions.BranchLimitedProfile && afterRead is not null)
await afterRead(info, application, token);
var rendered = new RowPreview(table, columns, rows, limit, offset, more)
{
SourceRows = sourceRows,
RecordIdColumn = alternateOwnerRead ? ownerColumn : null,
Summary = summary,
BinaryColumns = badText,
ColumnAliases = projection?.Aliases ?? new Dictionary<string, string>(),
ColumnWarnings = derivedAliases
};
if (counterSince is not null)
{
rendered = rendered with
{
CounterRows = new NavigationCounterRows(counterSince, counterNew ?? [])
};
}
if (searchRelations.Length > 0)
{
rendered = rendered with
{
// Every relation search that passed its conditions is offered: the catalog only declares
// them on int/bigint key fields (SourceRelationSearch.Read).
SearchRelations = searchRelations
};
}
projection?.ShowProjection?.Validate(table,
rendered.Columns, denied);
using (XmlDiagnosticContext.Bind(current.XmlSource))
rendered = NavigationDateProgress(rendered, projection);
// Denied columns are removed from the columns, the rows and the cell texts together, so the
// indexes stay aligned.
if (denied.Count > 0)
{
var allowed = rendered.Columns.Select((name, index) => (name, index))
.Where(column => !denied.Contains(column.name)).ToArray();
rendered = rendered with
{
Columns = allowed.Select(column => column.name).ToArray(),
Rows = rendered.Rows.Select(row => allowed.Select(column => row[column.index]).ToArray())
.ToArray(),
CellText = rendered.CellText.Where(cell => !denied.Contains(cell.Column)).ToArray()
};
}
// Fields are resolved again, then options are loaded for the rendered rows and applied to their
// cells. The branch profile adjustment runs after that.
var resolved = NavigationConditions.ResolveFields(current, currentLicense, permissions);
resolved = await NavigationOptionsAsync(connection, transaction, info,
resolved, rendered, token);
rendered = NavigationOptionCells(rendered, resolved);
if (permissions.BranchLimitedProfile)
resolved = NavigationService.ForBranchProfile(resolved);
if (alternateOwnerRead)
{
// Lists keyed by another column keep only add, edit and print. Delete stays only when deletion by
// an alternate owner is allowed and the native identity owns that column. Context menus, buttons,
// cell actions, attachments, calendars and Gantt views are turned off.
var canDelete = resolved.AlternateOwnerDeletion
&& nativeIdentity!.OwnsColumn(ownerColumn);
resolved = resolved with
{
Actions = resolved.Actions.Where(action => action is "add" or "edit" or "print"
|| action == "delete" && canDelete).ToArray(),
DeleteUnsupportedReason = canDelete ? null : resolved.DeleteUnsupportedReason,
ContextMenu = [],
SourceButtons = [],
CellActions = [],
DownloadAttachments = false,
HasCalendar = false,
HasGantt = false,
ForceGantt = false
};
}
resolve?.Invoke(resolved);
// Row colors are read only for id-owned lists that expose a readable fscolor column.
if (!alternateOwnerRead && schema.ContainsKey("fscolor") && !denied.Contains("fscolor"))
{
var marked = rendered with { RowColors = await NativeListMarks.RowsAsync(connection,
transaction, info, this, rendered, token) };
rendered = marked;
}
if (!permissions.BranchLimitedProfile && present is not null)
rendered = await present(rendered, token);
// Denied columns are filtered again after present, so any denied column in its result is dropped.
// The summary is filtered at the same time.
var visibleValues = rendered.Columns.Select((name, index) => (name, index))
.Where(column => !denied.Contains(column.name)).ToArray();
if (visibleValues.Length != rendered.Columns.Count)
rendered = rendered with
{
Columns = visibleValues.Select(column => column.name).ToArray(),
Rows = rendered.Rows.Select(row => visibleValues.Select(column => row[column.index])
.ToArray()).ToArray(),
CellText = rendered.CellText.Where(cell => !denied.Contains(cell.Column)).ToArray(),
Summary = summary?.Where(pair => !denied.Contains(pair.Key))
.ToDictionary(pair => pair.Key, pair => pair.Value)
};
// Thumbnails are looked up per image field using the row id in the list's own table. The list
// conditions and the image fields' conditions are passed along.
if (!alternateOwnerRead)
rendered = await WithThumbnailsAsync(connection, transaction, info, rendered,
binaryColumns.Where(field => !denied.Contains(field.PhysicalColumn!))
// Image cells are read as NULL; the thumbnail is the row's own gallery entry, found by
// the row id in the list's table.
.Select(field => (field.PhysicalColumn!, current.Table, "id"))
.Distinct()
.ToArray(),
token, [.. current.Conditions.Concat(binaryColumns
.Where(field => !denied.Contains(field.PhysicalColumn!))
.SelectMany(static field => field.Conditions))
.Distinct()]);
if (SourceNumericSearch.Requested(current))
{
// The numeric-search setting comes from the cached kursor_szukaj variable, which defaults to
// "false" when unset.
var presentationHost = new PascalDatabaseHost(connection, transaction, info,
new PascalExecutionContext(new Dictionary<string, string>(), "0", table, "List"), false, token);
rendered = rendered with
{
ClearNumericSearch = SourceNumericSearch.Enabled(presentationHost.ReadCachedVariableOption(
"kursor_szukaj", "false"))
};
}
return (rendered, false, null, null);
}
}
