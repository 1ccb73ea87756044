/*
 * Builds a sales invoice draft from a workspace cart, and prints a contact's campaign history.
 * CreateInvoiceFromCartAsync checks the cart version and opens an invoice form session. For each
 * cart line it opens and saves one child record in the sales positions table, feeding each save's
 * returned parent values into the next. It then checks the cart version again, stores the request
 * under the session lease and returns the form with the session's current values; any failure
 * closes the session before rethrowing. PrintCampaignHistoryAsync checks access, reads up to 30
 * history rows, maps them onto the action's field columns, renders them and registers a print job.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService {
    public async Task<FormRecord> CreateInvoiceFromCartAsync(
        CartCheckoutRequest request,
        InvoiceChildService children,
        CancellationToken ct
    ) {
        // The cart is read again and compared with request.Version, so the invoice is built from
        // the exact cart the client saw. An empty cart gets the same 409.
        CartSnapshot cart = await _database.WorkspaceCartAsync(request.Scope, ct);
        if (cart.Version != request.Version || cart.Lines.Count == 0)
            throw new ApiException(409, "cart_changed", "Odśwież koszyk przed przygotowaniem faktury.");
        FormRecord form = await LoadCoreAsync("04_faktury", "dk_faktury:idsprzedazowa", "0", null, null, ct);
        // If the form cannot be saved or has no session, the 422 message lists at most the first
        // three diagnostics.
        if (!form.CanSave || form.SessionId is null)
            throw new ApiException(
                422,
                "cart_invoice_unavailable",
                "Formularz faktury wymaga uzupełnienia adapterów: " +
                string.Join(" ", form.Diagnostics.Take(3))
            );
        // The form session exists from here on, so every exception goes through the catch that
        // closes it.
        try {
            // SingleOrDefault requires at most one show table matching both attributes. Two
            // matches throw, and the catch still closes the session.
            LegacyFormShowTable sales = form.SourceLayout?.ShowTables.SingleOrDefault(table =>
                table.QueryAttributes.GetValueOrDefault("table") == "dk_faktury_pr" &&
                table.QueryAttributes.GetValueOrDefault("idname") == "sprzedaz") ??
                throw new ApiException(422, "cart_invoice_positions", "Brak źródłowej tabeli pozycji sprzedaży w formularzu faktury.");
            ISet<string> writableParent = form.Form.Fields
                .Where(field => !field.ReadOnly).Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only writable parent keys that contain a colon are sent with child requests.
            Dictionary<string, string> parent = form.Values.Where(pair =>
                writableParent.Contains(pair.Key) && pair.Key.Contains(':', StringComparison.Ordinal)
            ).ToDictionary(pair => pair.Key, pair => pair.Value);
            // Positions are saved one at a time, in cart order. Each save returns parent values
            // that replace the parent dictionary used for the next line.
            foreach (CartLine line in cart.Lines) {
                InvoiceChildRecord child = await children.OpenAsync(
                    form.Form.Module,
                    form.Form.Key,
                    "0",
                    new InvoiceChildOpenRequest(form.SessionId, sales.SourceIdentity, parent)
                    , ct);
                // The child receives only fields the cart line supplies, minus colon-containing
                // names and names already in the parent values.
                var childValues = child.Record.Form.Fields.Where(field =>
                        CartLineField(line, field) && !field.Name.Contains(':', StringComparison.Ordinal) &&
                        !parent.ContainsKey(field.Name))
                    .ToDictionary(field => field.Name, field => CartLineValue(line, field));
                InvoiceChildResult result = await children.SaveAsync(
                    form.Form.Module,
                    form.Form.Key,
                    "0",
                    new InvoiceChildSaveRequest(form.SessionId, child.ChildSessionId, parent, childValues),
                    ct
                );
                // If any line is not confirmed, the whole invoice is aborted.
                if (!result.Saved)
                    throw new ApiException(422, "cart_invoice_position", "Źródłowy formularz nie potwierdził pozycji koszyka.");
                // This uses the same writable, colon-key filter as the initial parent values.
                parent = result.ParentValues.Where(pair =>
                    writableParent.Contains(pair.Key) && pair.Key.Contains(':', StringComparison.Ordinal)
                ).ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            // A second version check catches cart changes made while the positions were being
            // saved.
            CartSnapshot finalCart = await _database.WorkspaceCartAsync(request.Scope, ct);
            if (finalCart.Version != request.Version)
                throw new ApiException(409, "cart_changed", "Koszyk zmienił się podczas przygotowywania faktury.");
            DatabaseStatus status = await _database.GetStatusAsync(ct);
            FormSessionScope scope = FormSessionScope.From(status, form.Form.Module, form.Form.Key, "0");
            using FormSessions.Lease lease = await _sessions.AcquireAsync(form.SessionId, scope, ct);
            // The checkout request is stored under the lease id. The using lease is released when
            // the method returns, after its values have been copied.
            _workspaceCartInvoices[lease.Id] = request;
            return form with {
                Values = lease.Context.Values.ToDictionary(pair => pair.Key, pair => pair.Value),
                Version = lease.Version
            };
        } catch (Exception failure) {
            // The session is closed first; the bare throw then rethrows the original exception
            // with its stack trace.
            await CloseAsync(form.Form.Module, form.Form.Key, "0", form.SessionId, ct);
            throw;
        }
    }

    internal async Task<SourcePrintDocument> PrintCampaignHistoryAsync(
        string module,
        string contact,
        CallCenterCampaignRequest request,
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        XmlForm form,
        FormSessionScope scope,
        CancellationToken ct
    ) {
        XElement action = RequireOrdinaryCampaignHistoryAction(module, "print");
        // Access is refused for branch-limited reads, or when the contact or history entry fails
        // Check at level 6. A missing entry is checked as "0".
        if (_database.IsBranchLimitedRead(tx) ||
            !PascalPermissionScope.Check(6, CampaignContact, contact) ||
            !PascalPermissionScope.Check(6, CampaignHistory, request.HistoryEntry ?? "0"))
            throw new ApiException(403, "campaign_history_scope", "Bieżące konto nie może wydrukować historii kontaktu.");
        await _database.RequireApplicationPrintAsync(c, tx, info, ct);
        await _database.RequireTableAllowedAsync("dk_users", ct, true);
        Dictionary<string, int> fields = new(StringComparer.OrdinalIgnoreCase) {
            ["data_kontaktu"] = 1, ["add_id_users"] = 2, ["opis"] = 3, ["tytul"] = 4
        };
        // Columns come from the action's sibling field elements. A missing or non-numeric
        // sql_order becomes 0, and the label falls back from caption to id to an empty string.
        var columns = action.Parent!.Elements("field").Select(item => (
            Source: (string?)item.Attribute("source") ?? "",
            Order: int.TryParse((string?)item.Attribute("sql_order"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int value) ? value : 0,
            Label: (string?)item.Attribute("caption") ?? (string?)item.Attribute("id") ?? "")).ToArray();
        string database = DatabaseSession.Identifier(info.Database);
        // A specific HistoryEntry takes precedence over the After paging cursor; with neither, the
        // newest rows are read.
        string selection = request.HistoryEntry != null ? " AND h.id=@entry" :
            request.After != null ? " AND h.id<@after" : "";
        // The author shown is the trimmed first and last name, then the login, then the raw user
        // id. The description is returned only up to 240000 bytes, with its byte length as the
        // sixth column. Rows with id at or below 0 or a negative row_status are excluded, newest
        // first, at most 30.
        await using DbCommand command = DatabaseSession.Command(c, tx, $"""
            SELECT h.id,h.data_kontaktu,COALESCE(NULLIF(TRIM(CONCAT_WS(' ',u.imie,u.nazwisko)),''),u.login,CAST(h.add_id_users AS CHAR)),
                CASE WHEN OCTET_LENGTH(h.opis)<=240000 THEN h.opis END,h.tytul,OCTET_LENGTH(h.opis)
            FROM {database}.{CampaignHistory} h LEFT JOIN {database}.dk_users u ON u.id=h.add_id_users
            WHERE h.d_id=@contact AND h.id>0 AND COALESCE(h.row_status,0)>=0{selection} ORDER BY h.id DESC LIMIT 30
            """);
        BusinessDb.AddWithValue(command.Parameters, "@contact", contact);
        if (request.HistoryEntry != null) BusinessDb.AddWithValue(command.Parameters, "@entry", request.HistoryEntry);
        if (request.After != null) BusinessDb.AddWithValue(command.Parameters, "@after", request.After);
        var rows = new List<SelectedListPrintRow>();
        await using (DbDataReader reader = await command.ExecuteReaderAsync(ct)) {
            while (await reader.ReadAsync(ct)) {
                // An oversized description aborts the print instead of being truncated. A null
                // length means no description and passes.
                if (!reader.IsDBNull(5) && reader.GetInt64(5) > 240_000)
                    throw new ApiException(422, "campaign_history_size", "Opis historii jest zbyt długi do wydruku listy.");
                // The row key is the history id. Each column is filled by its source name, so
                // sources tytul and xyz give [title, ""].
                rows.Add(new SelectedListPrintRow(SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"),
                    columns.Select(column => column.Source switch {
                        "data_kontaktu" => SqlTextValue.Value(reader.GetValue(1), "wartość tekstowa SQL", "database_text_encoding"),
                        "add_id_users" => SqlTextValue.Value(reader.GetValue(2), "wartość tekstowa SQL", "database_text_encoding"),
                        "opis" => SqlTextValue.Value(reader.GetValue(3), "wartość tekstowa SQL", "database_text_encoding"),
                        "tytul" => SqlTextValue.Value(reader.GetValue(4), "wartość tekstowa SQL", "database_text_encoding"),
                        _ => ""
                    }).ToArray()));
            }
        }
        // No matching rows, including an unknown entry, gives 404.
        if (rows.Count == 0)
            throw new ApiException(404, "campaign_history_missing", "Brak wpisów tego klienta do wydruku.");
        // Only the caption text before the first '{' is used, trimmed: "Historia {a}" becomes
        // "Historia".
        string caption = (string?)action.Parent!.Attribute("caption") ?? "Historia kontaktów";
        SourceRecordPrintResult result = SelectedListPrint.Render(
            caption.Split('{')[0].Trim(),
            new(columns.Select(column => column.Label).ToArray(), rows)
        );
        SourceDefaultPrintSnapshot rendered = StyleSystemPrint(form, result, c, tx, info, ct);
        // The list layout is keyed by user, column sources, the campaign-history kind, module and
        // form key.
        PrintListLayout layout = PrintListLayout.ForList(
            info,
            scope.UserId,
            columns.Select(column => column.Source),
            "campaign-history",
            module,
            form.Key
        );
        // The rendered page is registered as a print job. The returned document reuses the job's
        // id, title and HTML, with render warnings and no template sources.
        PrintJob job = _printJobs.Add(
            rendered.Rendered.Title,
            rendered.Rendered.Html,
            rendered.Rendered.Landscape,
            null,
            null,
            false,
            null,
            layout
        );
        return new SourcePrintDocument(
            job.Id, job.Title, job.Html, "source-campaign-history", rendered.Warnings,
            Array.Empty<LegacyTemplateSourceInfo>()
        );
    }
}
