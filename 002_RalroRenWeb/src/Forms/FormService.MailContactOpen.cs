/*
 * Opens two kinds of source form through a signed open token: a mail contact found by email
 * address, and a correction draft for a saved purchase advance invoice. Both paths check the
 * license and program access and resolve a form session scope. Each ends by passing a
 * FormOpenCommand and its preassigned field values to _sourceOpens.Issue, then attaches the
 * returned token with a with-expression. The contact path either prepares a new contact or
 * confirms that the requested id is still among the matches. The correction path first needs the
 * user's confirmation, then builds a draft bound to the advance's saved rows and a header of
 * defaults.
 */
using System.Data.Common;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// A null request.Id means a new contact is being created; otherwise the id must name one of
    /// the contacts that match the email.
    /// </summary>
    public async Task<FormOpenCommand> OpenSourceMailContactAsync(MailContactOpen request,
        CancellationToken ct)
    {
        var email = MailContactEmail(request.Email);
        var form = MailContactForm();
        var license = await RequireLicense(ct);
        RequireProgramAccess(form, license);
        var status = await this._database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, form.Module, form.Key, "0");
        // The scope is recomputed and compared with the one the client sent, so a change of
        // database or user since the search gives 409.
        if (scope != request.Scope)
            throw new ApiException(409, "mail_contact_scope",
                "Baza lub użytkownik zmieniły się. Wyszukaj kontakt ponownie.");
        var matches = await this._database.FindMailContactsAsync(
            form, scope, email, ct, request.Id);
        var id = request.Id ?? "0";
        var assigned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (request.Id is null)
        {
            // Creating needs a license that is not read-only, a user whose Role is 0, an open
            // connection, and WriteAllowed on it; if any of these fails, a read-only failure is
            // thrown.
            var writeStatus = await this._database.GetStatusAsync(ct);
            if (((license?.ReadOnly ?? false) ||
                    writeStatus.ApplicationSession?.User.Role != 0 ||
                    writeStatus.Connection is not { } database ||
                    !WriteAllowed(database)))
                throw ReadOnlyFormFailure();
            // An email that already exists is rejected here, and the user is pointed to opening
            // the existing contact.
            if (matches.Count > 0)
                throw new ApiException(409, "mail_contact_exists",
                    "Kontakt z tym adresem już istnieje. Wybierz „Otwórz kontakt”.");
            var name = request.Name?.Trim() ?? "";
            // The length is measured after trimming, so 240 characters pass and 241 fail.
            if (name.Length > 240 || name.Any(char.IsControl))
                throw new ApiException(400, "mail_contact_name",
                    "Nazwa korespondenta może mieć do 240 znaków i nie może zawierać znaków sterujących.");
            foreach (var pair in new Dictionary<string, string>
                         { ["email"] = email, ["nazwa"] = name })
            {
                // All is true when no field has this name, is persisted and is writable, so a form
                // missing either email or nazwa as a writable field gives 422.
                if (form.Fields.All(field => field.Name != pair.Key ||
                                              !field.Persist || field.ReadOnly))
                    throw new ApiException(422, "mail_contact_field",
                        "Źródłowy formularz kontaktów nie udostępnia zapisywalnego pola: " +
                        pair.Key + ".");
                // Values are stored encoded, under keys that ignore case.
                assigned[pair.Key] = PascalBinaryText.Encode(pair.Value);
            }
        }
        else
        {
            FormService.ValidateId(id, false);
            // An id from an old search that no longer matches this email gives 404 and is not
            // opened.
            if (!matches.Any(match => match.Id == id))
                throw new ApiException(404, "mail_contact_missing",
                    "Kontakt z tym adresem nie jest już dostępny. Wyszukaj ponownie.");
        }
        // A new contact opens with id "0", because id defaults to "0" when request.Id is null.
        var opened = new FormOpenCommand(form.Module, form.Key, id, form.Caption);
        return opened with
        {
            OpenToken = _sourceOpens.Issue(scope, opened, assigned, null, null,
                null, default, null, null, null, null)
        };
    }

    private async Task<FormOpenCommand?> OpenSourcePurchaseAdvanceCorrectionAsync(
        bool toZero, PurchaseAdvanceCorrectionBasis basis,
        PascalExecutionContext context, FormSessions.Lease lease,
        DbConnection connection, DbTransaction? transaction,
        RalroRen.Web.Database.ConnectionInfo info,
        LicenseStatus license,
        System.Threading.CancellationToken ct,
        NativeConfirmationSessions.Reply? confirmation)
    {
        NativeSourceQuestion question;
        // A host that reports unsaved changes blocks the correction before any question is asked.
        if (context.Host.Invoke("GetFormChange", []) is bool changed && changed)
            throw new ApiException(422, "invoice_purchase_advance_unsaved",
                "Zapisz zmiany na zaliczce przed wystawieniem korekty.")
            { IsValidation = true };
        question = NativeSourceQuestion.Read(new object[]
        {
            toZero
                ? "Czy przygotować korektę zaliczki zakupu do zera?"
                : "Czy przygotować korektę zaliczki zakupu?",
            "Korekta", 36m
        }, new PascalHostCallSite("dk_faktury",
            toZero ? "fWystawKorekteDoZera" : "fWystawKorekte",
            toZero ? 1322 : 1307, 1));
        // With no reply yet, NativeFormConfirmation carries the question out to be asked; any
        // answer other than 6 returns null and opens nothing.
        if ((confirmation ?? throw new NativeFormConfirmation(question)).Answer(question) != 6)
            return null;
        var form = lease.Plan.Form;
        var scope = await _database.RequireFormScopeAsync(connection, transaction, info,
            form.Module, form.Key, "0", null, ct);
        SourceFormProgramAccess.Require(_configuration, _programs, license, form.Module,
            ["dk_faktury", "dk_faktury_pr"]);
        await _database.RequireTableAllowedAsync(
            "dk_faktury_pr", ct, true);
        var rows = await InvoiceChildService.ReadSavedRowsAsync(connection,
            transaction, info, basis.Id, true, ct);
        // At least one saved row is required, and the permission check must pass for the ids of
        // all rows.
        if (rows.Count == 0 || !PascalPermissionScope.CheckMany(
                6, "dk_faktury_pr", rows.Select(static row => row["id"]).ToArray()))
            throw PurchaseAdvanceCorrectionInvalid(
                "Nie można jednoznacznie powiązać korekty z zapisaną zaliczką zakupu.");
        // GetInt32 excludes its upper bound, so relation falls between -(int.MaxValue - 1) and
        // -1000001.
        var relation = -RandomNumberGenerator.GetInt32(1000001, int.MaxValue);
        var draft = SourceFormDraft.Create(lease.Plan.Layout, relation, false);
        var keys = rows.Select(static row => new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase) { ["id"] = row["id"] }).ToArray();
        if (!draft.Tables.Any(static table => table is
                { ChildTable: "dk_faktury_pr", RelationField: "id_dokumentu" }))
            throw PurchaseAdvanceCorrectionInvalid(
                "Nie można jednoznacznie powiązać korekty z zapisaną zaliczką zakupu.");
        // Rows are capped at 10000 keys while LastRowKey keeps the full count, so 12000 saved rows
        // give 10000 rows and a LastRowKey of 12000.
        draft = draft with
        {
            PurchaseAdvanceCorrection = new PurchaseAdvanceCorrectionDraft(
                basis.Id, SourceStoredDraftRows.Version(basis.Header), basis.Positions.Document, toZero),
            LastRowKey = keys.Length,
            Tables = draft.Tables.Select(table => table.ChildTable == "dk_faktury_pr" &&
                table.RelationField == "id_dokumentu"
                    ? table with
                    {
                        Rows = keys[..Math.Min(keys.Length, 10000)]
                    }
                    : table).ToArray()
        };
        // Takes persisted fields that are in ReceiptInvoiceHeader or whose names are longer than
        // two characters with "_" second and a, b, o or w first, as in "a_x". korekta is set to
        // "1"; every other field gets its Default, or "" when that is null.
        var header = form.Fields.Where(static field => field.Persist &&
                (ReceiptInvoiceHeader.Contains(field.Name) ||
                (field.Name.Length > 2 && field.Name[1] == '_' &&
                    field.Name[0] is 'a' or 'b' or 'o' or 'w')))
            .ToDictionary(static field => field.Name, field =>
                field.Name == "korekta" ? "1" : field.Default ?? "",
                StringComparer.OrdinalIgnoreCase);
        // These keys are removed so they are not prefilled from defaults.
        foreach (var key in new[] { "data_sprzedazy", "osoba_wystawiajaca",
            "osoba_odbierajaca", "status_platnosci" }) header.Remove(key);
        header["nrdok"] = "";
        header["id_dt"] = "1";
        header["id_dl"] = "6";
        header["proforma"] = "0";
        header["koncowa"] = "0";
        header[PurchaseStockOption] = "0";
        // id_korektyref links the new correction to the advance it corrects.
        header["id_korektyref"] = basis.Id;
        if (toZero) header["korekta_podstawa"] = "Zwrot towaru / usługi";
        var opened = new FormOpenCommand(form.Module, form.Key, "0", form.Caption);
        // The token uses the lease's scope and continuation cancellation and carries the draft,
        // unlike the contact path.
        return opened with
        {
            OpenToken = _sourceOpens.Issue(lease.Scope, opened, header, null, null,
                null, lease.SourceContinuationCancellation, null, null, null, draft)
        };
    }
}
