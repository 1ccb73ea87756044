/*
 * Holds state-carrying helper classes for the database host's script operations. AddToReportScope
 * writes one change-report entry for a record; for a new invoice that has not been saved yet, it
 * queues the entry on the form instead. It checks identity, permissions and that the record exists
 * before writing. SqlTableScan walks a token list of SQL and collects the table names and alias
 * ownership relative to a draft table. SourceOpenScope and FileSourceOpenScope keep a connection
 * request plus profile data, match configuration entries against it and open external sources. All
 * of them read shared host state: the form, connection, transaction and cancellation token.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    private sealed class AddToReportScope
    {
        public PascalDatabaseHost host;
        public string table;
        public string recordId;
        public string text;
        public PascalDatabaseHost.SelectedReportOwner selection;
        internal string AddToReport() {
            long sessionUser;
            // This path applies only to an invoice form in Add mode with RecordId "0", targeting
            // the form's own table. If any condition here or in the nested checks fails, control
            // falls through to the saved-record path below rather than throwing.
            if (host._form.Host is InvoiceFormPascalHost && host._form.RecordId == "0" && host._form.Mode == "Add" && FormCatalog.ValidIdentifier(table) && table.Equals(host._form.TableName, StringComparison.OrdinalIgnoreCase)) {
                if (long.TryParse(host._form.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out sessionUser) && sessionUser > 0) {
                    // The record id must equal the form's invoice record id and that id must be
                    // negative. Only then is the entry queued in PendingReports instead of being
                    // written to the database.
                    if (recordId == InvoiceFormPascalHost.RecordId(host._form).ToString(CultureInfo.InvariantCulture) && InvoiceFormPascalHost.RecordId(host._form) < 0m) {
                        host.RequireWrite();
                        ModuleSqlAccess.Primary?.Invoke(table);
                        ModuleSqlAccess.Primary?.Invoke("dk_reports");
                        // The queue is capped at 64 entries and 128,000 characters in total,
                        // counting the new text. For example, 63 entries totalling 127,990
                        // characters plus a 20-character text gives 128,010, which throws.
                        if (host._form.PendingReports.Count >= 64 || host._form.PendingReports.Sum(report => (long)report.Text.Length) + text.Length > 128_000)
                            throw Failure("Przekroczono limit historii niezapisanego formularza.");
                        host._form.PendingReports.Add(new PascalPendingReport(table, text));
                        return "";
                    }
                }
            }
            long nativeId;
            // NumberStyles.None rejects signs and whitespace, so "-5" or " 5" fail here, as do
            // zero and an invalid table name.
            if (!FormCatalog.ValidIdentifier(table) || !long.TryParse(recordId, NumberStyles.None, CultureInfo.InvariantCulture, out nativeId) || nativeId <= 0)
                throw Failure("AddToReport wymaga bieżącej dodatniej tożsamości zapisanego rekordu.");
            SourceNavigationFormBinding binding = SourceNavigationFormIdentity.Get(host._form);
            // A non-draft navigation binding that matches the form's record and table supplies its
            // native id; otherwise the form's RecordId itself is compared.
            string currentNativeId = binding is not null && !binding.Draft && binding.RecordId == host._form.RecordId && binding.Plan.Table == host._form.TableName ? binding.Row.NativeId : host._form.RecordId;
            // The record counts as the form's own record when the table is the form's table, the
            // form id is positive and the resolved native id equals the requested one. reportedId
            // then uses the form's RecordId, which can differ from the native id under a binding.
            bool ownRecord = table.Equals(host._form.TableName, StringComparison.OrdinalIgnoreCase) && long.TryParse(host._form.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out long formId) && formId > 0 && long.TryParse(currentNativeId, NumberStyles.None, CultureInfo.InvariantCulture, out long currentId) && currentId == nativeId;
            long reportedId = ownRecord ? long.Parse(host._form.RecordId, CultureInfo.InvariantCulture) : nativeId;
            bool keyResolved = false;
            if (selection is not null) {
                bool sameTable = table.Equals(host._form.TableName, StringComparison.OrdinalIgnoreCase);
                // A selection plan is used only when it targets the same table as the report.
                SourceNavigationFormIdentity plan = selection.Plan is { } selectedPlan && selectedPlan.Table.Equals(table, StringComparison.OrdinalIgnoreCase) ? selectedPlan : null;
                // With a selection, the form's RecordId must equal PhysicalSource, which becomes
                // reportedId. A different table is accepted only through a matching plan.
                if (host._form.RecordId != selection.PhysicalSource || !long.TryParse(selection.PhysicalSource, NumberStyles.None, CultureInfo.InvariantCulture, out reportedId) || reportedId <= 0 || !sameTable && plan is null)
                    throw Failure("AddToReport nie odpowiada zaznaczonemu rekordowi ani zadeklarowanemu tableedit.");
                host.RequireWrite();
                ModuleSqlAccess.Primary?.Invoke(table);
                if (!long.TryParse(host._form.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out long loginId) || loginId <= 0)
                    throw Failure("AddToReport wymaga zalogowanego użytkownika.");
                if (plan is not null) {
                    using DbCommand command = DatabaseSession.Command(host._connection, host._transaction, $"SELECT id FROM {Identifier(table)} WHERE {Identifier(plan.Column)}=@native LIMIT 2 FOR UPDATE");
                    BusinessDb.AddWithValue(command.Parameters, "@native", nativeId);
                    using DbDataReader reader = command.ExecuteReaderAsync(host._cancellationToken).GetAwaiter().GetResult();
                    if (!reader.Read())
                        throw Failure("AddToReport: nie znaleziono rekordu dla źródłowego fieldid.");
                    long resolvedId = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
                    if (resolvedId <= 0 || reader.Read())
                        throw Failure("AddToReport: fieldid wskazuje niejednoznaczny rekord raportu.");
                    // On the form's own table, the key found through the plan must confirm the
                    // selected record.
                    if (sameTable && resolvedId != reportedId)
                        throw Failure("AddToReport: klucz raportu wskazuje inny rekord niż zaznaczony.");
                    reportedId = resolvedId;
                    keyResolved = true;
                }
                // Cross-table reports need permission code 2 on the resolved record id.
                if (!sameTable && !host._permissionCheck(2, table, reportedId.ToString(CultureInfo.InvariantCulture)))
                    throw Failure("AddToReport wymaga prawa zmiany źródłowego rekordu tableedit.");
                // Marking the record as own makes the written-records check below pass for
                // selected records.
                ownRecord = true;
            }
            // A foreign record qualifies only if this script wrote it in the current transaction,
            // keyed by lower-cased table and native id, and permission code 2 is granted.
            if (!ownRecord && (!host._writtenRecords.Contains((table.ToLowerInvariant(), nativeId)) || !host._permissionCheck(2, table, recordId)))
                throw Failure("AddToReport wymaga bieżącego rekordu albo rekordu faktycznie zapisanego przez ten skrypt w tej transakcji.");
            if (!long.TryParse(host._form.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out long userId) || userId <= 0)
                throw Failure("AddToReport wymaga zalogowanego użytkownika.");
            host.RequireWrite();
            // Only an own record without a selection uses the host's own-record primary key;
            // selected and script-written records are looked up by "id".
            string keyColumn = ownRecord && selection is null ? host.OwnRecordPrimaryKey : "id";
            if (!FormCatalog.ValidIdentifier(keyColumn))
                throw Failure("Brakuje poprawnego fizycznego klucza raportowanego rekordu.");
            if (!keyResolved) {
                // This existence check is skipped when the locked plan lookup already resolved the
                // key. The returned value is compared as invariant-culture text.
                string existing = host.ParameterScalar($"SELECT {Identifier(keyColumn)} FROM {Identifier(table)} WHERE {Identifier(keyColumn)}=@id LIMIT 1", "", new("@id", reportedId));
                if (existing != reportedId.ToString(CultureInfo.InvariantCulture))
                    throw Failure("AddToReport wskazuje nieistniejący rekord.");
            }
            // userId is a parsed positive long, so the interpolated text holds only digits.
            PascalTableObject users = host.Query($"SELECT imie,nazwisko,login FROM {Identifier("dk_users")} WHERE id={userId.ToString(CultureInfo.InvariantCulture)}", 1);
            if (users.End)
                throw Failure("Brakuje bieżącego użytkownika raportu zmian.");
            // The display name is first name plus surname, trimmed; when both are empty the login
            // is used.
            string userName = $"{users.Cell(0)} {users.Cell(1)}".Trim();
            if (userName.Length == 0)
                userName = users.Cell(2);
            // The user cursor is freed before the report is appended.
            users.InvokeMember("Free", []);
            try {
                // The report is stored under the resolved reportedId. The text
                // is prefixed with "     ::".
                LegacyChangeReports.AppendAsync(host._connection, host._transaction, host._server.Database, new ApplicationIdentity(userId.ToString(CultureInfo.InvariantCulture), userName), table, reportedId.ToString(CultureInfo.InvariantCulture), "     ::" + text, "", host._cancellationToken).GetAwaiter().GetResult();
            } catch (ApiException ex) {
                // API failures are re-raised as script runtime errors that keep the original code
                // and message.
                throw new PascalRuntimeException([new(ex.Code, ex.Message)], ex);
            }
            return "";
        }
    }
    /// <summary>
    /// closing maps the index of each opening parenthesis to the index of its matching close.
    /// </summary>
    private sealed class SqlTableScan
    {
        /// <summary>
        /// An alias maps to true for the draft table, false for another table, or null when it is
        /// ambiguous or names a parenthesized source.
        /// </summary>
        public Dictionary<string, bool?> aliases;
        public IReadOnlyList<string> tokens;
        public Dictionary<int, int> closing;
        public HashSet<string> tables;
        public string draftTable;
        public int ownReferences;
        public int nesting;
        public Predicate<int> deeperThanNesting;
        public SqlTableScan() { }
        internal void RegisterAlias(string name, bool? own) {
            // A name registered with conflicting ownership becomes null and stays null; for
            // example, "t" registered true and then false becomes null.
            if (aliases.TryGetValue(name, out bool? known) && known != own)
                aliases[name] = null;
            else
                aliases.TryAdd(name, own);
        }
        internal void ReadTableReference(int index) {
            if (index >= tokens.Count)
                return;
            // For a parenthesized source, only the alias after the closing parenthesis is
            // registered, as null. Tables inside it are not read by this call.
            if (tokens[index] == "(") {
                if (!closing.TryGetValue(index, out int closeIndex))
                    return;
                int aliasIndex = closeIndex + 1;
                if (aliasIndex < tokens.Count && tokens[aliasIndex].Equals("AS", StringComparison.OrdinalIgnoreCase)) aliasIndex++;
                if (aliasIndex < tokens.Count && FormCatalog.ValidIdentifier(tokens[aliasIndex]) && !SqlKeywords.Contains(tokens[aliasIndex]))
                    RegisterAlias(tokens[aliasIndex], null);
                return;
            }
            // A qualified name such as "db . orders" skips to the part after the dot.
            if (index + 2 < tokens.Count && tokens[index + 1] == ".") index += 2;
            string name = tokens[index];
            if (!FormCatalog.ValidIdentifier(name)) return;
            tables.Add(name);
            bool own = name.Equals(draftTable, StringComparison.OrdinalIgnoreCase);
            // Each reference to the draft table is counted, including repeated ones.
            if (own) ownReferences++;
            int next = index + 1;
            if (next < tokens.Count && tokens[next].Equals("AS", StringComparison.OrdinalIgnoreCase)) next++;
            // The alias is the next identifier that is not a keyword, after an optional AS;
            // otherwise the table name itself. For example, "orders o" gives alias o, and "orders
            // WHERE" gives alias orders.
            RegisterAlias(next < tokens.Count && FormCatalog.ValidIdentifier(tokens[next]) && !SqlKeywords.Contains(tokens[next]) ? tokens[next] : name, own);
        }
        internal bool IsDeeperThanNesting(int depth) {
            // True only for a strictly greater depth: with nesting 1, depth 2 is true and depth 1
            // is false.
            return depth > nesting;
        }
    }
    private sealed class SourceOpenScope
    {
        public PascalDatabaseHost host;
        public DbConnectionRequest request;
        public bool resolveInstancePort;
        public bool sqlServer;
        public long profile;
        public HashSet<string> tables;
        public PrestaWriteOperation.Target stockTarget;
        public Action<string, PascalTableObject, bool> orderCursor;
        public long? orderShop;
        public PascalDatabaseHost.PrestaOrderPosition? orderResume;
        public SourceExternalDatabase.PrestaProductScope productScope;
        public KsefGatewayOperation gateway;
        public Func<PrestaWriteOperation> stockWriterFactory;
        public SourceOpenScope() { }
        internal bool MatchesFileEntry(IConfigurationSection entry) {
            // The file path is compared case-insensitively only on Windows. No entry matches while
            // the host has no source module.
            return host.SourceModule is not null && entry["Module"] == host.SourceModule && entry["OwnerHost"] == host._server.Host && entry.GetValue<int>("OwnerPort") == host._server.Port && entry["OwnerDatabase"] == host._server.Database && string.Equals(entry["File"], request.Database, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        internal bool MatchesServerEntry(IConfigurationSection entry) {
            // The port is ignored when the instance port is resolved separately. The instance name
            // is compared only for SQL Server, with null treated as empty.
            return host.SourceModule is not null && entry["Module"] == host.SourceModule && entry["OwnerHost"] == host._server.Host && entry.GetValue<int>("OwnerPort") == host._server.Port && entry["OwnerDatabase"] == host._server.Database && SourceExternalDatabase.ConnectionHost(entry["Host"]) == request.Host && (resolveInstancePort || entry.GetValue<int>("Port") == request.Port) && (!sqlServer || string.Equals(entry["Instance"] ?? "", request.SqlServerInstance ?? "", StringComparison.OrdinalIgnoreCase)) && entry["Database"] == request.Database && entry["Username"] == request.Username;
        }
        internal bool MatchesTls(IConfigurationSection entry) {
            return SourceExternalDatabase.TlsMatches(request.MySqlTls, entry.GetSection("Tls"));
        }
        internal bool MatchesOrderProfile(IConfigurationSection entry) {
            // A missing or signed profile id fails to parse, and a null host profile never equals
            // a parsed value.
            return long.TryParse(entry["PrestaOrders:ProfileId"], NumberStyles.None, CultureInfo.InvariantCulture, out long profileId) && profileId == host._prestaProfile;
        }
        internal bool MatchesProductProfile(IConfigurationSection entry) {
            return MatchesProfileSection(entry, "PrestaStock") || MatchesProfileSection(entry, "PrestaProducts");
        }
        internal bool MatchesProfileSection(IConfiguration entry, string section) {
            return SourceExternalDatabase.ProductScopeId(entry[section + ":ProfileId"]) == profile;
        }
        internal Task<SourceExternalDatabase> OpenSqlServer() {
            return SourceExternalDatabase.OpenSqlServerAsync(request, tables, host._cancellationToken);
        }
        internal Task<SourceExternalDatabase> OpenSource() {
            // The stock writer factory is assigned lazily and passed only when a stock target
            // exists. A null Presta profile is passed as 0.
            return SourceExternalDatabase.OpenAsync(request, tables, host._cancellationToken, stockTarget, host._prestaProfile ?? 0, stockTarget is null ? null : stockWriterFactory ?? (stockWriterFactory = CreateStockWriter), orderCursor, orderShop, orderResume, productScope, gateway, host._form);
        }
        internal PrestaWriteOperation CreateStockWriter() {
            // Returns null unless the host is a Presta source for "sync_stock", so no writer
            // exists outside that mode.
            return host.IsPrestaSource("sync_stock") ? PrestaWriteOperation.For(host._transaction) : null;
        }
    }
    private sealed class FileSourceOpenScope
    {
        public bool sqlite;
        public HashSet<string> approvedTables;
        public PascalDatabaseHost.SourceOpenScope source;
        public FileSourceOpenScope() { }
        internal Task<SourceExternalDatabase> OpenFileSource() {
            // SQLite opens with the request and approved tables only; Firebird also receives the
            // host's source configuration.
            return sqlite ? SourceExternalDatabase.OpenSqliteAsync(source.request, approvedTables, source.host._cancellationToken) : SourceExternalDatabase.OpenFirebirdAsync(source.request, approvedTables, source.host._sourceConfiguration, source.host._cancellationToken);
        }
    }
    private sealed class CallArgumentsScope
    {
        public IReadOnlyList<object> args;
        public PascalDatabaseHost host;
        public bool plannerReminder;
        public CallArgumentsScope() { }
    }
}
