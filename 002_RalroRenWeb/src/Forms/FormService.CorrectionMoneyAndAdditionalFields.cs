/*
 * Computes a SHA-256 fingerprint and row count for a correction row picked by basis and correction
 * ids, and applies additional-field edits to one form record inside a single write transaction.
 * The fingerprint SQL is built from the form layout plus a fixed WHERE clause. SQLite connections
 * hash it inline; other connections go through a helper that runs the same query with the same
 * hashing scheme. The apply path checks the lease, license and request against the panels rendered
 * for the form, maps values to columns, reconciles panel assignments and logical names, remaps
 * keys through AdditionalFieldsSessionState, then writes through
 * AdditionalFieldDefinitions.UpdateValuesAsync.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Owns form load orchestration: resolve XML, DB connection, and generated SQL, then execute.
/// It does not build HTML, mutate source data, or interpret domain behavior beyond the documented ODBC special case.
/// </summary>
public sealed partial class FormService
{
    /// <summary>
    /// Carries correction-row results without copying a reader row.
    /// The reader remains owned by this method for the whole correction-mode row lifetime.
    /// </summary>
    public async Task<CorrectionMoney?> ComputeCorrectionMoneyAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction, long businessBasisId, long correctionId,
                                                                    string form, string reference, CancellationToken ct)
    {
        // The reference is spliced into the SQL text as a table name, so anything failing the
        // pattern yields null and no query runs.
        if (!XmlForm.SafeTableNameRegex().IsMatch(reference)) return null;
        // Unlike a bad table name, bad ids throw rather than returning null, so callers can tell a
        // rejected selector from an unusable reference.
        if (!businessBasisId.IsValidDatabaseId() || !correctionId.IsValidDatabaseId()) throw new InvalidOperationException("Invalid correction finance selectors");
        var layout = (await XmlFormCatalog.OpenAsync(form, ct)).EnsureDataSource();
        // The statement is the layout-driven column SQL after SELECT * FROM the reference,
        // filtered on korekta and idkost with LIMIT 1. Because of the limit, the row count in the
        // result is only ever 0 or 1.
        var sql = new LegacyDataSqlVisitor(layout.Fields, layout.DataBase, layout.DataBase.CorrectionSqlOrEmpty).AppendAll(new StringBuilder($"SELECT * FROM {reference} "))
            .Append("WHERE korekta = @basis AND idkost = @correction LIMIT 1").ToString();
        // Non-SQLite connections get the finished SQL and layout, so both paths query the same
        // text.
        if (connection is not SqliteConnection) return await ComputeCorrectionMoneyWithoutSqliteHashAsync(connection, transaction, businessBasisId, correctionId, sql, layout, ct);
        // A single zero byte is fed in before any row, matching the helper, so an empty result
        // still has a fixed digest: the SHA-256 of that one byte.
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); hash.AppendData(new byte[]{0});
        var command = DatabaseSession.Command(connection, transaction, sql); DbDataReader? reader = null;
        try
        {
            BusinessDb.AddWithValue(command.Parameters, "@basis", businessBasisId);
            BusinessDb.AddWithValue(command.Parameters, "@correction", correctionId);
            reader = await command.ExecuteReaderAsync(ct);
            // Each row becomes a JSON array of its column values in reader order, after
            // ReadStoredValue normalises them, so the digest depends on column order as well as
            // values.
            var rows=0; while (await reader.ReadAsync(ct)) { rows++;
                hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(Enumerable.Range(0, reader.FieldCount).Select(index => InvoiceChildService.ReadStoredValue(reader.GetValue(index))).ToArray()));
            }
            // GetHashAndReset finalises the digest, which is returned Base64-encoded together with
            // the number of rows hashed.
            return new CorrectionMoney(Convert.ToBase64String(hash.GetHashAndReset()), rows);
        }
        finally { if (reader != null) await reader.DisposeAsync(); await command.DisposeAsync(); }
    }

    /// <summary>
    /// The hash is created outside the local function and captured by it, so the zero-byte prefix
    /// and every row go into one digest, finalised after HashRowsAsync returns.
    /// </summary>
    private static async Task<CorrectionMoney?> ComputeCorrectionMoneyWithoutSqliteHashAsync(DbConnection connection, DbTransaction? transaction,
        long basisId, long correctionId, string sql, LegacyFormLayout layout, CancellationToken ct)
    {
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // No visitor is passed, so rows are only hashed. HashRowsAsync is called once, which keeps
        // the output equal to the SQLite path for the same rows.
        var rows = await HashRowsAsync(sql, null);
        return new CorrectionMoney(Convert.ToBase64String(hash.GetHashAndReset()), rows);

        async Task<int> HashRowsAsync(string sql, Action<DbDataReader>? visit)
        {
            hash.AppendData(new byte[] { 0 });
            var command = DatabaseSession.Command(connection, transaction, sql);
            DbDataReader? reader = null;
            try
            {
                BusinessDb.AddWithValue(command.Parameters, "@basis", basisId);
                BusinessDb.AddWithValue(command.Parameters, "@correction", correctionId);
                reader = await command.ExecuteReaderAsync(ct);
                var count = 0;
                while (await reader.ReadAsync(ct))
                {
                    // The visitor, when given, sees the reader positioned on the row before its
                    // values are read for hashing.
                    visit?.Invoke(reader);
                    var values = Enumerable.Range(0, reader.FieldCount)
                        .Select(index => InvoiceChildService.ReadStoredValue(reader.GetValue(index))).ToArray();
                    hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(values));
                    count++;
                }
                return count;
            }
            finally { if (reader != null) await reader.DisposeAsync(); await command.DisposeAsync(); }
        }
    }

    public async Task<AdditionalFieldsApplied> ApplyAdditionalFieldsAsync(
        string table, FormSessions.Lease lease, RalroRen.Web.Licensing.LicenseStatus license, AdditionalFieldsRequest request, string? id = null)
    {
        // The trimmed id must equal the lease's active record, so a null id or a stale form
        // throws. Past this check the trimmed id is non-null.
        if (lease.ActiveRecordId == null || lease.ActiveRecordId != id?.Trim()) throw new InvalidOperationException("Refresh the form and retry the additional field operation.");
        // Editing requires the license to be in Editable mode. The check comes before the write
        // transaction opens, so a refused license never starts one.
        if (license.AdditionalFieldsMode != AdditionalFieldsMode.Editable) throw new AdditionalFieldsPolicyException("Additional fields editing is not enabled for this MeteorytDesktop installation.");
        // All reads and writes below share the transaction's connection c and transaction a. info
        // supplies the database provider that decides key comparison and whitespace handling.
        return await DatabaseSession.WriteTransactionAsync(lease, BusinessDb.MySqlDatabase(lease.Connection), async (c, a, info, token) =>
        {
            var layout = (await XmlFormRegistry.OpenAsync(table, token)).Layout;
            // Panels come from the form layout combined with definitions stored in the database.
            // The flat definition list and the ordinal panel-id set below drive every membership
            // check.
            var panels = AdditionalFieldRendering.Panels(layout.Fields, (await AdditionalFieldDefinitions.LoadAsync(c, a, token)).Definitions);
            var definitions = panels.SelectMany(p => p.Fields).Select(f => f.Definition).ToArray();
            var panelIds = panels.Select(panel => panel.Id).ToHashSet(StringComparer.Ordinal);
            var panelLabels = panels.ToDictionary(panel => panel.Id, panel => panel.Heading.TextContent, StringComparer.Ordinal);
            // Panel keys the form does not render are collected and sorted in current-culture
            // order for the error message.
            var unknown = request.Panels
                .Where(pair => !panelIds.Contains(pair.Key))
                .Select(pair => panelLabels.GetValueOrDefault(pair.Key, pair.Key))
                .OrderBy(label => label, StringComparer.CurrentCulture).ToArray();
            if (unknown.Length > 0) throw new AdditionalFieldsPolicyException($"This form does not accept additional field values: {string.Join(", ", unknown)}.");
            var visibleDefinitions = definitions.Select(definition => definition.Id).ToHashSet(StringComparer.Ordinal);
            // Field keys are checked against visible definition ids, legacy and checklist keys
            // against panel ids. Each group is sorted ordinally and prefixed, giving a message
            // such as "field:a, legacy:p1".
            var panelUnknown = request.Fields.Keys.Where(id => !visibleDefinitions.Contains(id))
                    .OrderBy(id => id, StringComparer.Ordinal).Select(id => "field:" + id)
                .Concat(request.LegacyFieldValues.Keys.Where(id => !panelIds.Contains(id))
                    .OrderBy(id => id, StringComparer.Ordinal).Select(id => "legacy:" + id))
                .Concat(request.CheckListPanels.Keys.Where(id => !panelIds.Contains(id))
                    .OrderBy(id => id, StringComparer.Ordinal).Select(id => "checklist:" + id)).ToArray();
            if (panelUnknown.Length > 0) throw new AdditionalFieldsPolicyException($"This form does not accept additional field values: {string.Join(", ", panelUnknown)}.");
            // For a field whose SourceColumn matches the date pattern, only the text before the
            // first comma names the result. The field's EmptyResult is used only when the request
            // has no entry for that field id. Panel-field values default to empty text.
            var prepared=AdditionalFieldRendering.PrepareApply(request, panels,
                f=>BusinessDb.GetCurrentResult(BusinessDb.DateUsagePattern().IsMatch(f.SourceColumn ?? "") ? f.SourceColumn!.Split(',')[0] : f.SourceColumn ?? f.FieldName,
                    FormAdditionalFieldStorage.PreserveStoredWhitespace(info.DatabaseProvider, f.Kind, request.Fields.GetValueOrDefault(f.Id),
                        request.Fields.ContainsKey(f.Id) ? null : f.EmptyResult)),
                (panelId,fieldName)=>BusinessDb.GetCurrentResult(fieldName,
                    FormAdditionalFieldStorage.PreserveStoredWhitespace(info.DatabaseProvider, "Text", request.PanelFields.GetValueOrDefault(panelId)?.GetValueOrDefault(fieldName), "")));
            // Any rejection returns an unapplied result that carries the rejections, before any
            // record lookup or write.
            if (prepared.Rejected.Count > 0)
                return new AdditionalFieldsApplied(id?.Trim() ?? "", new Dictionary<string, string>(), false, false, prepared.Rejected);
            var parsedFields = prepared.Fields;
            // Only definitions that received a parsed value count as changed. That count decides
            // whether a missing record is an error and sets the changed flag in the result.
            var changedDefinitions = definitions.Where(f => parsedFields.ContainsKey(f.Id)).ToArray();
            var fieldValues = parsedFields;
            var trimmedId = id?.Trim();
            var exists = false;
            if (trimmedId != null)
            {
                // The identifier field is matched case-insensitively by name, and the select
                // expression is built from it.
                var key=layout.Fields.FirstOrDefault(field=>string.Equals(field.Name,layout.IdentifierField,StringComparison.OrdinalIgnoreCase));
                var select=BusinessDb.SelectExpression(key,"f." + BusinessDb.Identifier(layout.IdentifierField));
                var rows=await BusinessDb.QueryAsync(c,a,null!, layout.DataBase.SqlOrEmpty,
                    select + " = @id",p=>BusinessDb.AddWithValue(p,"@id",trimmedId),token:token);
                // More than one match for the id throws, so an ambiguous identifier never gets
                // written.
                if (rows.Count > 1) throw new InvalidDataException("Select one row only");
                exists = rows.Count == 1;
            }
            // A missing record is an error only when there is something to save. Otherwise the
            // call returns an empty, unapplied result.
            if (!exists)
            {
                if (changedDefinitions.Length > 0 || fieldValues.Count > 0)
                    throw new InvalidOperationException("Additional fields could not be saved. The selected form record no longer exists.");
                return new AdditionalFieldsApplied(trimmedId ?? "", new Dictionary<string, string>(), false, false);
            }
            var reservedSourceColumns = layout.Fields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
            // Column-stored changed fields may reuse their source column only when it is unset or
            // is not one of the form's own layout columns. The map keeps id to column, and the
            // column may be null.
            var reusable = changedDefinitions.Where(f => f.EffectiveStorage == AdditionalFieldDefinition.ColumnStorage
                && (f.SourceColumn == null || !reservedSourceColumns.Contains(f.SourceColumn))).ToDictionary(f => f.Id, f => f.SourceColumn);
            var legacyPanelValues=prepared.LegacyPanelValues;
            // Column creation, panel assignment and key remapping run only when the form has
            // definitions, a checklist panel or legacy panel values.
            if (definitions.Length > 0 || panels.Any(p => p.Kind == AdditionalFieldDefinition.KindCheckList) || legacyPanelValues.Count > 0)
            {
                await AdditionalFieldDefinitions.EnsureColumnsAsync(c, info.DatabaseProvider, reservedSourceColumns, reusable, token);
                var effectiveColumns = changedDefinitions
                    .Where(f => reusable.ContainsKey(f.Id))
                    .ToDictionary(f => f.Id, f => reusable[f.Id], StringComparer.Ordinal);
                var fieldKeyComparer = AdditionalFieldPanelAssignments.KeyComparer(info.DatabaseProvider);
                // Values are re-keyed by target column using the provider's key comparer. Two
                // fields landing on the same column must carry identical text: "5" and "5" merge,
                // while "5" and "6" throw.
                fieldValues = new Dictionary<string, string>(fieldKeyComparer);
                foreach (var field in parsedFields)
                {
                    var column = effectiveColumns.GetValueOrDefault(field.Key)
                        ?? AdditionalFieldPanelAssignments.WriteColumn(field.Key, definitions);
                    if (fieldValues.TryAdd(column, field.Value)) continue;
                    if (!string.Equals(fieldValues[column], field.Value, StringComparison.Ordinal))
                        throw new AdditionalFieldsPolicyException($"Additional field {column} received conflicting browser and server-rendered values. Refresh the form and retry.");
                }
                // Panel-stored fields start from the value already in the record and are replaced
                // by the request's panel value when one was sent. The result joins the same column
                // map under the same conflict rule.
                foreach (var panel in panels)
                    foreach (var field in panel.Fields.Where(field=>field.Definition.EffectiveStorage==AdditionalFieldDefinition.PanelStorageForPayment))
                    {
                        var column = effectiveColumns.GetValueOrDefault(field.Definition.Id) ?? AdditionalFieldPanelAssignments.WriteColumn(panel.Id, definitions);
                        var stored = await GetAdditionalFieldText(c, a, table, layout.IdentifierField, trimmedId!, column, token);
                        if (request.PanelFields.TryGetValue(panel.Id, out var fields) && fields.TryGetValue(field.Definition.FieldName, out var v))
                            stored = FormAdditionalFieldStorage.PreserveStoredWhitespace(info.DatabaseProvider, "Text", v, "");
                        if (fieldValues.TryAdd(column, stored)) continue;
                        if (!string.Equals(fieldValues[column], stored, StringComparison.Ordinal))
                            throw new AdditionalFieldsPolicyException($"Additional field {column} received conflicting browser and server-rendered values. Refresh the form and retry.");
                    }
                // Existing panel assignments are loaded first. Only panel-stored changed fields
                // whose panel appears in the request's panel fields are assigned, each to its
                // reused column or the panel's write column.
                var panelFields = await AdditionalFieldPanelAssignments.LoadForUpdateAsync(c, a, layout.Key, panelIds, token);
                await AdditionalFieldPanelAssignments.AssignAsync(c, info.DatabaseProvider, layout.Key, panelIds, changedDefinitions
                    .Where(f => f.EffectiveStorage == AdditionalFieldDefinition.PanelStorageForPayment
                        && request.PanelFields.ContainsKey(f.EffectivePanelId))
                    .ToDictionary(f=>f.Id,f=>effectiveColumns.GetValueOrDefault(f.Id)
                        ?? AdditionalFieldPanelAssignments.WriteColumn(f.EffectivePanelId, definitions), StringComparer.Ordinal), panelFields, token);
                // A reused column that a panel assignment already claims is refused, since one
                // column would then hold two fields.
                if (AdditionalFieldPanelAssignments.ClaimedWriteColumns(panelFields, panelIds).Overlaps(reusable.Values))
                    throw new AdditionalFieldsPolicyException("An updated additional field is already assigned to another form panel. Refresh the form and retry.");
                // Every column now in use, reused or assigned, is passed with all definition ids
                // plus each panel's legacy id, so logical names are reserved against the complete
                // set.
                var claimedColumns = reusable.Values.Concat(AdditionalFieldPanelAssignments.ClaimedWriteColumns(panelFields, panelIds)).ToArray();
                var definitionIds = definitions.Select(f => f.Id)
                    .Concat(panelIds.Select(id => AdditionalFieldsSessionState.LegacyDefinitionId(id)))
                    .ToArray();
                var reservedLogicalNames = await AdditionalFieldDefinitions.ClaimPanelFieldNamesAsync(
                    c, a, reservedSourceColumns, claimedColumns, candidateDefinitionIds: definitionIds, ct:token);
                var fieldNameComparer = AdditionalFieldPanelAssignments.KeyComparer(info.DatabaseProvider);
                // A reserved logical name is adopted only when the provider comparer finds it
                // equal to the field name. Otherwise the definition keeps its current LogicalName.
                foreach (var definition in definitions.Where(f => f.EffectiveStorage == AdditionalFieldDefinition.PanelStorageForPayment))
                {
                    var claimed = reservedLogicalNames.GetValueOrDefault(definition.Id);
                    if (!string.IsNullOrEmpty(claimed) && fieldNameComparer.Equals(claimed, definition.FieldName))
                        definition.LogicalName = claimed;
                }
                // The same adoption is repeated on the definitions nested in each panel's fields.
                foreach (var panel in panels)
                    foreach (var field in panel.Fields.Where(f => f.Definition.EffectiveStorage == AdditionalFieldDefinition.PanelStorageForPayment))
                    {
                        var claimed = reservedLogicalNames.GetValueOrDefault(field.Definition.Id);
                        if (!string.IsNullOrEmpty(claimed) && fieldNameComparer.Equals(claimed, field.Definition.FieldName))
                            field.Definition.LogicalName = claimed;
                    }
                // Definition ids, panel ids, nested field ids, legacy keys and column keys are all
                // remapped through AdditionalFieldsSessionState, keyed by the record id. The
                // with-copies carry LogicalName across.
                definitions = definitions.Select(field => field with {
                    Id = AdditionalFieldsSessionState.ObfuscateDefinitionId(trimmedId!, field.Id),
                    LogicalName = field.LogicalName }).ToArray();
                panels = panels.Select(panel => panel with {
                    Id = AdditionalFieldsSessionState.ObfuscatePanelId(trimmedId!, panel),
                    Fields = panel.Fields.Select(field => field with { Definition = field.Definition with {
                        Id = AdditionalFieldsSessionState.ObfuscateDefinitionId(trimmedId!, field.Definition.Id),
                        LogicalName = field.Definition.LogicalName }}).ToArray(),
                    HiddenFields = panel.HiddenFields.Select(field => field with { Definition = field.Definition with {
                        Id = AdditionalFieldsSessionState.ObfuscateDefinitionId(trimmedId!, field.Definition.Id),
                        LogicalName = field.Definition.LogicalName }}).ToArray(),
                    CheckItems = panel.CheckItems.Select(item => item with {
                        Field = item.Field == null ? null : item.Field with { Definition = item.Field.Definition with {
                            Id = AdditionalFieldsSessionState.ObfuscateDefinitionId(trimmedId!, item.Field.Definition.Id),
                            LogicalName = item.Field.Definition.LogicalName }}}).ToArray()
                }).ToArray();
                legacyPanelValues = legacyPanelValues.ToDictionary(
                    pair => AdditionalFieldsSessionState.ObfuscatePanelId(trimmedId!, pair.Key), pair => pair.Value, StringComparer.Ordinal);
                fieldValues = fieldValues.ToDictionary(
                    pair => AdditionalFieldsSessionState.ObfuscateDefinitionColumn(trimmedId!, pair.Key), pair => pair.Value,
                    AdditionalFieldPanelAssignments.KeyComparer(info.DatabaseProvider));
            }
            // Current text is read for every column key about to be written, so the stored form
            // can shape the new value.
            var existing = new Dictionary<string, string>(AdditionalFieldPanelAssignments.KeyComparer(info.DatabaseProvider));
            foreach (var column in fieldValues.Keys)
                existing[column] = await GetAdditionalFieldText(c, a, table, layout.IdentifierField, trimmedId!, column, token);
            // The whitespace rule is applied again, with the value kind inferred from the text
            // already stored in that column.
            fieldValues = fieldValues.ToDictionary(pair => pair.Key,
                pair => existing.TryGetValue(pair.Key, out var stored)
                    ? FormAdditionalFieldStorage.PreserveStoredWhitespace(info.DatabaseProvider, FormAdditionalFieldStorage.InferKind(stored), pair.Value, "")
                    : pair.Value,
                AdditionalFieldPanelAssignments.KeyComparer(info.DatabaseProvider));
            await AdditionalFieldDefinitions.UpdateValuesAsync(c, info.DatabaseProvider, layout.IdentifierField, trimmedId!, fieldValues, token);
            // Reaching this point means the record exists and was updated. The changed flag
            // reports whether any definition received a value.
            return new AdditionalFieldsApplied(trimmedId, legacyPanelValues, true, changedDefinitions.Length > 0);
        });
    }

    private async Task<string> GetAdditionalFieldText(DbConnection connection, DbTransaction? transaction, string table, string identifierField, string id, string column, CancellationToken ct)
    {
        // The column, table and identifier names are quoted through BusinessDb.Identifier, while
        // the id is bound as a parameter. IFNULL plus the ?? fallback make a NULL column or a
        // missing row read as "".
        var identifier = BusinessDb.Identifier(column);
        return await BusinessDb.ScalarTextAsync(connection, transaction,
            $"SELECT IFNULL({identifier},'') FROM {BusinessDb.Identifier(table)} WHERE {BusinessDb.Identifier(identifierField)} = " + "@id",
            p=>BusinessDb.AddWithValue(p,"@id",id),token:ct) ?? "";
    }

    /// <summary>Defensive payload handling before creating the database session.</summary>
    public async Task<AdditionalFieldsApplied?> ApplyAdditionalFieldsAsync(AdditionalFieldsPayload payload)
    {
        // A payload without a table returns null before any lease is taken.
        if (payload.Table == null) return null;
        var lease = await FormSessions.AcquireWriteLeaseAsync(payload.SessionToken);
        // The lease is disposed here only when the apply throws, and the exception is rethrown
        // unchanged. On success the lease is not disposed by this method.
        try { return await ApplyAdditionalFieldsAsync(payload.Table, lease, payload.License, payload.Request, payload.Id); }
        catch { await lease.DisposeAsync(); throw; }
    }
}
