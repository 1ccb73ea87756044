/*
 * Provides the list-level bulk actions of the navigation service: reading attachments into an
 * archive or a mail draft, exporting the list as CSV or XML, and printing envelopes. Both
 * attachment entry points go through one gate. The gate validates the selection model, checks that
 * the list exposes the action, calls the program access check for the list's table, and then hands
 * a reader callback to the database selection routine. Export runs CheckCsvAsync first, then pages
 * the list through ActionAsync 200 rows at a time, keeps only rows matching the selection or
 * exclusion keys, and appends each chunk to a temporary file under a byte limit. Envelope printing
 * does its work inside a database callback: it returns a prepared design, renders a stored address
 * layout, or joins per-row HTML envelopes into one preview, and the job is published only after
 * the callback finishes.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Attachments;
using RalroRen.Web.Printing;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>Reads archive attachments of the selected records of the list.</summary>
    public Task<AttachmentDownload> DownloadAttachmentsAsync(
        string module,
        string menu,
        string item,
        NavigationAttachmentArchiveRequest request,
        AttachmentFtp? ftp,
        CancellationToken ct = default) => WithAttachmentSelectionAsync(
            module,
            menu,
            item,
            request,
            "attachment-archive",
            (list, connection, transaction, info, selected, token) => database.ReadAttachmentArchiveAsync(
                connection,
                transaction,
                info,
                list.Table!,
                selected,
                ftp,
                token,
                list.DownloadKsefAttachments),
            ct);

    /// <summary>Reads attachments of the selected records of the list into a mail draft.</summary>
    public Task<RecordAttachmentMailDraft> PrepareAttachmentMailAsync(
        string module,
        string menu,
        string item,
        NavigationAttachmentArchiveRequest request,
        AttachmentFtp? ftp,
        CancellationToken ct = default)
    {
        // Fail before MariaDB/FTP/stream work.
        RecordAttachmentMailDraft.RequireLocal(configuration);
        // The kind string must match a context-menu action kind, because only the archive kind can
        // also be enabled by the list's DownloadAttachments flag.
        return WithAttachmentSelectionAsync(
            module,
            menu,
            item,
            request,
            "attachment-mail",
            (list, connection, transaction, info, selected, token) => database.ReadAttachmentMailAsync(
                connection,
                transaction,
                info,
                list.Table!,
                selected,
                ftp,
                token),
            ct);
    }

    /// <summary>Validates the selection and reads attachments only from lists that expose the requested action.</summary>
    private async Task<T> WithAttachmentSelectionAsync<T>(
        string module,
        string menu,
        string item,
        NavigationAttachmentArchiveRequest request,
        string kind,
        Func<NavigationItem, DbConnection, DbTransaction, ConnectionInfo, IReadOnlyList<string>, CancellationToken, Task<T>> read,
        CancellationToken ct)
    {
        // Walidacja zaznaczenia: bez tego klient z niepoprawnym modelem trafia
        // w niemy bulk-zip załączników listy zamiast dostać błąd.
        var excluded = request.ExcludedIds?.ToArray() ?? [];
        // Selection rules: a partial selection may not carry exclusions, and a whole-list
        // selection may not carry explicit ids. A whole-list selection also allows at most 2000
        // exclusions, and they must pass ValidIds. For example, AllSelected with 2001 excluded ids
        // is rejected with 400.
        if (!request.AllSelected && excluded.Length != 0
            || request.AllSelected && ((request.SelectedIds?.Count ?? 0) > 0 || excluded.Length > 2000 || !NavigationAttachmentArchiveRequest.ValidIds(excluded)))
            throw new ApiException(400, "attachment_selection", "Niepoprawne zaznaczenie całej listy. Zawęź filtry albo wybierz konkretne rekordy.");
        // A null ids value means the whole filtered list minus the exclusions; otherwise only the
        // validated explicit ids are read.
        var ids = request.AllSelected ? null : NavigationAttachmentArchiveRequest.ValidateSelection(request.SelectedIds);
        var list = catalog.GetCurrent(module, menu, item);
        // Since && binds tighter than ||, a list passes the first test if DownloadAttachments is
        // on for the archive kind, or if a supported, visible context action of this kind exists.
        // It must also be supported, not navigate-only, backed by a table, and without a
        // native-identity projection.
        if ((!list.DownloadAttachments || kind != "attachment-archive") &&
            !list.ContextMenu.Any(action => action.Kind == kind && action.Supported && action.Visible)
            || !list.Supported || list.NavigateOnly || list.Table is null || list.SourceProjection?.NativeIdentity is not null)
            throw new ApiException(422, "attachment_archive_list", "Ta lista nie udostępnia pobierania załączników według klucza rekordu.");
        // The status and licence are read before the program access call, so that call runs before
        // any attachment read starts.
        var status = await database.GetStatusAsync(ct);
        var selectionLicense = await licenses.StatusAsync(ct);
        SourceFormProgramAccess.Require(configuration, programs, selectionLicense, module, list.Table);
        // The callback drops the list argument the database routine does not supply and re-adds
        // it, so the shared reader signature still sees the resolved list.
        return await database.NavigationAttachmentSelectionAsync(
            list,
            ids,
            excluded,
            request.Panels,
            status,
            (connection, transaction, info, selected, token) => read(list, connection, transaction, info, selected, token),
            ct);
    }

    /// <summary>Checks that the list, the licence and the session allow an export.</summary>
    public async Task CheckCsvAsync(string module, string menu, string item, NavigationCsvRequest request, CancellationToken ct)
    {
        // The request shape is validated before any catalog, licence or database work.
        NavigationCsv.Validate(request);
        var definition = catalog.Get(module, menu, item);
        var launchLicense = await licenses.StatusAsync(ct);
        // When no program registry is configured, the bookmark check is skipped through the
        // null-conditional call.
        programs?.RequireBookmark(definition.Bookmark, launchLicense);
        if (!definition.Supported || definition.Table is null)
        {
            throw new ApiException(422, "csv_list", "Lista nie obsługuje eksportu.");
        }
        SourceFormProgramAccess.Require(configuration, programs, launchLicense, module, definition.Table);
        var status = await database.GetStatusAsync(ct);
        // This check only needs a connection and an application session; PrepareCsvAsync later
        // also requires the session to be authenticated.
        if (status.Connection is null || status.ApplicationSession is null)
        {
            throw new ApiException(401, "navigation_login_required", "Zaloguj się przed eksportem.");
        }
        // The export permission is checked inside a database query callback; the returned true is
        // discarded and only a thrown error matters.
        await database.QueryAsync(async (connection, transaction, info, _) =>
        {
            await database.RequireApplicationExportAsync(connection, transaction, info, status, ct);
            return true;
        }, ct);
    }

    /// <summary>
    /// The whole prepared file is copied into memory, so the returned array can be as large as the
    /// CsvMaxBytes limit.
    /// </summary>
    public async Task<byte[]> CsvAsync(string module, string menu, string item, NavigationCsvRequest request, CancellationToken ct)
    {
        using var file = await PrepareCsvAsync(module, menu, item, request, ct);
        await using var source = file.OpenRead();
        using var content = new MemoryStream();
        await source.CopyToAsync(content, ct);
        return content.ToArray();
    }

    public async Task<NavigationCsvFile> PrepareCsvAsync(string module, string menu, string item, NavigationCsvRequest request, CancellationToken ct)
    {
        // Frozen rows are used for both the check and the export, so both see the same request.
        request = NavigationCsv.FreezeRows(request);
        await CheckCsvAsync(module, menu, item, request, ct);
        var status = await database.GetStatusAsync(ct);
        // Checks the status snapshot taken above before each page and before the closing output;
        // it requires an authenticated session, not just any session.
        void Authentication()
        {
            if (status.Connection is null || status.ApplicationSession is not { Authenticated: true })
                throw new ApiException(401, "navigation_login_required", "Zaloguj się przed eksportem.");
        }
        Authentication();
        // When source-row keys are supplied, row identities come from SourceListRow.ReadKey rather
        // than from the record id column alone.
        bool native = request.SourceRows is not null || request.ExcludedSourceRows is not null;
        // Source-row keys take precedence over SelectedIds; a null set means every row except the
        // excluded ones is exported.
        HashSet<string>? wanted = (request.SourceRows?.Select(row => row.Key).ToHashSet(StringComparer.Ordinal) ??
                                   request.SelectedIds?.ToHashSet(StringComparer.Ordinal));
        var excluded = (request.ExcludedSourceRows?.Select(row => row.Key).ToHashSet(StringComparer.Ordinal) ??
                        request.ExcludedIds?.ToHashSet(StringComparer.Ordinal)) ?? new();
        var found = new HashSet<string>(StringComparer.Ordinal);
        // Without CsvTempDirectory, files go under the system temp path in a brand-named CSV
        // folder.
        string folder = Path.GetFullPath(configuration["CsvTempDirectory"] ?? Path.Combine(Path.GetTempPath(), ProductIdentity.Brand.Name, "CSV"));
        Directory.CreateDirectory(folder);
        // Housekeeping removes at most 100 leftover export files older than one day; files that
        // are locked or not permitted are skipped silently.
        foreach (var old in Directory.EnumerateFiles(folder, "csv-*.tmp").Take(100))
            try { if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1)) File.Delete(old); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        string path = Path.Combine(folder, "csv-" + Guid.NewGuid().ToString("N") + ".tmp");
        // CsvMaxBytes is clamped to between 1 MiB and 2 GiB, and missing or unparsable values fall
        // back to 256 MiB. For example, "500" becomes 1048576.
        long maximum = long.TryParse(configuration["CsvMaxBytes"], out long configured) ? Math.Clamp(configured, 1024L * 1024, 2147483648L) : 268435456L;
        var output = new StringBuilder();
        NavigationField[]? fields = null;
        string? ownerColumn = null;
        // The byte count starts at 3 for the UTF-8 byte order mark that the writer's
        // UTF8Encoding(true) emits.
        long rows = 0, bytes = 3;
        try
        {
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
            await using var writer = new StreamWriter(file, new UTF8Encoding(true), 65536);
            // Counts the buffered chunk in UTF-8 bytes before writing it, so an oversize chunk
            // never reaches the file. For example, with a 1 MiB limit and 1048000 bytes already
            // counted, a 700-byte row throws 413.
            async Task Add()
            {
                bytes += Encoding.UTF8.GetByteCount(output.ToString());
                if (bytes > maximum)
                    throw new ApiException(413, "csv_too_large", "Eksport przekracza dopuszczalny rozmiar pliku.");
                await writer.WriteAsync(output, ct);
                output.Clear();
            }
            int offset = 0;
            while (true)
            {
                Authentication();ct.ThrowIfCancellationRequested();
                // Each page re-runs the list's read action with 200 rows at the current offset,
                // using the same sort and panel filters.
                var result = await ActionAsync(module, menu, item, new NavigationListActionRequest("read", 200, offset, request.SortColumn, request.Descending, request.Panels), ct);
                if (result.Cancelled || result.Data is null)
                    throw new ApiException(422, "csv_cancelled", "Źródłowa lista przerwała eksport.");
                var data = result.Data;
                // Komórka odmówiona przez event fongetcell nie może trafić do CSV jako surowa.
                if (result.Reports.Any(r => r.Diagnostics.Count != 0 && r.Hook.StartsWith("fongetcell", StringComparison.OrdinalIgnoreCase)))
                    throw new ApiException(422, "csv_cell_event", "Nie udało się wykonać formatowania komórek Pascala. Nie utworzono niepełnego eksportu.");
                // Availability follows the actual recordset/join metadata, not merely object existence.
                var available = result.Item.Fields.Where(field => data.Columns.Contains(field.DataColumn ?? field.PhysicalColumn ?? field.Name, StringComparer.OrdinalIgnoreCase)).ToArray();
                // Each requested column must match exactly one available field, or a 403 is
                // raised; two matches would make SingleOrDefault throw InvalidOperationException.
                var columns = request.Columns.Select(name => available.SingleOrDefault(field =>
                    string.Equals(field.DataColumn ?? field.PhysicalColumn ?? field.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ApiException(403, "csv_column", "Kolumna nie jest dostępna w źródłowej liście.")).ToArray();
                // XML export refuses binary columns and names the first one in the error.
                if (request.Format == "xml")
                    if (columns.FirstOrDefault(field => data.BinaryColumns.Contains(field.DataColumn ?? field.PhysicalColumn ?? field.Name)) is { } binary)
                        throw new ApiException(422, "xml_binary_column", "Kolumna ma binarny typ danych. Pomiń ją w eksporcie listy XML: " + binary.Caption);
                // The first page fixes the exported fields and identity column and writes the
                // header. Every later page must match them, or a 409 stops the export.
                if (fields is null)
                {
                    fields = columns;
                    ownerColumn = data.RecordIdColumn;
                    if (request.Format == "xml")
                        NavigationCsv.XmlHeader(output, result.Item.Table!);
                    else NavigationCsv.Header(output, fields, request);
                    await Add();
                }
                else if (ownerColumn != data.RecordIdColumn || !NavigationCsv.SameFields(fields, columns))
                    throw new ApiException(409, "csv_definition_changed", "Definicja listy zmieniła się podczas eksportu.");
                // When RecordIdColumn is null, the id column falls back to "id". A missing column
                // gives -1, which is tolerated only when there is neither a selection nor an
                // exclusion.
                int idIndex = data.Columns.ToList().FindIndex(c => c.Equals(data.RecordIdColumn ?? "id", StringComparison.OrdinalIgnoreCase));
                if ((wanted is not null || excluded.Count != 0) && idIndex < 0)
                    throw new ApiException(422, "csv_identity", "Ta lista nie ma jednoznacznego identyfikatora zaznaczeń.");
                for (int row = 0; row < data.Rows.Count; row++)
                {
                    // Without an id column every row gets an empty owner id, which is harmless
                    // because no key filtering happens then.
                    string ownerId = idIndex >= 0 ? Convert.ToString(data.Rows[row][idIndex], CultureInfo.InvariantCulture) ?? "" : "";
                    string id = native ? SourceListRow.ReadKey(data, row, ownerId) : ownerId;
                    // Rows outside the selection or inside the exclusions are skipped before any
                    // output is built.
                    if (wanted is not null && !wanted.Contains(id) || excluded.Contains(id)) continue;
                    // A selected key seen twice, for example because rows shifted between pages,
                    // aborts with 409 rather than duplicating a record.
                    if (wanted is not null && !found.Add(id))
                        throw new ApiException(409, "csv_rows_changed", "Zbiór rekordów zmienił się podczas eksportu.");
                    // XML receives raw invariant-culture strings and a 1-based row number, while
                    // CSV goes through ExportedValue with any cell text reported for that row and
                    // column.
                    if (request.Format == "xml")
                        NavigationCsv.XmlRow(output, fields, fields.Select(field =>
                        {
                            // The lookup always finds the column, because the fields were filtered
                            // to those present in data.Columns.
                            int index = data.Columns.ToList().FindIndex(c => c.Equals(field.DataColumn ?? field.PhysicalColumn ?? field.Name, StringComparison.OrdinalIgnoreCase));
                            return data.Rows[row][index] is null ? null : Convert.ToString(data.Rows[row][index], CultureInfo.InvariantCulture);
                        }).ToArray(), rows + 1);
                    else NavigationCsv.Row(output, fields, fields.Select(field =>
                    {
                        string name = field.DataColumn ?? field.PhysicalColumn ?? field.Name;
                        int index = data.Columns.ToList().FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
                        return SourceListDisplay.ExportedValue(field, data.Rows[row][index], data, data.Rows[row],
                            data.CellText.FirstOrDefault(c => c.Row == row && c.Column.Equals(name, StringComparison.OrdinalIgnoreCase))?.Text);
                    }).ToArray(), request);
                    await Add();
                    rows++;
                }
                // Paging stops when the source reports no more rows or when every selected key has
                // been found, so a small selection does not scan the whole list.
                if (!data.HasMore || wanted is not null && found.Count == wanted.Count) break;
                // Offset arithmetic is checked, so an overflow throws instead of wrapping back to
                // earlier pages.
                offset = checked(offset + 200);
            }
            // Any selected key never seen aborts with 409. For example, a selection of A and B
            // where only A appeared fails.
            if (wanted is not null && !wanted.SetEquals(found))
                throw new ApiException(409, "csv_selection_changed", "Nie wszystkie zaznaczone rekordy należą do bieżącej listy i filtrów.");
            // Authentication and cancellation are checked once more before the closing output is
            // written.
            Authentication();ct.ThrowIfCancellationRequested();
            if (request.Format == "xml")
            {
                // Appends the closing tags of the XML document, counted against the limit like
                // every other chunk.
                output.Append("</rows></table></tables>");
                await Add();
            }
            // The flush happens inside the try, so a write failure still deletes the partial file.
            await writer.FlushAsync(ct);
        }
        catch
        {
            // Any failure, including cancellation or size errors, deletes the partial file and
            // rethrows the original exception.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        // The result carries the file path and the number of exported rows.
        return new NavigationCsvFile(path, rows);
    }

    /// <summary>Prints envelopes in the requested format for the selected rows of the list.</summary>
    public async Task<NavigationLabelsResult> EnvelopesAsync(string module, string menu, string item, NavigationEnvelopesRequest request,
        FormCatalog forms, PrintJobStore jobs, CancellationToken ct = default)
    {
        // Rejects a missing request before its fields are dereferenced.
        if (request is null)
            throw new ApiException(400, "envelope_options", "Brak parametrów wydruku kopert.");
        // Sheet-only validation of the selection; the envelope format sets the size.
        ValidateLabels(new NavigationLabelsRequest(request.SelectedIds, 68m, 38m, 1, 0, 1, "sheet", null));
        // Source rows are copied only when supplied; otherwise rows are located through the
        // selected ids.
        SourceListRow[]? sourceRows = request.SourceRows is null ? null : SourceListRow.Copy(request.SourceRows, request.SelectedIds, 200);
        // The format must be one of the known envelope sizes, and the sender text is limited to
        // 2000 characters.
        if (request.Format is null || !SourceObjectCommands.Envelopes.ContainsKey(request.Format)
            || request.Sender is null || request.Sender.Length > 2000)
            throw new ApiException(400, "envelope_options", "Niepoprawny format lub nadawca koperty.");
        var list = catalog.GetCurrent(module, menu, item);
        // Exactly one envelopes action with this print format may exist; none gives 404, and
        // duplicates make SingleOrDefault throw.
        var action = list.ContextMenu.SingleOrDefault(a => a.Kind == "envelopes" && a.PrintFormat == request.Format)
            ?? throw new ApiException(404, "envelopes_missing", "Lista nie definiuje tego wydruku kopert.");
        if (!list.Supported || list.Table is null || list.NavigateOnly)
            throw new ApiException(422, "labels_list", list.UnsupportedReason ?? "Wybierz obsługiwaną listę.");
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, menu + "/" + item, "List");
        // These locals are set inside the database callback and read after it returns.
        SourcePrintHost? print = null;
        AddressPrintDesign? design = null;
        AddressPrintLayout? appliedLayout = null;
        await database.LabelReadAsync(list, action, request.SelectedIds, sourceRows, request.Panels, scope, async (connection, transaction, info, current, token) =>
        {
            var launchLicense = await licenses.StatusAsync(token);
            // The program access call is repeated with a licence status read inside the callback,
            // before any envelope data is queried.
            SourceFormProgramAccess.Require(configuration, programs, launchLicense, module, list.Table!);
            var context = new PascalExecutionContext(new(), "0", list.Table, "List")
            {
                LoginIdentity = new PascalLoginIdentity(current.UserId, current.BranchId)
            };
            var sql = new PascalDatabaseHost(connection, transaction, info, context, false, token);
            var descriptor = new XmlForm("envelopes", module, list.Table, "List", list.Caption + " — koperty " + request.Format, [], [], [], []);
            print = new SourcePrintHost(forms, descriptor, sql, context, configuration);
            var envelope = action.Envelope!;
            if (envelope.Template.Length == 0) throw new ApiException(422, "envelope_template_missing", "XML nie definiuje tekstowego template koperty.");
            var (width, height) = SourceObjectCommands.Envelopes[request.Format];
            // Lazy evaluation queries address rows at most once, and only if the layout step or
            // the renderer needs them.
            Lazy<IReadOnlyList<Dictionary<string, string>>> designRows = new(()
                => AddressRows(sql, envelope, list.Table!, request.SelectedIds, request.Country, request.Marking, request.Sender));
            var (layout, prepared) = await PrepareAddressLayoutAsync(connection, transaction, info, current, "envelopes",
                request.Format, width, height, request.Layout, request.Design, () => designRows.Value, token);
            // Design mode returns the prepared design without building a preview, although the
            // print host is still created.
            if (request.Design)
            {
                design = prepared;
                return true;
            }
            // A stored layout is rendered from the address rows and remembered, so its printer can
            // be preferred after publishing.
            if (layout is not null)
            {
                appliedLayout = layout;
                print.Invoke("PrintPreview", [AddressPrintLayout.Render(layout, designRows.Value), descriptor.Caption]);
                print.PreparePreview();
                return true;
            }
            StringBuilder rows = new();
            string? style = null;
            foreach (var values in ReadEnvelopeRows(sql, envelope, list.Table!, request.SelectedIds))
            {
                var rowContext = new PascalExecutionContext(values, "0", list.Table, "List");
                var result = SourceObjectCommands.Envelope(envelope.Template, new Dictionary<string, string>(), rowContext, request.Format, request.Country, request.Marking, request.Sender);
                // The first envelope's full HTML is kept as the template for the head and styles
                // of the combined document.
                style ??= result.Item1;
                // The offset of 6 skips the "<body>" tag itself. For example,
                // "<html><head></head><body>X</body></html>" contributes just "X".
                int bodyStart = result.Item1.IndexOf("<body>", StringComparison.Ordinal) + 6;
                rows.Append(result.Item1.AsSpan(bodyStart, result.Item1.LastIndexOf("</body>", StringComparison.Ordinal) - bodyStart));
            }
            int html = style!.IndexOf("<body>", StringComparison.Ordinal) + 6;
            // Extra CSS puts a page break after each envelope except the last, so every envelope
            // prints on its own page.
            string document = style[..html].Replace("</style>", ".envelope{break-after:page}.envelope:last-child{break-after:auto}</style>", StringComparison.Ordinal)
                + rows + "</body></html>";
            print.Invoke("PrintPreview", [document, descriptor.Caption]);
            print.PreparePreview();
            return true;
        }, ct);
        // The same format size is looked up again for publishing, after the callback has finished.
        var (kopertaWidth, kopertaHeight) = SourceObjectCommands.Envelopes[request.Format];
        var document2 = print!.Publish(jobs, kopertaWidth, kopertaHeight);
        // The preferred printer is set only when a stored layout produced the job.
        if (document2 is not null && appliedLayout is not null)
            jobs.SetPreferredPrinter(document2.JobId, appliedLayout.PrinterName);
        return new(false, document2, []) { Design = design };
    }
}
