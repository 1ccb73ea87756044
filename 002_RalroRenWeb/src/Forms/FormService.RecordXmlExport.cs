/*
 * Builds an XML export of one stored form record after checking form scope, view context, parent,
 * export permission and access to every table involved. SourceRecordXmlAsync runs those checks,
 * reads the record, confirms it still matches the version held by the lease, and then fills a
 * SourceRecordXml holder whose fields the helper methods share. Each stored column passes the
 * private-field and exportability filters before WriteField emits it, and an optional declared
 * query section follows the row. Values over 4,000,000 characters or output over 8,000,000 bytes
 * end the export with RecordXmlLimit; otherwise the UTF-8 bytes and a file name are returned.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task<(byte[] Bytes, string FileName)> SourceRecordXmlAsync(DbConnection connection, DbTransaction? tx, ConnectionInfo info, string module, string key, string id, FormSessionScope scope, XmlForm form, FormSessions.Lease lease, FormSessions.Lease? parentLease, DatabaseStatus status, LicenseStatus license, RecordXmlExportRequest request, CancellationToken token)
    {
        await _database.RequireFormScopeAsync(connection, tx, info, module, key, id, scope, token);
        await RequireSourceViewContextAsync(lease.Context, form, connection, tx, info, token, false);
        await PrepareRelatedParentAsync(lease.Parent, parentLease, form, id, connection, tx, info, license, token, false, false);
        await _database.RequireApplicationExportAsync(connection, tx, info, status, token);
        var plan = Prepare(_catalog.Get(module, key)).Plan;
        // Allowed is checked before Declared, so a form with no export declaration still produces
        // the main row, just without a query section.
        if (!SourceRecordXmlExport.Allowed(plan.SourceTable))
        {
            throw new ApiException(404, "record_xml_export_missing", "Eksport rekordu został wyłączony w definicji formularza.");
        }
        var sourceRecordXmlExport = SourceRecordXmlExport.Declared(plan.SourceTable) ? SourceRecordXmlExport.Read(plan.SourceTable, form.Table) : null;
        // Query tables and the form table are checked together; the case-insensitive Distinct
        // stops a name such as "Towary" and "towary" from being checked twice.
        foreach (var table in (sourceRecordXmlExport?.Query.Tables.AsEnumerable() ?? Array.Empty<string>()).Append(form.Table).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            await _database.RequireTableAllowedAsync(table, token, true);
        }
        var columns = await Columns(connection, tx, info.Database, form.Table, token);
        var physicalKey = FormPhysicalKey(form, columns);
        var record = new SourceRecordXml
        {
            form = form,
            request = request,
            id = id,
            connection = connection,
            tx = tx,
            info = info,
            token = token
        };
        record.stored = await ReadRecord(connection, tx, info.Database, form.Table, id, false, token, physicalKey.Name);
        // A lease with no version, or any change since opening, gives 409, so only the row as
        // opened is exported.
        if (lease.Version == null || lease.Version != Version(record.stored))
        {
            throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia. Odśwież go przed eksportem.");
        }
        record.permissions = await _database.GetNavigationPermissionContextAsync(connection, tx, info, token, [new NavigationCondition("ifczk", "true")], form.Table);
        // Case-insensitive so record keys find their column type whatever their casing.
        var dictionary = columns.ToDictionary(column => column.Name, StringComparer.OrdinalIgnoreCase);
        record.output = new MemoryStream();
        // The stream outlives the writer's block only as far as ToArray, which runs inside both
        // usings before disposal.
        using (record.output)
        using (record.xml = XmlWriter.Create(record.output, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
        }))
        {
            record.xml.WriteStartDocument();
            record.xml.WriteStartElement("export");
            record.xml.WriteAttributeString("type", "auto");
            record.xml.WriteAttributeString("version", "1");
            record.xml.WriteAttributeString("table", form.Table);
            record.xml.WriteStartElement("table");
            record.xml.WriteAttributeString("name", form.Table);
            record.xml.WriteStartElement("row");
            foreach (var item in record.stored)
            {
                if (SourcePrivateFields.Expose(form, item.Key) && record.Exportable(item.Key))
                {
                    var type = dictionary[item.Key].Type;
                    var value = item.Value;
                    // Binary columns arrive as Base64 and are rewritten as "%binary%" plus
                    // uppercase hex, e.g. "AQI=" becomes "%binary%0102"; the length cap applies to
                    // the Base64 text before conversion.
                    if (value != null && (SourceBinaryFields.Blob(type) || type == "binary" || type == "varbinary"))
                    {
                        if (value.Length > 4000000)
                        {
                            throw RecordXmlLimit();
                        }
                        value = "%binary%" + Convert.ToHexString(Convert.FromBase64String(value));
                    }
                    record.WriteField(item.Key, type, value);
                }
            }
            record.xml.WriteEndElement();
            record.xml.WriteEndElement();
            if (sourceRecordXmlExport != null)
            {
                await record.WriteQueryAsync(sourceRecordXmlExport);
            }
            record.xml.WriteEndElement();
            record.xml.WriteEndDocument();
            record.xml.Flush();
            // This final check also covers the query section written after the row.
            if (record.output.Length > 8000000)
            {
                throw RecordXmlLimit();
            }
            // The exportfile attribute, or an empty string when absent, is passed with
            // record.Value so the name can draw only on fields the row filters allow.
            return (record.output.ToArray(), SourceRecordXmlExport.FileName((string?)plan.SourceTable.Attribute("exportfile") ?? "", form.Table, id, record.Value));
        }
    }

    private sealed partial class SourceRecordXml
    {
        public NavigationPermissionContext permissions;

        /// <summary>
        /// Set by SourceRecordXmlAsync before any write; the methods below rely on xml, output,
        /// stored and permissions already being assigned.
        /// </summary>
        public XmlWriter xml;

        public MemoryStream output;

        public Dictionary<string, string> stored;

        public DbConnection connection;

        public DbTransaction? tx;

        public ConnectionInfo info;

        public CancellationToken token;

        public XmlForm form;

        public RecordXmlExportRequest request;

        public string id;

        internal bool Exportable(string name)
        {
            // Only valid identifiers that do not match PrivateExportName can pass.
            if (FormCatalog.ValidIdentifier(name) && !FormService.PrivateExportName.IsMatch(name))
            {
                // Because && binds tighter than ||, every name passes when prices are neither
                // hidden nor excluded; otherwise names starting k_cena, k_wartosc, k_stawka or
                // k_zysk are refused, e.g. with ExcludePurchasePrices set "k_cena_zak" is false
                // and "nazwa" true.
                return permissions.HidePurchasePrices == false && !request.ExcludePurchasePrices || (!name.StartsWith("k_cena", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("k_wartosc", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("k_stawka", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("k_zysk", StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }

        internal void WriteField(string name, string type, string? value)
        {
            // The filter is repeated here so every caller of WriteField gets it, not only the row
            // loop.
            if (Exportable(name))
            {
                xml.WriteStartElement("field");
                xml.WriteAttributeString("name", name);
                xml.WriteAttributeString("type", type);
                if (value == null)
                {
                    // Null is marked by an attribute with no text, keeping it distinct from an
                    // empty string.
                    xml.WriteAttributeString("null", "true");
                }
                else
                {
                    if (value.Length > 4000000)
                    {
                        throw FormService.RecordXmlLimit();
                    }

                    try
                    {
                        // Text holding characters XML cannot carry, such as most control
                        // characters, is re-encoded by PascalBinaryText.Encode instead of making
                        // the writer throw.
                        XmlConvert.VerifyXmlChars(value);
                    }
                    catch (XmlException)
                    {
                        value = PascalBinaryText.Encode(value);
                    }

                    xml.WriteString(value);
                }

                xml.WriteEndElement();
                // Checked after each field so an oversized export stops once the stream passes the
                // cap.
                if (output.Length > 8000000)
                {
                    throw FormService.RecordXmlLimit();
                }
            }
        }

        internal string? Value(string name)
        {
            string? result;
            // Applies the same two filters as the row, so hidden fields yield null;
            // GetValueOrDefault also gives null for a name the record lacks.
            if (Exportable(name) && SourcePrivateFields.Expose(form, name))
            {
                result = stored.GetValueOrDefault(name);
            }
            else
            {
                result = null;
            }

            return result;
        }
    }
}
