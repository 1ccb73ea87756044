/*
 * Exports one record to XML by running a form's export query and writing its rows as an extra
 * table, and it also holds checks for work on source reference forms. WriteQueryAsync gets column
 * types from the child table and the other tables the query names. It then streams the query rows
 * into the shared XML writer, checking each row before writing it. The reference helpers re-check
 * cancellation, the license, program access, form scope and setup state before the work goes on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Navigation;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class SourceRecordXml
    {
    /// <summary>Writes the rows of the form's declared export query as one more table of the record.</summary>
    internal async Task WriteQueryAsync(SourceRecordXmlExport definition)
    {
        var transaction = tx;
        var columns = await Columns(connection, transaction, info.Database, definition.ChildTable, token);
        // Column types are matched by name without regard to case, and the relation column has to
        // exist in the child table itself.
        var byName = columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        if (!byName.ContainsKey(definition.Relation))
            throw new ApiException(422, "record_xml_export_relation", $"W tabeli {definition.ChildTable} brakuje kolumny powiązania {definition.Relation}.");
        // TryAdd keeps the first entry for a name, so when another query table has a column with
        // the same name, the child table's type wins.
        foreach (var table in definition.Query.Tables.Where(table => !table.Equals(definition.ChildTable, StringComparison.OrdinalIgnoreCase)))
            foreach (var column in await Columns(connection, transaction, info.Database, table, token)) byName.TryAdd(column.Name, column);
        xml.WriteStartElement("table");
        xml.WriteAttributeString("name", definition.ChildTable);
        xml.WriteAttributeString("export_relation", definition.Relation);
        // The SQL gets a fixed LIMIT, and the read loop also throws once the row count reaches
        // MaximumRecordXmlRows.
        await using var command = DatabaseSession.Command(connection, transaction, definition.Query.Sql + " LIMIT " + 10001.ToString(CultureInfo.InvariantCulture));
        BusinessDb.AddWithValue(command.Parameters, "@export_record_id", id);
        await using var lease = await MySqlReadLease.OpenAsync(command, token);
        var reader = lease.Reader;
        var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var relation = Array.FindIndex(names, name => name.Equals(definition.Relation, StringComparison.OrdinalIgnoreCase));
        // Values are found by column name, so the relation key must be present and no two result
        // columns may share a name, ignoring case.
        if (relation < 0 || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw new ApiException(422, "record_xml_export_relation", "Zapytanie eksportu musi jednoznacznie zwrócić klucz powiązania i nazwy kolumn.");
        for (var rows = 0; await reader.ReadAsync(token); rows++)
        {
            if (rows >= MaximumRecordXmlRows) throw RecordXmlLimit();
            // Every row's relation value must equal the exported id exactly, which stops the query
            // from writing rows that belong to another document.
            if (!string.Equals(StoredValue(reader, relation), id, StringComparison.Ordinal))
                throw new ApiException(422, "record_xml_export_relation", "Pozycja z zapytania eksportu należy do innego dokumentu.");
            xml.WriteStartElement("row");
            // A column is written only if it may be exported and its type is known from one of the
            // query's tables. Other columns are skipped without an error.
            for (var i = 0; i < names.Length; i++) if (Exportable(names[i]) && byName.TryGetValue(names[i], out var column))
            {
                string value;
                if (!reader.IsDBNull(i) && reader.GetFieldType(i) == typeof(byte[]))
                {
                    // GetBytes with a null buffer returns the field length, so values over
                    // 2,000,000 bytes are rejected before they are read.
                    if (reader.GetBytes(i, 0, null, 0, 0) > 2000000) throw RecordXmlLimit();
                    // The bytes are written as hex after a marker, so {0x0A, 0xFF} becomes
                    // "%binary%0AFF".
                    value = "%binary%" + Convert.ToHexString((byte[])reader.GetValue(i));
                }
                else value = StoredValue(reader, i);
                WriteField(names[i], column.Type, value);
            }
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }
    }

    private bool ReferenceWorkCurrent(SourceReferenceFormWork work)
    {
        // Work stays current only while the owner token and the flow are both not canceled and the
        // source is still current.
        return !work.Owner.IsCancellationRequested && !work.Flow.Canceled && ReferenceSourceCurrent(work);
    }

    private async Task RequireReferenceSourceAsync(SourceReferenceFormWork work, string module, string key, DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken cancel)
    {
        var license = await RequireLicense(cancel);
        RequireProgramAccess(work.Origin.Form, license);
        await _database.RequireFormScopeAsync(c, tx, info, module, key, work.Flow.Scope.RecordId, work.Flow.Scope, cancel);
        // Native setup forms get extra target and row checks. A RecordId of "0" passes a null row
        // instead of reading one.
        if (work.Origin.NativeSetup)
        {
            var creation = SourceCompanyCreation.Get(work.Flow.Context);
            // Scope is checked only when a company creation exists in the flow context.
            creation?.RequireScope(work.Flow.Scope);
            await RequireSetupFormTargetAsync(work.Origin.Form, c, tx, info, cancel, creation);
            SourceSetupForms.ValidateRow(
                work.Origin.Form,
                work.Flow.Scope.RecordId,
                work.Flow.Scope.RecordId == "0" ? null : await ReadRecord(c, tx, info.Database, work.Origin.Form.Table, work.Flow.Scope.RecordId, false, cancel),
                creation);
        }
        await RequireSourceViewContextAsync(work.Flow.Context, work.Origin.Form, c, tx, info, cancel, true);
    }

    private static bool SameSourceIdentity(LegacyFormShowTable table, RelatedFormRequest request)
    {
        return table.SourceIdentity == request.SourceIdentity;
    }

    private bool ProgramAllowsForm(XmlForm form, LicenseStatus license)
    {
        return ProgramAllows(form.Module, form.Table, license);
    }

    private static bool IsRelationField(FormField field, string relationField)
    {
        // Names are compared with case, unlike TargetHasField below, which ignores case.
        return field.Name == relationField;
    }

    private static bool TargetHasField(XmlForm target, KeyValuePair<string, string> pair)
    {
        return target.Fields.Any(field => field.Name.Equals(pair.Key, StringComparison.OrdinalIgnoreCase));
    }
}
