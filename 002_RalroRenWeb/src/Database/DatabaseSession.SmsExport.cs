/*
 * Builds an SMS export as a ZIP archive. The options come from the dk_configs directory setting
 * and the export definition's plugin.pas script. Matching dk_serwis rows are then streamed into
 * the archive, with one XML message per valid phone number. The filter is validated against those
 * options, and export permission and branch scope are checked before the query runs.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    internal async Task<SmsExportOptions> ReadSmsExportOptionsAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, PascalRuntime runtime,
        SourceExportDefinition definition, CancellationToken ct)
    {
        var configColumns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_configs", ct);
        var directory = "";
        // The directory setting is only read when dk_configs has the id, nazwa and wartosc
        // columns. Otherwise an empty directory is passed on.
        if (configColumns.ContainsKey("id") && configColumns.ContainsKey("nazwa") && configColumns.ContainsKey("wartosc"))
        {
            await using var config = Command(c, tx,
                $"SELECT wartosc FROM {Qualified(info.Database, "dk_configs")} " +
                "WHERE nazwa='pln_sciezka_sms' ORDER BY id LIMIT 1");
            // When the setting appears more than once, the row with the lowest id is used.
            directory = LoginText(await config.ExecuteScalarAsync(ct));
        }
        return SourcePluginExportOptions.LoadSms(runtime,
            Path.Combine(definition.Directory, "plugin.pas"), directory, ct);
    }

    private async Task<long> WriteSmsExportAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, SourceExportDefinition definition,
        SourceExportRequest request, PascalRuntime runtime, Stream output, Action checkLimit,
        CancellationToken ct)
    {
        var options = await ReadSmsExportOptionsAsync(c, tx, info, runtime, definition, ct);
        // The script must expose dk_serwis as an export table, or the export stops with 422.
        if (!options.Tables.Any(option => option.Name == "dk_serwis"))
            throw new ApiException(422, "sms_export_table", "Skrypt nie udostępnia tabeli do eksportu SMS.");
        var (status, from, to, prefix, message) = SourceSmsExport.Validate(options, request.SmsFilter);
        var columns = await WorkspaceSchema(c, tx, info, "dk_serwis", "id,komorka,status,data_zgloszenia".Split(','), ct, false);
        var permissions = await GetNavigationPermissionContextAsync(c, tx, info, ct, [], "dk_serwis");
        // Besides the export permission, a branch-restricted account needs an id_oddzial column
        // and a known branch id. Without both, the export is refused with 403 rather than run
        // unfiltered.
        if (!LegacyPermissionPolicy.Allows(permissions.UserStatus ?? -1,
                "dk_serwis", LegacyPermissionOperation.Export, true,
                [], false, false, false)
            || (permissions.BranchRestricted && (!columns.ContainsKey("id_oddzial")
                || permissions.BranchId is null)))
            throw new ApiException(403, "sms_export_scope", "Bieżące konto nie ma zakresu eksportu dla tej tabeli.");
        // The query asks for one row more than the 20000-row limit, so an oversized range is
        // detected rather than silently cut off.
        await using var command = Command(c, tx,
            $"SELECT komorka FROM {Qualified(info.Database, "dk_serwis")} " +
            "WHERE status=@status AND data_zgloszenia>=@from AND data_zgloszenia<=@to AND komorka IS NOT NULL" +
            (permissions.BranchRestricted ? " AND id_oddzial=@branch" : "") +
            " ORDER BY id DESC LIMIT 20001");
        BusinessDb.AddWithValue(command.Parameters, "@status", status);
        BusinessDb.AddWithValue(command.Parameters, "@from", from);
        BusinessDb.AddWithValue(command.Parameters, "@to", to);
        if (permissions.BranchRestricted)
            BusinessDb.AddWithValue(command.Parameters, "@branch", permissions.BranchId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = 0;
        var written = 0;
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            while (await reader.ReadAsync(ct))
            {
                // The limit is checked as rows are read, so entries already written to the output
                // may precede the 422.
                if (++rows > 20000)
                    throw new ApiException(422, "sms_export_limit", "Zawęź zakres dat do maksymalnie 20 000 rekordów.");
                var number = SqlTextValue.Read(reader, 0).Trim();
                var digits = new string([.. number.Where(char.IsAsciiDigit)]);
                // The number must have 1 to 25 digits and no characters outside digits and the
                // listed punctuation; otherwise the row is skipped. For example "+48 600-100-200"
                // gives the digits "48600100200".
                if (digits.Length is < 1 or > 25 || number.Any(ch => !char.IsAsciiDigit(ch) && !"- /+@{}().;:<>".Contains(ch))) continue;
                // The counter only rises for written rows, so entry names stay unique even when
                // the same number appears twice, such as 48600100200_1.xml and 48600100200_2.xml.
                var entry = archive.CreateEntry(digits + "_" + (++written).ToString(CultureInfo.InvariantCulture) + ".xml");
                using (var stream = entry.Open())
                using (var xml = XmlWriter.Create(stream, new() { Indent = true, Encoding = new UTF8Encoding(false) }))
                {
                    xml.WriteStartElement("xmlsms", "http://smsfall.pl/SMSXMLBean");
                    xml.WriteElementString("content", "http://smsfall.pl/SMSXMLBean", message);
                    xml.WriteStartElement("recipients", "http://smsfall.pl/SMSXMLBean");
                    xml.WriteElementString("phoneNumber", "http://smsfall.pl/SMSXMLBean", prefix + digits);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
                // checkLimit is called after every entry and once more after the archive is
                // disposed. Disposing the archive writes its central directory, which adds to the
                // output.
                checkLimit();
            }
            await MySqlReadDiagnostics.RequireCompleteAsync(reader, command, ct);
            // Rows that all failed the phone check still count as an empty export and give a 422.
            if (written == 0)
                throw new ApiException(422, "sms_export_empty", "Brak rekordów z poprawnym telefonem dla podanego statusu i zakresu dat.");
        }
        checkLimit();
        return written;
    }
}
