/*
 * Imports and refreshes KSeF invoice XML inside the caller's connection and transaction. The
 * import asks the user for a KSeF number and reads the company NIP twice, the second time under a
 * lock. It fetches the XML through a recorded external HTTP effect and runs the Pascal
 * importInvoiceKSEF function to create a purchase invoice. It then stamps the KSeF number, inserts
 * a metadata row with the XML digest and stores the XML as an attachment. The refresh checks that
 * the saved invoice and its single locked metadata row still match the given KSeF number,
 * downloads the XML again and saves it, rewriting the digest only when it changed.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Creator;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async ValueTask<bool> ImportKsefPurchaseAsync(
        FormLifecyclePlan plan,
        FormSessionScope scope,
        PascalExecutionContext context,
        InvoiceFormPascalHost host,
        Func<NativeSourceQuestion, string> answer,
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        CancellationToken ct)
    {
        // The active host call site is required because the number question is posted against it.
        var site = context.ActiveHostCallSite
            ?? throw new ApiException(
                422,
                "source_ksef_context",
                "Brak bieżącej akcji importu KSeF.");
        await _database.RequireAdministrationIdentityAsync(c, tx, info, ct);
        // All three permission checks must pass before the user is asked anything.
        if (!PascalPermissionScope.Check(context, 1, "dk_faktury", "0")
            || !PascalPermissionScope.Check(context, 1, "dk_faktury_ksef", "0")
            || !PascalPermissionScope.Check(context, 1, "dk_attachments", "0"))
        {
            throw new ApiException(
                403,
                "source_ksef_forbidden",
                "Brak prawa dodawania faktur, metadanych KSeF lub załączników.");
        }

        var input = answer(new NativeSourceQuestion(
            "Podaj numer KSeF faktury zakupu",
            "Importuj z KSeF",
            site)
        {
            InputType = "varchar",
            DefaultValue = ""
        });
        // An answer of "#2" ends the import with false before any request or write.
        if (input == "#2")
            return false;

        var number = SourceKsefPurchaseClient.Number(input);
        var nip = await ReadKsefCompanyNipAsync(c, tx, false, ct);
        // The tables are checked and marked transactional before the download, and again after the
        // NIP lock below.
        await PrepareKsefPurchaseTablesAsync(host, c, tx, ct);

        var call = SourceKsefPurchaseClient.Request(_configuration, nip, number);
        // The effect is keyed by "ksef-read", the call fingerprint and the current
        // SourceHttpPosition. The post-increment gives each external call made through this
        // context the next position.
        var reply = await host.Database.HttpEffects.SendExternal("ksef-read", call.Fingerprint, context.SourceHttpPosition++,
            () => host.Database.Http.Send(call, ct), ct);
        // The reply is read against the NIP and number it was requested with. No document number
        // is passed, and the purchase flag is true.
        var xml = SourceKsefPurchaseClient.Read(reply, nip, number, null, true);
        var bytes = reply.ReceivedBytes;

        host.Database.TransactionalTable("dk_company");
        host.Database.TransactionalTable("dk_faktury_ksef");
        // Przed zapisem ponownie odczytuje NIP firmy z FOR UPDATE i kontynuuje tylko, gdy nadal pasuje.
        var currentNip = await ReadKsefCompanyNipAsync(c, tx, true, ct);
        if (currentNip != nip)
        {
            throw new ApiException(
                409,
                "source_ksef_company_changed",
                "Zmieniono NIP firmy w trakcie pobierania faktury.");
        }
        await PrepareKsefPurchaseTablesAsync(host, c, tx, ct);

        var formScript = _catalog.ResolveScript("modules", "functions.pas");
        var prepared = InvoiceFormPascalHost.CreateRuntime(_pascal, plan.Form)
            .Prepare(formScript, ["importInvoiceKSEF"]);
        // The importer runs in a fresh context with empty values, record id "0" and the Add
        // action. It carries over only the login identity and is attached to the same connection
        // and transaction.
        var importContext = new PascalExecutionContext(new Dictionary<string, string>(), "0", plan.Form.Table, "Add")
            { LoginIdentity = context.LoginIdentity };
        InvoiceFormPascalHost.AttachSource(
            importContext,
            c,
            tx,
            info,
            plan.Form,
            plan.Source,
            true,
            ct,
            null,
            null,
            _configuration);
        var result = await prepared.ExecuteAsync("importInvoiceKSEF", importContext, [xml]);
        // The importer's result must be a positive integer without sign or whitespace. "42"
        // passes, while "-1", " 42" and "0" all fail.
        if (!long.TryParse(
                result.Result,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var invoiceId)
            || invoiceId < 1)
        {
            throw new ApiException(
                422,
                "source_ksef_import",
                "Importer KSeF nie utworzył faktury zakupu.");
        }

        // Only a purchase invoice (id_dt=1) whose KSeF number is still empty is stamped. Any other
        // row count than 1, such as 0 for an invoice that already has a number, fails the import.
        await using (var header = DatabaseSession.Command(
                         c,
                         tx,
                         """
                         UPDATE dk_faktury SET invoice_ksef_number=@number
                         WHERE id=@id AND id_dt=1 AND COALESCE(invoice_ksef_number,'')=''
                         """))
        {
            BusinessDb.AddWithValue(header.Parameters, "@number", number);
            BusinessDb.AddWithValue(header.Parameters, "@id", invoiceId);
            var updated = await header.ExecuteNonQueryAsync(ct);
            if (updated != 1)
            {
                throw new ApiException(
                    422,
                    "source_ksef_import",
                    "Nie udało się powiązać numeru KSeF z nową fakturą zakupu.");
            }
        }

        // The metadata row uses status 38, which is the value RefreshKsefXmlAsync looks up for
        // purchase forms. The digest is taken over the exact received bytes.
        await using (var metadata = DatabaseSession.Command(
                         c,
                         tx,
                         """
                         INSERT INTO dk_faktury_ksef (invoice_id, invoice_ksef_number, status, subject, xml_sha256_digest, add_id_users, add_time)
                         VALUES (@id,@number,38,0,@digest,@user,NOW())
                         """))
        {
            BusinessDb.AddWithValue(metadata.Parameters, "@number", number);
            BusinessDb.AddWithValue(metadata.Parameters, "@id", invoiceId);
            BusinessDb.AddWithValue(metadata.Parameters, "@digest", SourceKsefPurchaseClient.Digest(bytes));
            BusinessDb.AddWithValue(metadata.Parameters, "@user", scope.UserId);
            await metadata.ExecuteNonQueryAsync(ct);
        }

        // The importer's raw result text is passed as the invoice id when the XML attachment is
        // stored.
        await _database.AddKsefXmlAsync(
            c,
            tx,
            info,
            _catalog,
            new AttachmentFtp(_errors),
            new AttachmentScope(scope.ConnectedAt, scope.UserId, scope.LoggedInAt),
            plan.Form,
            result.Result,
            number,
            bytes,
            ct);
        host.Invoke("RefreshActiveTable", []);
        context.Messages.Add(new PascalMessage(
            "toast",
            "Zaimportowano fakturę zakupu z KSeF.",
            Color: "green"));
        return true;
    }

    /// <summary>
    /// The tables the purchase import writes (the invoice, its lines, the KSeF metadata and the
    /// attachment) must be open to the session and transactional, so a failed import rolls back
    /// as a whole.
    /// </summary>
    private async Task PrepareKsefPurchaseTablesAsync(InvoiceFormPascalHost host, DbConnection c, DbTransaction tx,
        CancellationToken ct)
    {
        foreach (var table in new[] { "dk_faktury", "dk_faktury_pr", "dk_faktury_ksef", "dk_attachments" })
        {
            // Each table must pass the allow-list check before it is marked transactional on the
            // host.
            await _database.RequireTableAllowedAsync(table, ct, true);
            host.Database.TransactionalTable(table);
        }
    }

    private static async Task<string> ReadKsefCompanyNipAsync(
        DbConnection c,
        DbTransaction tx,
        bool locking,
        CancellationToken ct)
    {
        // The NIP always comes from company row 1. FOR UPDATE is added only when locking is
        // requested.
        await using var query = DatabaseSession.Command(
            c,
            tx,
            "SELECT nip FROM dk_company WHERE id=1" + (locking ? " FOR UPDATE" : ""));
        var raw = SqlTextValue.Value(
            await query.ExecuteScalarAsync(ct),
            "dk_company.nip",
            "database_text_encoding");
        // Dashes and spaces are stripped, and exactly ten ASCII digits must remain.
        // "123-456-78-90" becomes "1234567890", while "12345" or a value with letters is rejected.
        var nip = raw.Replace("-", "").Replace(" ", "");
        if (nip.Length != 10 || !nip.All(char.IsAsciiDigit))
        {
            throw new ApiException(
                422,
                "source_ksef_company",
                "Uzupełnij NIP bieżącej firmy przed pobraniem faktury z KSeF.");
        }

        return nip;
    }

    // Przy zmianie treści metadane są aktualizowane dopiero po udanym zapisie XML.
    private async ValueTask<object?> RefreshKsefXmlAsync(
        XmlForm form,
        FormSessionScope scope,
        PascalExecutionContext context,
        PascalDatabaseHost host,
        IReadOnlyDictionary<string, string> saved,
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        IReadOnlyList<object?> arguments,
        CancellationToken ct)
    {
        // The arguments are, in order, the invoice id, the KSeF number (normalised by Number) and
        // the metadata row id.
        var invoiceId = PascalDatabaseHost.Text(arguments[0]);
        var number = SourceKsefPurchaseClient.Number(PascalDatabaseHost.Text(arguments[1]));
        var metadataId = PascalDatabaseHost.Text(arguments[2]);
        // Purchase forms need id_dt "1" and every other form needs "0". A KSeF number already
        // saved on the invoice must equal the argument, ignoring case and surrounding whitespace,
        // while an empty one is accepted.
        var purchase = form.Key == "dk_faktury:idzakupowa";
        var documentNumber = saved.GetValueOrDefault("nrdok");
        if (
            !SourceGroups.ValidId(invoiceId)
            || invoiceId != scope.RecordId
            || saved.GetValueOrDefault("id_dt") != (purchase ? "1" : "0")
            || string.IsNullOrWhiteSpace(documentNumber)
            || !SourceGroups.ValidId(metadataId)
            || !string.IsNullOrEmpty(saved.GetValueOrDefault("invoice_ksef_number"))
                && !string.Equals(
                    saved.GetValueOrDefault("invoice_ksef_number").Trim(),
                    number,
                    StringComparison.OrdinalIgnoreCase))
        {
            throw KsefXmlAssociationChanged();
        }

        // Update rights on the exact invoice and metadata rows are checked, plus the right to add
        // attachments.
        if (
            !PascalPermissionScope.Check(context, 2, form.Table, invoiceId)
            || !PascalPermissionScope.Check(context, 2, "dk_faktury_ksef", metadataId)
            || !PascalPermissionScope.Check(context, 1, "dk_attachments", "0"))
        {
            throw new ApiException(
                403,
                "source_ksef_forbidden",
                "Brak uprawnień do zapisu XML lub metadanych tej faktury.");
        }

        host.TransactionalTable("dk_faktury_ksef");
        string digest;
        SourceHttpClient.Reply reply;
        byte[] bytes;
        // Up to two matching metadata rows are locked. The first must be the given metadata id
        // with the same number, and a second row makes the association ambiguous, so it also ends
        // in 409. Status is 38 for purchase forms and 30 otherwise.
        await using (var metadata = DatabaseSession.Command(
                         c,
                         tx,
                         """
                         SELECT id,invoice_ksef_number,xml_sha256_digest FROM dk_faktury_ksef
                         WHERE invoice_id=@invoice AND status=@status AND invoice_ksef_number IS NOT NULL AND invoice_ksef_number<>''
                         ORDER BY id LIMIT 2 FOR UPDATE
                         """))
        {
            BusinessDb.AddWithValue(metadata.Parameters, "@invoice", invoiceId);
            BusinessDb.AddWithValue(metadata.Parameters, "@status", purchase ? 38 : 30);
            await using var reader = await metadata.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)
                || SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding") != metadataId
                || !string.Equals(
                    SqlTextValue.Read(reader, 1).Trim(),
                    number,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw KsefXmlAssociationChanged();
            }

            digest = SqlTextValue.Value(
                reader.GetValue(2),
                "dk_faktury_ksef.xml_sha256_digest",
                "database_text_encoding");
            if (await reader.ReadAsync(ct))
                throw KsefXmlAssociationChanged();
        }

        // This NIP read takes no lock, unlike the second read in the import.
        var nip = await ReadKsefCompanyNipAsync(c, tx, false, ct);
        var call = SourceKsefPurchaseClient.Request(_configuration, nip, number);
        reply = await host.HttpEffects.SendExternal("ksef-read", call.Fingerprint, context.SourceHttpPosition++,
            () => host.Http.Send(call, ct), ct);
        // Here the document number also takes part in reading the reply. Only the received bytes
        // are used afterwards.
        SourceKsefPurchaseClient.Read(reply, nip, number, documentNumber, purchase);
        bytes = reply.ReceivedBytes;
        var updatedDigest = SourceKsefPurchaseClient.Digest(bytes);
        // The XML is saved first, with a flag telling whether its digest is unchanged.
        await _database.SaveExistingKsefXmlAsync(
            c,
            tx,
            info,
            _catalog,
            new AttachmentFtp(_errors),
            new AttachmentScope(scope.ConnectedAt, scope.UserId, scope.LoggedInAt),
            form,
            invoiceId,
            number,
            bytes,
            digest == updatedDigest,
            ct);
        // The digest row is rewritten only when the content changed. If anything other than
        // exactly one row is updated, it is treated as a changed association.
        if (updatedDigest != digest)
        {
            await using var update = DatabaseSession.Command(
                c,
                tx,
                """
                UPDATE dk_faktury_ksef SET xml_sha256_digest=@digest,modyf_id_users=@user,modyf_time=NOW()
                WHERE id=@id AND invoice_id=@invoice
                """);
            BusinessDb.AddWithValue(update.Parameters, "@digest", updatedDigest);
            BusinessDb.AddWithValue(update.Parameters, "@user", scope.UserId);
            BusinessDb.AddWithValue(update.Parameters, "@id", metadataId);
            BusinessDb.AddWithValue(update.Parameters, "@invoice", invoiceId);
            var updated = await update.ExecuteNonQueryAsync(ct);
            if (updated != 1) throw KsefXmlAssociationChanged();
        }

        // A Pascal nil is returned, so the calling script receives no value.
        return PascalNil.Instance;
    }

    /// <summary>
    /// Builds the shared 409 error that every association mismatch in the refresh uses.
    /// </summary>
    private static ApiException KsefXmlAssociationChanged()
        => new(409,
            "source_ksef_association",
            "Numer i metadane KSeF nie wskazują jednoznacznie bieżącej faktury. Otwórz ją ponownie.");
}
