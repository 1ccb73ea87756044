/*
 * Rewrites SQL and relation values so that a private invoice draft's placeholder (the negated
 * login user id) points at the draft's real negative relation id. It also reads and writes
 * configuration options in dk_configs and update markers in dk_updates, and appends change-report
 * entries for the current record, for a selected record, or for a record this script wrote. It
 * copies rows and checks the write gate. Statements are validated by tokenizing them with
 * ScanTokens and then walking the tokens in ValidateStatementTokens, which reports the tables that
 * need module access. Check passes each write target to TransactionalTable. Instance state shared
 * across calls includes _optionsCache, the cached _typedDraft* bindings and _writtenRecords.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Replaces draft-field conditions of the form "field = -ownerId", "field &lt; 0" or "field
    /// &lt;= 0" with "field=draftRelationId". Only text outside quoted literals is rewritten, and
    /// literals are copied through unchanged.
    /// </summary>
    internal static string RemapDraftSql(
        string sql,
        string userId,
        long? draftRelationId,
        string draftTable,
        string draftField = "id_dokumentu")
    {
        // With no draft relation there is nothing to remap, so the SQL is returned as is.
        if (draftRelationId is null) return sql;
        // A draft relation id must be negative, and the user id must parse as a positive integer
        // with no sign or spaces. Any other combination is rejected.
        if (draftRelationId is >= 0 ||
            !long.TryParse(userId, NumberStyles.None, CultureInfo.InvariantCulture, out var ownerId) ||
            ownerId <= 0)
        {
            throw Failure("Niepoprawna tożsamość prywatnego szkicu faktury.");
        }
        // DraftSqlReferences supplies the tables the SQL names, a map from qualifier to a nullable
        // flag, and OwnReferences. The match evaluator below relies on all three.
        var references = DraftSqlReferences(sql, draftTable);
        // SQL that never names the draft table is returned untouched.
        if (!references.Tables.Contains(draftTable)) return sql;
        // The field must be a plain identifier so that it can be spliced into the regex, and "id"
        // is refused.
        if (!FormCatalog.ValidIdentifier(draftField) ||
            draftField == "id")
        {
            throw Failure("Niepoprawna kolumna powiązania prywatnego SQL.");
        }
        // The lookbehind keeps the field from matching the tail of a longer name, and the field
        // may carry a table qualifier and backticks. "0*" accepts leading zeros in the owner id.
        // "(?![0-9.])" stops user 17 from matching "-170" or "-17.5". The final lookahead requires
        // the condition to end the clause: end of text, ")", ",", or a following WHERE, AND, OR,
        // GROUP, ORDER, LIMIT or join keyword.
        var pattern = @"(?<![A-Za-z0-9_])" +
            @"(?:(?<qual>`?[A-Za-z_][A-Za-z0-9_]*`?)\s*\.\s*)?`?" +
            Regex.Escape(draftField) + @"`?\s*" +
            $@"(?<op>=\s*-\s*0*{ownerId.ToString(CultureInfo.InvariantCulture)}|<=?\s*0)" +
            @"(?![0-9.])" +
            @"(?=\s*(?:$|\)|,|WHERE\b|AND\b|OR\b|GROUP\b|ORDER\b|LIMIT\b|" +
            @"JOIN\b|STRAIGHT_JOIN\b|LEFT\b|RIGHT\b|INNER\b|CROSS\b|NATURAL\b))";
        // Because draftRelationId is negative here, the replacement text carries its own minus
        // sign, for example "-5".
        var replacement = draftRelationId.Value.ToString(
            CultureInfo.InvariantCulture);
        var builder = new StringBuilder();
        var start = 0;
        // The loop runs one step past the end so that the last unquoted chunk is flushed when
        // index equals sql.Length.
        for (var index = 0; index <= sql.Length; index++)
        {
            // A quote character, or the end of the text, closes the current unquoted chunk, which
            // is then rewritten before the literal is copied.
            var quoted = index == sql.Length ||
                sql[index] == '\'' || sql[index] == '"';
            if (quoted)
            {
                var chunk = sql[start..index];
                builder.Append(Regex.Replace(chunk, pattern,
                    match =>
                    {
                        // Backticks are trimmed so that `t` and t look up the same alias entry.
                        var qualifier = match.Groups["qual"]
                            .Value.Trim('`');
                        if (qualifier.Length > 0)
                        {
                            // A qualifier that is missing from the alias map, or maps to null,
                            // cannot be tied to a single table, so the whole remap fails instead
                            // of guessing.
                            if (!references.Aliases.TryGetValue(
                                    qualifier, out var value) ||
                                value is null)
                            {
                                throw Failure(
                                    "Niejednoznaczny kwalifikator pola pozycji szkicu: " +
                                    qualifier + ". Wymagane jednoznaczne powiązanie tabeli lub projekcji.");
                            }
                            // A qualifier flagged false belongs to some other table, so its
                            // condition is kept verbatim.
                            if (!value.Value)
                                return match.Value;
                        }
                        else if (references.Tables.Count != 1 ||
                            references.OwnReferences != 1 ||
                            references.Aliases.Values.Any(
                                value => value is null))
                        {
                            // An unqualified condition is rewritten only when the SQL names
                            // exactly one table, has exactly one own reference and has no
                            // unresolved alias. Otherwise it is ambiguous.
                            throw Failure(
                                "Niejednoznaczny warunek pozycji szkicu dokumentu.");
                        }
                        // Everything before the operator group is kept. For example, with user 17
                        // and relation -5, "d.id_dokumentu = -17" becomes "d.id_dokumentu =-5",
                        // and "id_dokumentu<0" becomes "id_dokumentu=-5".
                        var operatorOffset = match.Groups["op"].Index -
                            match.Index;
                        return match.Value[..operatorOffset] + "=" +
                            replacement;
                    }, RegexOptions.IgnoreCase |
                       RegexOptions.CultureInvariant));
                // The end-of-text pass has no literal to copy.
                if (index == sql.Length) break;
                // The literal scan follows the tokenizer's rules: a backslash skips the next
                // character, and a doubled quote stays inside the literal.
                var tokenStart = index;
                var quote = sql[index++];
                while (index < sql.Length)
                {
                    // A backslash as the last character pushes index past the end, which is why
                    // the copy below clamps it.
                    if (sql[index] == '\\')
                    {
                        index += 2;
                    }
                    else if (sql[index++] == quote)
                    {
                        // A single closing quote ends the literal. A doubled quote is consumed and
                        // the scan continues.
                        if (index >= sql.Length || sql[index] != quote)
                            break;
                        index++;
                    }
                }
                // The literal, quotes included, is appended unchanged so that no draft pattern
                // inside a string is ever replaced.
                builder.Append(sql[
                    tokenStart..Math.Min(index, sql.Length)]);
                // The next unquoted chunk starts just after the literal.
                start = index;
                // Stepping back one cancels the for-loop's increment, so the character after the
                // literal is examined.
                index--;
            }
        }
        return builder.ToString();
    }
    /// <summary>
    /// Builds the typed-draft lookups from SourceFormDraft. The cache is keyed on the identity of
    /// the state string, so the lookups are rebuilt only when a different string instance arrives.
    /// </summary>
    private void LoadTypedDraftBindings(string state)
    {
        if (ReferenceEquals(state, _typedDraftState)) return;
        var draft = SourceFormDraft.Get(context);
        _typedDraftState = state;
        _typedDraftOwner = draft.ParentTable;
        _typedDraftRelation = draft.RelationId;
        // The binding pairs whose rows RetainsStoredRows are kept, with duplicates removed, in
        // _typedDraftSqlBindings.
        _typedDraftSqlBindings = draft.Bindings
            .Where(binding => binding.RetainsStoredRows)
            .Select(binding => (binding.Table, binding.Field))
            .Distinct().ToArray();
        // Keys are "ChildTable.field" and are compared case-insensitively. The lookup in
        // RemapDraftRelation uses the same key format.
        _typedDraftBindings = new(StringComparer.OrdinalIgnoreCase);
        // Both the draft's tables and its optional Relations entry are scanned. Only entries that
        // have a named relation field and share the draft's RelationId are recorded.
        foreach (var relation in draft.Tables.Concat(
                     draft.Relations is null ? Array.Empty<SourceDocumentDraft>()
                         : [draft.Relations]))
        {
            var field = relation.NamedRelationField;
            if (field is not null &&
                relation.RelationId == draft.RelationId)
            {
                _typedDraftBindings[relation.ChildTable + "." + field] =
                    relation.RelationId;
            }
        }
    }
    /// <summary>
    /// Returns the real draft relation id for a value that equals the negated login user id, for
    /// example "-42" for user 42. Any other value is returned unchanged.
    /// </summary>
    internal string RemapDraftRelation(string table, string field, string value)
    {
        // The value may carry a sign, but the user id must be a plain positive number. The value's
        // negative must equal that user id exactly.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var actual) && actual < 0 &&
            long.TryParse(context.LoginIdentity?.UserId, NumberStyles.None,
                CultureInfo.InvariantCulture, out var owner) && actual == -owner)
        {
            // A private list draft on the same table and field takes precedence over every other
            // mapping.
            if (_privateListDraft is { } private_ &&
                private_.Table.Equals(table, StringComparison.OrdinalIgnoreCase) &&
                private_.Field.Equals(field, StringComparison.OrdinalIgnoreCase))
            {
                return private_.Value.ToString(CultureInfo.InvariantCulture);
            }
            // When typed form-draft state is present, only its bindings decide the result, and the
            // single-table fallback below is skipped.
            var state = context.HostValues.GetValueOrDefault("form-draft:tables");
            if (state is not null)
            {
                LoadTypedDraftBindings(state);
                // The typed mapping applies only to a new record (RecordId "0") of the draft's
                // owner table, under the same relation id, and for a table.field pair that the
                // draft binds.
                if (context.RecordId == "0" &&
                    context.TableName.Equals(_typedDraftOwner,
                        StringComparison.OrdinalIgnoreCase) &&
                    context.DraftRelationId == _typedDraftRelation &&
                    _typedDraftBindings!.TryGetValue(
                        table + "." + field, out var typedRelation))
                {
                    return typedRelation.ToString(
                        CultureInfo.InvariantCulture);
                }
                // Typed state exists but does not cover this pair, so the placeholder is returned
                // as given.
                return value;
            }
            // Without typed state, only the document-draft table's id_dokumentu field is remapped.
            // That table defaults to dk_faktury_pr when the host gives none.
            if (!table.Equals(context.HostValues.GetValueOrDefault(
                        "document-draft:table", "dk_faktury_pr"),
                    StringComparison.OrdinalIgnoreCase) ||
                !field.Equals("id_dokumentu",
                    StringComparison.OrdinalIgnoreCase) ||
                context.DraftRelationId is null)
            {
                return value;
            }
            return context.DraftRelationId.Value
                .ToString(CultureInfo.InvariantCulture);
        }
        return value;
    }
    /// <summary>
    /// Refuses to open the settings dialog while a source transaction is still open.
    /// </summary>
    internal NativeSourceQuestion SettingsQuestion(IReadOnlyList<object?> arguments)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_sourceTransactions.Count != 0)
        {
            throw new ApiException(422, "form_modal_transaction",
                "Okno ustawień wymaga zakończenia źródłowej transakcji.");
        }
        // The question is built before the access check runs, so an access failure discards it.
        var question = SourceSettingsDialog.Question(arguments,
            context.ActiveHostCallSite);
        RequireSettingsAccess();
        return question;
    }
    internal void RequireSchemaRebuildBoundary()
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_sourceTransactions.Count != 0)
        {
            throw new ApiException(422, "schema_rebuild_transaction",
                "Zakończ źródłową transakcję przed odbudową struktury.");
        }
    }
    /// <summary>
    /// Requires a positive logged-in user id, reads that user's dk_users status and hands it, with
    /// a lock flag, to SourceSettingsDialog.RequireAccess.
    /// </summary>
    internal void RequireSettingsAccess()
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!long.TryParse(context.LoginIdentity?.UserId, NumberStyles.None,
                CultureInfo.InvariantCulture, out var userId) || userId <= 0)
        {
            throw new ApiException(403, "settings_identity",
                "Brak zalogowanego użytkownika ustawień.");
        }
        var status = ReadInfo("dk_users", "status",
            userId.ToString(CultureInfo.InvariantCulture));
        // When the status is "0", the ZabronKonf option is not read and "false" is passed in its
        // place.
        SourceSettingsDialog.RequireAccess(status,
            status == "0" ? "false" : GetOptions("ZabronKonf", "false"));
    }
    /// <summary>
    /// Reads an option from dk_configs through _optionsCache. The fallback is returned when the
    /// table is missing or the stored value is empty.
    /// </summary>
    internal string GetOptions(string name, string fallback)
    {
        if (!TableExists("dk_configs")) return fallback;
        // An empty cached value counts as a miss, so options stored as empty are queried again on
        // every call.
        var value = _optionsCache.GetValueOrDefault(name) ?? "";
        if (value.Length == 0)
        {
            value = ParameterScalar("SELECT wartosc FROM " + Identifier("dk_configs") +
                " WHERE nazwa=@name LIMIT 1", "", ("@name", name));
            // Any precision option that Integer reads as below 2 becomes "2". For example, "1" or
            // unparsable text gives "2", while "4" is kept.
            if ((name is "DokladnoscKwot" or "DokladnoscSztuk") &&
                Integer(value, -1) < 2)
            {
                value = "2";
            }
            _optionsCache[name] = value;
        }
        return value.Length == 0 ? fallback : value;
    }
    /// <summary>
    /// Inserts or updates a dk_configs row by name inside the write transaction, then drops the
    /// whole option cache.
    /// </summary>
    internal void SetConfigurationOption(string name, string value)
    {
        RequireWrite();
        // Names must be 1 to 200 characters long with no control characters.
        if (name.Length is < 1 or > 200 ||
            name.Any(char.IsControl))
        {
            throw Failure("Niepoprawna nazwa konfiguracji.");
        }
        if (!TableExists("dk_configs"))
            throw Failure("Zapis konfiguracji wymaga rzeczywistej tabeli dk_configs.");
        var id = ParameterScalar(
            "SELECT id FROM dk_configs WHERE nazwa=@name LIMIT 1",
            "", ("@name", name));
        // modyf_time is written only when the table has that column, and the parameter list and
        // SQL are both extended to match.
        var hasStamp = Columns("dk_configs").ContainsKey("modyf_time");
        var parameters = new List<(string, object?)>
        {
            ("@name", name), ("@value", value)
        };
        if (hasStamp) parameters.Add(("@stamp", context.LocalNow()));
        // An empty id means no row has this name, so a new row is inserted. Otherwise every row
        // with the name is updated.
        if (id.Length == 0)
        {
            WriteParameters(
                "INSERT INTO dk_configs(nazwa,wartosc" +
                (hasStamp ? ",modyf_time" : "") + ") VALUES(@name,@value" +
                (hasStamp ? ",@stamp" : "") + ")",
                parameters.ToArray());
        }
        else
        {
            WriteParameters(
                "UPDATE dk_configs SET wartosc=@value" +
                (hasStamp ? ",modyf_time=@stamp" : "") + " WHERE nazwa=@name",
                parameters.ToArray());
        }
        // Clearing the whole cache ensures that the next GetOptions call rereads the stored value.
        _optionsCache.Clear();
    }
    /// <summary>
    /// Writes the option unless onlyWhenMissing is set and GetOptions already returns something
    /// other than the "#NO#" sentinel. The given value is returned either way.
    /// </summary>
    private string SetSourceOption(string name, string value, bool onlyWhenMissing)
    {
        if (!onlyWhenMissing || GetOptions(name, "#NO#") == "#NO#")
            SetConfigurationOption(name, value);
        return value;
    }
    /// <summary>
    /// Reports whether the named dk_updates marker is due. The result is true when the table or the
    /// marker is missing, or when the marker is older than the interval.
    /// </summary>
    public bool GetUpdate(string name, int interval)
    {
        if (!TableExists("dk_updates")) return true;
        var value = ParameterScalar("SELECT data FROM " + Identifier("dk_updates") +
            " WHERE nazwa=@name LIMIT 1", "", ("@name", name));
        // A marker that is present but not parsable is an error rather than "due".
        if (value.Length == 0) return true;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var marker))
            throw Failure("Niepoprawna data znacznika dk_updates.");
        // The sign of interval is ignored. With interval 3600 and a marker set 90 minutes ago, now
        // minus one hour is later than the marker, so the result is true.
        return context.LocalNow().AddSeconds(-Math.Abs(interval)) > marker;
    }
    /// <summary>
    /// Stores a marker through PascalInsertObject with the row's id, or "0" when no row matches,
    /// and returns "" in every case.
    /// </summary>
    public string SetUpdate(string name, string value)
    {
        if (!TableExists("dk_updates")) return "";
        var id = ParameterScalar("SELECT id FROM " + Identifier("dk_updates") +
            " WHERE nazwa=@name LIMIT 1", "0", ("@name", name));
        // modyf_time is added with an empty value and its own column name as the variant, while
        // nazwa and data take the given name and value.
        var insert = new PascalInsertObject(this, "dk_updates", "id");
        insert.Add("modyf_time", "datetime", "modyf_time", "", false, false);
        insert.Add("nazwa", "varchar", "varchar", name, false, false);
        insert.Add("data", "datetime", "datetime", value, false, false);
        insert.Execute(id);
        return "";
    }

    internal Func<string, bool>? StageUpdateMarker { get; set; }

    /// <summary>
    /// Reports against a record without a selection, so only the own-record and written-record
    /// rules apply.
    /// </summary>
    public string AddToReport(string table, string recordId, string text) =>
        AddToReportCore(table, recordId, text, null);
    /// <summary>
    /// Reports against a selected row. The physical source and navigation plan must agree with the
    /// form before the report is accepted.
    /// </summary>
    internal string AddSelectedReport(
        string table,
        string recordId,
        string text,
        string physicalSource,
        SourceNavigationFormIdentity plan) => AddToReportCore(table, recordId, text,
            new SelectedReportOwner(physicalSource, plan));

    /// <summary>
    /// Runs in three stages: queue the entry for an unsaved invoice, resolve and authorise the
    /// target row, then append the report with the user's display name.
    /// </summary>
    private string AddToReportCore(
        string table,
        string recordId,
        string text,
        SelectedReportOwner? selection) => DatabaseOperation(() =>
    {
        long sessionUser;
        // A new invoice that has not been saved has a negative temporary RecordId. A report aimed
        // at exactly that id is queued on the context instead of being written.
        if (context.Host is InvoiceFormPascalHost && context.RecordId == "0" && context.Mode == "Add" && FormCatalog.ValidIdentifier(table) && table.Equals(context.TableName, StringComparison.OrdinalIgnoreCase)) {
            if (long.TryParse(context.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out sessionUser) && sessionUser > 0) {
                if (recordId == InvoiceFormPascalHost.RecordId(context).ToString(CultureInfo.InvariantCulture) && InvoiceFormPascalHost.RecordId(context) < 0m) {
                    RequireWrite();
                    ModuleSqlAccess.Primary?.Invoke(table);
                    ModuleSqlAccess.Primary?.Invoke("dk_reports");
                    // The queue holds at most 64 entries and 128,000 characters in total. For
                    // example, 63 entries totalling 127,990 characters plus a 20-character text
                    // gives 128,010 and throws.
                    if (context.PendingReports.Count >= 64 || context.PendingReports.Sum(report => (long)report.Text.Length) + text.Length > 128_000)
                        throw Failure("Przekroczono limit historii niezapisanego formularza.");
                    context.PendingReports.Add(new PascalPendingReport(table, text));
                    return "";
                }
            }
        }
        long nativeId;
        // Outside the queue path the record id must be a positive integer.
        if (!FormCatalog.ValidIdentifier(table) || !long.TryParse(recordId, NumberStyles.None, CultureInfo.InvariantCulture, out nativeId) || nativeId <= 0)
            throw Failure("AddToReport wymaga bieżącej dodatniej tożsamości zapisanego rekordu.");
        SourceNavigationFormBinding binding = SourceNavigationFormIdentity.Get(context);
        // When the navigation binding describes this saved form row, its native id is compared.
        // Otherwise the form's own RecordId is used.
        string currentNativeId = binding is not null && !binding.Draft && binding.RecordId == context.RecordId && binding.Plan.Table == context.TableName ? binding.Row.NativeId : context.RecordId;
        // A record is the form's own when the table is the form table and the compared native id
        // equals the requested id.
        bool ownRecord = table.Equals(context.TableName, StringComparison.OrdinalIgnoreCase) && long.TryParse(context.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out long formId) && formId > 0 && long.TryParse(currentNativeId, NumberStyles.None, CultureInfo.InvariantCulture, out long currentId) && currentId == nativeId;
        // For the form's own record the report is filed under the form's RecordId, which can
        // differ from the native id that was matched.
        long reportedId = ownRecord ? long.Parse(context.RecordId, CultureInfo.InvariantCulture) : nativeId;
        bool keyResolved = false;
        // Selection path: the form row must be the selected physical source, and another table is
        // allowed only when the selection's plan covers it.
        if (selection is not null) {
            bool sameTable = table.Equals(context.TableName, StringComparison.OrdinalIgnoreCase);
            SourceNavigationFormIdentity plan = selection.Plan is { } selectedPlan && selectedPlan.Table.Equals(table, StringComparison.OrdinalIgnoreCase) ? selectedPlan : null;
            if (context.RecordId != selection.PhysicalSource || !long.TryParse(selection.PhysicalSource, NumberStyles.None, CultureInfo.InvariantCulture, out reportedId) || reportedId <= 0 || !sameTable && plan is null)
                throw Failure("AddToReport nie odpowiada zaznaczonemu rekordowi ani zadeklarowanemu tableedit.");
            RequireWrite();
            ModuleSqlAccess.Primary?.Invoke(table);
            if (!long.TryParse(context.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out long loginId) || loginId <= 0)
                throw Failure("AddToReport wymaga zalogowanego użytkownika.");
            // When a plan applies, the native key is resolved through plan.Column with a locking
            // read. Fetching two rows is enough to detect duplicates.
            if (plan is not null) {
                using DbCommand command = DatabaseSession.Command(connection, transaction, $"SELECT id FROM {Identifier(table)} WHERE {Identifier(plan.Column)}=@native LIMIT 2 FOR UPDATE");
                BusinessDb.AddWithValue(command.Parameters, "@native", nativeId);
                using DbDataReader reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
                // Zero rows, a second row or a non-positive id all stop the report.
                if (!reader.Read())
                    throw Failure("AddToReport: nie znaleziono rekordu dla źródłowego fieldid.");
                long resolvedId = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
                if (resolvedId <= 0 || reader.Read())
                    throw Failure("AddToReport: fieldid wskazuje niejednoznaczny rekord raportu.");
                // On the form's own table the resolved id must be the selected row, and it may not
                // be redirected elsewhere.
                if (sameTable && resolvedId != reportedId)
                    throw Failure("AddToReport: klucz raportu wskazuje inny rekord niż zaznaczony.");
                reportedId = resolvedId;
                keyResolved = true;
            }
            // A row in another table additionally needs change permission (level 2) on the
            // resolved id.
            if (!sameTable && !_permissionCheck(2, table, reportedId.ToString(CultureInfo.InvariantCulture)))
                throw Failure("AddToReport wymaga prawa zmiany źródłowego rekordu tableedit.");
            // A validated selection is treated as the script's own record from this point on.
            ownRecord = true;
        }
        // A foreign record is accepted only if this script wrote it in the current transaction and
        // change permission holds for it.
        if (!ownRecord && (!_writtenRecords.Contains((table.ToLowerInvariant(), nativeId)) || !_permissionCheck(2, table, recordId)))
            throw Failure("AddToReport wymaga bieżącego rekordu albo rekordu faktycznie zapisanego przez ten skrypt w tej transakcji.");
        if (!long.TryParse(context.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out long userId) || userId <= 0)
            throw Failure("AddToReport wymaga zalogowanego użytkownika.");
        RequireWrite();
        // An own record without a selection is keyed by OwnRecordPrimaryKey, and every other case
        // by "id".
        string keyColumn = ownRecord && selection is null ? OwnRecordPrimaryKey : "id";
        if (!FormCatalog.ValidIdentifier(keyColumn))
            throw Failure("Brakuje poprawnego fizycznego klucza raportowanego rekordu.");
        // A key already resolved under lock is not checked again. Otherwise the row must exist
        // under the chosen key column.
        if (!keyResolved) {
            string existing = ParameterScalar($"SELECT {Identifier(keyColumn)} FROM {Identifier(table)} WHERE {Identifier(keyColumn)}=@id LIMIT 1", "", ("@id", reportedId));
            if (existing != reportedId.ToString(CultureInfo.InvariantCulture))
                throw Failure("AddToReport wskazuje nieistniejący rekord.");
        }
        PascalTableObject users = Query($"SELECT imie,nazwisko,login FROM {Identifier("dk_users")} WHERE id={userId.ToString(CultureInfo.InvariantCulture)}", 1);
        if (users.End)
            throw Failure("Brakuje bieżącego użytkownika raportu zmian.");
        // The display name is first and last name, and falls back to the login when both are
        // blank.
        string userName = $"{users.Cell(0)} {users.Cell(1)}".Trim();
        if (userName.Length == 0)
            userName = users.Cell(2);
        users.InvokeMember("Free", []);
        try {
            // The report is stored under the resolved reportedId. The text
            // is prefixed with "     ::".
            LegacyChangeReports.AppendAsync(connection, transaction, info.Database, new ApplicationIdentity(userId.ToString(CultureInfo.InvariantCulture), userName), table, reportedId.ToString(CultureInfo.InvariantCulture), "     ::" + text, "", cancellationToken).GetAwaiter().GetResult();
        } catch (ApiException ex) {
            // API errors from the report writer are rethrown as Pascal runtime errors that keep
            // the code and message.
            throw new PascalRuntimeException([new(ex.Code, ex.Message)], ex);
        }
        return "";
    });
    /// <summary>
    /// Copies one row into a new row of the same table and returns the result of the insert. It
    /// returns 0 when the table or the row is missing.
    /// </summary>
    private long DuplicateRow(string table, string id)
    {
        // An assigned CopyRecord replaces the whole built-in copy.
        if (CopyRecord is not null) return DatabaseOperation(() => CopyRecord(table, id));
        if (!TableExists(table)) return 0;
        if (!long.TryParse(id, out var numericId) || numericId <= 0)
            throw Failure("Niepoprawne ID kopiowanego rekordu.");
        var row = Query("SELECT * FROM " + Identifier(table) + " WHERE id=" +
            numericId.ToString(CultureInfo.InvariantCulture), 1, 0);
        if (row.End) return 0;
        var insert = new PascalInsertObject(this, table, "id");
        var columns = Columns(table);
        // Every column except id is copied with its catalog type. Timestamp columns get an empty
        // value with their own name as the variant.
        for (var index = 0; index < row.Columns.Count; index++)
        {
            var column = row.Columns[index];
            if (!column.Equals("id", StringComparison.OrdinalIgnoreCase))
            {
                var type = columns[column];
                var variant = column is "add_time" or "modyf_time" ? column : type;
                insert.Add(column, type, variant, column is "add_time" or
                    "modyf_time" ? "" : row.Cell(index));
            }
        }
        // Passing "0" to Execute inserts the row as a new record.
        return insert.Execute("0");
    }
    internal Func<string, string, long>? CopyRecord { get; set; }
    /// <summary>
    /// Every write path needs both write permission and an open transaction. Cancellation is
    /// checked first.
    /// </summary>
    private void RequireWrite()
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!allowWrite || transaction is null) throw Failure("Skrypt wymaga autoryzowanej transakcji zapisu.");
    }

    /// <summary>
    /// Validates a statement and registers each write target table with TransactionalTable.
    /// </summary>
    private void Check(string sql, bool write)
    {
        // The instance write validator, when set, sees the raw SQL before tokenization.
        if (write) writeValidator?.Invoke(sql);
        // Reads yield no targets, so only write statements register tables here.
        foreach (var table in ValidateStatement(sql, info.Database, write,
                     ModuleSqlAccess.Primary)) TransactionalTable(table);
    }

    /// <summary>
    /// Join tables of a read are not passed to requirePrimaryTable, but the tables that FROM,
    /// UPDATE and INTO name are.
    /// </summary>
    public static IReadOnlyList<string> ValidateStatement(
        string sql, string database, bool write,
        Action<string>? requirePrimaryTable = null) =>
        ValidateStatementCore(sql, database, write, requirePrimaryTable,
            false);
    /// <summary>
    /// Validates a read and reports every table it names, including joined ones.
    /// </summary>
    internal static void ValidateReadTables(
        string sql, string database, Action<string> requireTable,
        bool escapeBackslash = true) => ValidateStatementCore(
            sql, database, false, requireTable, true, escapeBackslash);
    /// <summary>
    /// Validates tokens that were already scanned. Unqualified tables found in commonTables are not
    /// reported, and table-list subqueries must start with SELECT.
    /// </summary>
    internal static void ValidateMySqlReadTables(
        IReadOnlyList<string> tokens, string database, Action<string> requireTable,
        IReadOnlySet<string> commonTables) => ValidateStatementTokens(
            "", tokens, database, false, requireTable, true, commonTables);
    internal void ValidateReadDependencies(string sql)
    {
        ValidateReadTables(sql, info.Database, ModuleSqlAccess.Primary);
    }
    /// <summary>
    /// Rejects empty text, text over 200,000 characters or text containing NUL. The rest is
    /// tokenized with literals collapsed to "&lt;literal&gt;".
    /// </summary>
    private static IReadOnlyList<string> ValidateStatementCore(
        string sql, string database, bool write, Action<string>? requirePrimaryTable,
        bool allReadTables, bool escapeBackslash = true)
    {
        if (sql.Length is 0 or > 200_000 || sql.Contains('\0'))
            throw Failure("Niepoprawne zapytanie Pascal.");
        var tokens = Tokens(sql, escapeBackslash);
        return ValidateStatementTokens(sql, tokens, database, write,
            requirePrimaryTable, allReadTables);
    }
    /// <summary>
    /// Walks the tokens, tracking parenthesis depth and open table lists, to collect table names,
    /// aliases and write targets. Then every qualifier is checked against that collection.
    /// </summary>
    private static IReadOnlyList<string> ValidateStatementTokens(
        string sql,
        IReadOnlyList<string> tokens,
        string database,
        bool write,
        Action<string>? requirePrimaryTable,
        bool allReadTables,
        IReadOnlySet<string>? commonTables = null)
    {
        // A write must start with UPDATE, INSERT or DELETE, and a read must start with SELECT.
        if (tokens.Count == 0 ||
            (write
                ? tokens[0].ToUpperInvariant()
                    is not ("UPDATE" or "INSERT" or "DELETE")
                : !tokens[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase)))
            throw Failure("Skrypt może wykonywać wyłącznie pojedyncze SELECT lub transakcyjne INSERT/UPDATE/DELETE.");
        var topLevelDelete = tokens[0].Equals("DELETE",
            StringComparison.OrdinalIgnoreCase);
        // Literal contents have already been collapsed into one token, so only keywords and
        // identifiers are compared with ForbiddenSql.
        if (tokens.Any(t => ForbiddenSql.Contains(t)))
            throw Failure("Zapytanie Pascal zawiera nieobsługiwaną operację zewnętrzną lub administracyjną.");
        if (topLevelDelete)
        {
            // A multi-table DELETE is checked through its derived validation read, and that
            // adapter's targets are returned unchanged.
            var multiTable = SourceMultiTableDelete.Read(sql, database);
            if (multiTable is not null)
            {
                ValidateStatementCore(multiTable.ValidationRead, database, false,
                    requirePrimaryTable, true);
                return multiTable.Targets;
            }
        }
        // A single-table DELETE must read "DELETE FROM name" at minimum.
        if (topLevelDelete && (tokens.Count < 3 ||
                !tokens[1].Equals("FROM", StringComparison.OrdinalIgnoreCase)))
            throw Failure("Niepoprawny cel DELETE.");
        // allowed starts with the database name and gains every table and alias seen, for the
        // qualifier check further on.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { database };
        var depth = 0;
        // cteDepths holds the parenthesis depths at which a table list is open, so a comma at that
        // depth introduces another table.
        var cteDepths = new HashSet<int>();
        // Stopping one token early guarantees that tokens[index + 1] exists below.
        for (var index = 0; index < tokens.Count - 1; index++)
        {
            var keyword = tokens[index].ToUpperInvariant();
            switch (keyword)
            {
                case "(":
                    depth++;
                    continue;
                // Closing a parenthesis ends any list inside it. If a list is open at the outer
                // depth, the following name (optionally after AS) is a derived-table alias.
                case ")":
                    cteDepths.Remove(depth);
                    depth--;
                    var cteAlias = index + 1;
                    if (cteAlias < tokens.Count &&
                        tokens[cteAlias].Equals("AS",
                            StringComparison.OrdinalIgnoreCase))
                        cteAlias++;
                    if (cteDepths.Contains(depth) && cteAlias < tokens.Count &&
                        FormCatalog.ValidIdentifier(tokens[cteAlias]) &&
                        !SqlKeywords.Contains(tokens[cteAlias]))
                        allowed.Add(tokens[cteAlias]);
                    continue;
                // These keywords end the table list at the current depth.
                case "SELECT" or "HAVING" or "WHERE" or "GROUP" or "ORDER"
                    or "LIMIT" or "UNION" or "SET":
                    cteDepths.Remove(depth);
                    break;
            }
            var cteListItem = keyword == "," &&
                cteDepths.Contains(depth);
            // A top-level DELETE may not list tables with commas, JOIN or USING, because those
            // cases belong to the multi-table adapter.
            if (topLevelDelete && depth == 0 && (cteListItem ||
                    keyword is "JOIN" or "USING"))
                throw Failure("Wielotabelowe DELETE wymaga oddzielnego adaptera celów zapisu.");
            if (!cteListItem && keyword is not ("FROM" or "JOIN" or
                    "STRAIGHT_JOIN" or "UPDATE" or "INTO"))
                continue;
            // INTO does not open a comma list, because a following comma separates columns, not
            // tables.
            if (keyword != "INTO")
                cteDepths.Add(depth);
            var tableIndex = index + 1;
            // A parenthesized source is a subquery. Its tables are found when the loop reaches
            // them.
            if (tokens[tableIndex] == "(")
            {
                if (commonTables is not null &&
                    (tableIndex + 1 == tokens.Count ||
                        !tokens[tableIndex + 1].Equals("SELECT",
                            StringComparison.OrdinalIgnoreCase)))
                    throw new ApiException(422,
                        "source_extdb_query_scope",
                        "Podzapytanie w liście tabel ExtDB musi rozpoczynać się od SELECT.");
                continue;
            }
            if (!FormCatalog.ValidIdentifier(tokens[tableIndex]))
                throw Failure("Niepoprawna nazwa tabeli w zapytaniu Pascal.");
            var table = tokens[tableIndex];
            // In "db . table", the first part must equal the database exactly, including case, and
            // the table is the third token.
            var qualified = tableIndex + 2 < tokens.Count && tokens[
                tableIndex + 1] == ".";
            if (qualified)
            {
                if (!table.Equals(database, StringComparison.Ordinal))
                    throw Failure("Skrypt próbuje odwołać się do innej bazy danych.");
                table = tokens[tableIndex + 2];
                tableIndex += 2;
            }
            allowed.Add(table);
            // Reads from ValidateStatement skip joined tables, and an unqualified name in
            // commonTables is never reported.
            if ((keyword is not ("JOIN" or "STRAIGHT_JOIN") || write ||
                    allReadTables) &&
                (qualified || commonTables?.Contains(table) != true))
                requirePrimaryTable?.Invoke(table);
            // The next identifier, optionally after AS and excluding SQL keywords, is taken as the
            // table's alias.
            var alias = tableIndex + 1;
            if (alias < tokens.Count && tokens[alias].Equals("AS",
                    StringComparison.OrdinalIgnoreCase)) alias++;
            if (alias < tokens.Count && FormCatalog.ValidIdentifier(tokens[alias]) &&
                !SqlKeywords.Contains(tokens[alias]))
            {
                allowed.Add(tokens[alias]);
            }
            // Targets are the INTO table and, in a top-level UPDATE or DELETE, the tables named at
            // depth 0. In an UPDATE this includes joined tables.
            if (write && (keyword == "INTO" || (tokens[0]
                        .Equals("UPDATE", StringComparison.OrdinalIgnoreCase) &&
                        depth == 0) || (tokens[0].Equals("DELETE",
                            StringComparison.OrdinalIgnoreCase) && depth == 0 &&
                        keyword == "FROM")))
                targets.Add(table);
        }
        // Second pass: any name followed by "." must be the database, a table or an alias, and a
        // three-part name must begin with the database.
        for (var index = 0; index < tokens.Count - 2; index++)
        {
            if (index + 4 < tokens.Count && tokens[index + 1] == "." &&
                tokens[index + 3] == "." &&
                !tokens[index].Equals(database, StringComparison.Ordinal))
                throw Failure("Trzyczęściowy kwalifikator SQL próbuje odwołać się do innej bazy danych.");
            // Only tokens starting with a letter or "_" are checked, so a number such as 1.5
            // (tokens "1", ".", "5") passes.
            if (tokens[index + 1] == "." &&
                (char.IsAsciiLetter(tokens[index][0]) || tokens[index][0] == '_') &&
                !allowed.Contains(tokens[index]))
                throw Failure("Skrypt używa kwalifikatora spoza wybranej bazy lub tabel źródłowego zapytania.");
        }
        // A write whose target could not be determined is refused.
        if (write && targets.Count == 0)
            throw Failure("Nie ustalono rzeczywistej tabeli zapisu SQL. Nieobsługiwana składnia wymaga oddzielnego adaptera.");
        return [..targets];
    }
    internal void ValidateWrite(string sql) => Check(sql, true);
    internal static IReadOnlyList<string> Tokens(
        string sql, bool escapeBackslash = true) => ScanTokens(
            sql, false, escapeBackslash);
    internal static IReadOnlyList<string> ExactTokens(
        string sql, bool escapeBackslash = true) => ScanTokens(
            sql, true, escapeBackslash);
    internal static IReadOnlyList<string> ExactTokens(
        string sql,
        List<int> offsets,
        bool escapeBackslash,
        bool bracketedIdentifiers = false) => ScanTokens(
            sql, true, escapeBackslash, offsets, bracketedIdentifiers);
    /// <summary>
    /// Splits SQL into words, literals, identifiers and single-character tokens. It throws on
    /// comments, ";", unterminated literals and invalid quoted identifiers.
    /// </summary>
    private static IReadOnlyList<string> ScanTokens(
        string sql, bool preserveLiterals, bool escapeBackslash,
        List<int>? offsets = null, bool bracketedIdentifiers = false)
    {
        var tokens = new List<string>();
        for (var index = 0; index < sql.Length;)
        {
            var c = sql[index];
            if (char.IsWhiteSpace(c))
            {
                index++;
                continue;
            }
            // offsets receives the start index of every token in the same order as tokens.
            offsets?.Add(index);
            if (c is '\'' or '"')
            {
                var start = index;
                var quote = c;
                index++;
                var complete = false;
                while (index < sql.Length)
                {
                    // With backslash escaping on, a backslash skips the next character, and a
                    // trailing backslash runs past the end and leaves the literal incomplete.
                    if (escapeBackslash && sql[index] == '\\')
                        index += 2;
                    else if (sql[index++] == quote)
                    {
                        if (index < sql.Length && sql[index] == quote)
                            index++;
                        else
                        {
                            complete = true;
                            break;
                        }
                    }
                }
                // A literal with no closing quote is never accepted.
                if (!complete)
                    throw Failure("Niedomknięty literał SQL.");
                // Exact scans keep the literal text with its quotes. Otherwise all literals become
                // "<literal>".
                tokens.Add(preserveLiterals
                    ? sql[start..index] : "<literal>");
            }
            else if (c is ';' or '#' || (index + 1 < sql.Length &&
                         sql[index..(index + 2)] is "--" or "/*"))
                throw Failure("Komentarze i wiele instrukcji SQL nie są dozwolone.");
            else if (bracketedIdentifiers && c == '[')
            {
                // A bracketed identifier keeps its brackets in the token, and its content must be
                // a valid identifier.
                var end = sql.IndexOf(']', index + 1);
                if (end < 0 || !FormCatalog.ValidIdentifier(
                        sql[(index + 1)..end]))
                    throw Failure("Niepoprawny identyfikator SQL w nawiasach.");
                tokens.Add(sql[index..(end + 1)]);
                index = end + 1;
            }
            else if (c == '`')
            {
                // A backtick identifier is stored without its backticks, so `t` and t produce the
                // same token.
                var end = sql.IndexOf('`', index + 1);
                if (end < 0) throw Failure("Niedomknięty identyfikator SQL.");
                var value = sql[(index + 1)..end];
                if (!FormCatalog.ValidIdentifier(value))
                    throw Failure("Niepoprawny identyfikator SQL.");
                // Stripping the backticks lets quoted and bare names compare equal in the
                // validator.
                tokens.Add(value);
                index = end + 1;
            }
            else if (char.IsAsciiLetterOrDigit(c) || c == '_')
            {
                // Words are runs of ASCII letters, digits and "_". Multi-character operators such
                // as "<=" split into single tokens.
                var start = index++;
                while (index < sql.Length && (char.IsAsciiLetterOrDigit(sql[index]) ||
                       sql[index] == '_'))
                    index++;
                tokens.Add(sql[start..index]);
            }
            else
            {
                tokens.Add(c.ToString());
                index++;
            }
        }
        return tokens;
    }
    /// <summary>
    /// Quotes a name through DatabaseSession only after checking that it is a valid identifier.
    /// </summary>
    internal static string Identifier(string name)
    {
        if (!FormCatalog.ValidIdentifier(name))
            throw Failure("Niepoprawny identyfikator adaptera Pascal.");
        return DatabaseSession.Identifier(name);
    }
    /// <summary>
    /// Prefixes a condition with " WHERE " unless it already starts with WHERE. For example, "a=1"
    /// becomes " WHERE a=1", and blank input gives "".
    /// </summary>
    private static string Where(string text) =>
        string.IsNullOrWhiteSpace(text) ? "" :
        (text.TrimStart().StartsWith("WHERE", StringComparison.OrdinalIgnoreCase) ? " " : " WHERE ") + text;
}
