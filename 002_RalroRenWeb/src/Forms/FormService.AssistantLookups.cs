/*
 * Assistant lookups on the form service: contract and contact search, matching a contact by tax
 * number or phone, reading a document's line items, claiming a draft's position list, resolving a
 * product by symbol, and gated access to the native attachment editor. Most paths first resolve
 * the license and then rely on `database` search or query helpers. Those helpers receive
 * `SearchOwner(status)` or a `FormSessionScope` built from a status snapshot. Session-bound
 * operations acquire a lease from `_sessions` and, where they change state, commit a cloned
 * context back through the lease. User-facing failures are `ApiException`s with Polish messages,
 * most flagged as user notices.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Runs a global search for contracts or, when `contacts` is true, for companies, using
    /// `contactIdentifier` if given and `AssistantCompany` otherwise. When `origin` is supplied,
    /// the navigation item's own conditions, module and bookmark must also pass before any search
    /// runs.
    /// </summary>
    internal async Task<GlobalSearchBatch> FindAssistantContractRecords(
        DatabaseStatus status,
        string query,
        bool contacts,
        CancellationToken ct,
        NavigationItem? origin = null,
        string? selectedId = null,
        GlobalSearchTable? contactIdentifier = null)
    {
        // Queries outside 2 to 180 characters, or containing any control character, are rejected
        // with 422 before the license is read.
        if (query.Length is < 2 or > 180 || query.Any(char.IsControl))
            throw new ApiException(422, "assistant_contract_query",
                "Podaj nazwę kontrahenta, imię i nazwisko, NIP lub numer umowy.") { IsUserNotice = true };
        if (selectedId is not null) ValidateId(selectedId, false);
        var license = await RequireLicense(ct);
        if (origin is not null)
        {
            var context = await database.GetNavigationPermissionContextAsync(ct, origin.Conditions, origin.Table);
            // A missing license gets its own rejection message, so the 403 below always carries a
            // specific reason when the license is absent or the conditions fail. The generic
            // "register unavailable" text is used only when the module check fails.
            var rejection = license is null ? "Sprawdź licencję programu."
                : NavigationConditions.Rejection(origin.Conditions, license, context);
            if (license is null || rejection is not null || programs?.AllowsModule(origin.Module, license, true) == false)
                throw new ApiException(403, "assistant_contract_access",
                    rejection ?? "Rejestr umów jest niedostępny w bieżącym programie.") { IsUserNotice = true };
            programs?.RequireBookmark(origin.Bookmark, license);
        }
        // The resolver lambda captures the license, so each hit is mapped to a form variant the
        // current license allows.
        return await database.SearchGlobalRecordsAsync(SearchOwner(status), query,
            (target, variant) => ResolveGlobalSearchForm(target, variant, license), ct, null,
            contacts ? contactIdentifier ?? AssistantCompany : AssistantContract, selectedId, origin);
    }

    /// <summary>
    /// Turns a tax number, mobile or phone value under `prefix` into a single contact row, or null
    /// when the input is unusable or the match is not unique. The tax number wins over both phones,
    /// so an invalid tax number returns null even when a valid phone is present.
    /// </summary>
    internal async Task<GlobalSearchRow?> MatchAssistantContact(DatabaseStatus status,
        IReadOnlyDictionary<string, string> values, string prefix, CancellationToken ct)
    {
        var nip = values.GetValueOrDefault(prefix + "nip");
        var phone = values.GetValueOrDefault(prefix + "komorka") ?? values.GetValueOrDefault(prefix + "telefon");
        var source = nip ?? phone;
        // Only ASCII digits and the separators space, parentheses, plus, hyphen and dot are
        // tolerated. Any other character, including letters, ends the match with null rather than
        // an error.
        if (source is null || source.Any(ch =>
                !char.IsAsciiDigit(ch) && ch is not ' ' and not '(' and not ')' and not '+' and not '-' and not '.'))
            return null;
        var digits = new string(source.Where(char.IsAsciiDigit).ToArray());
        // A tax number needs exactly 10 digits, a phone 9 to 15. For example, "+48 (12) 345-67-89"
        // strips to "48123456789", which is 11 digits and passes as a phone.
        if (nip is not null ? digits.Length != 10 : digits.Length is < 9 or > 15) return null;
        // Searches only the phone columns or only the tax-number column, never full names, and
        // compares against formatted numbers so stored separators do not prevent a digit match.
        var identifier = AssistantCompany with
        {
            Search = nip is null ? "telefon komorka" : "nip",
            SearchFullName = false,
            MatchFormattedNumber = true
        };
        var matches = await FindAssistantContractRecords(status, digits, true, ct, contactIdentifier: identifier);
        // A truncated result may hide further matches, so only a complete result set with exactly
        // one row counts as a match.
        return matches is { Rows.Count: 1, Truncated: false } ? matches.Rows[0] : null;
    }
    /// <summary>
    /// The link field defaults to the prefixed `id_kontrahenta` name. The actual read happens
    /// inside `AssistantContactScope.ReadContactAsync` under a database query.
    /// </summary>
    internal Task<IReadOnlyDictionary<string, string>> AssistantContactDefaults(DatabaseStatus status,
        GlobalSearchRow contact, string prefix, string? link, CancellationToken ct) =>
        database.QueryAsync<IReadOnlyDictionary<string, string>>(new AssistantContactScope
        {
            contact = contact, status = status, service = this, prefix = prefix,
            link = link ?? prefix + "id_kontrahenta",
        }.ReadContactAsync, ct);
    static ApiException MissingAssistantContact() =>
        new(404, "assistant_contact_missing", "Kontrahent jest już niedostępny. Wyszukaj go ponownie.")
        { IsUserNotice = true };

    /// <summary>
    /// Returns a document's line items as a renamed, trimmed preview plus the document currency.
    /// Access is checked at three levels: form, program module for the product table, and the
    /// record scope for `documentId`. The child table must then be reached through exactly one
    /// visible link keyed by `id_dokumentu`.
    /// </summary>
    internal async Task<(string? currency, RowPreview rows)> ReadAssistantItemsAsync(DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, NavigationItem list, LicenseStatus? license,
        long documentId, string productTable, int limit, int offset, CancellationToken ct)
    {
        var form = catalog.ResolveNavigationForm(list.Module, list.Table,
            EffectiveFormKey($"{list.Table}:{list.Variant}", license),
            candidate => ProgramAllows(candidate.Module, candidate.Table, license));
        if (form is null || form.Hidden) throw AssistantItemsUnavailable();
        RequireProgramAccess(form, license);
        SourceFormProgramAccess.Require(configuration, programs, license, form.Module, productTable);
        var id = documentId.ToString(CultureInfo.InvariantCulture);
        await database.RequireFormScopeAsync(connection, transaction, info, form.Module, form.Key, id, null, ct);
        var columns = await Columns(connection, transaction, info.Database, form.Table, ct);
        var identifier = FormPhysicalKey(form, columns)?.Name;
        // Only forms whose physical key column is literally `id` are supported; any other key
        // yields the generic items-unavailable error.
        if (identifier is not "id") throw AssistantItemsUnavailable();
        var record = await ReadRecord(connection, transaction, info.Database, form.Table, id, false, ct, identifier);
        if (record is null) throw AssistantItemsUnavailable();
        // The layout is resolved twice. Its conditions are first evaluated against the permission
        // context, then again with the record's field values, with nulls as empty strings, so that
        // value-dependent tabs are shown or hidden correctly.
        var layout = new LegacyFormLayoutCatalog(catalog).Get(form);
        var values = (WireValues(form, columns, record) ?? [])
            .ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase);
        var dependencies = await database.GetNavigationPermissionContextAsync(connection, transaction,
            info, ct, LegacyFormLayoutService.RequiredConditions(layout), form.Table);
        layout = LegacyFormLayoutService.ResolveContext(layout, license,
            dependencies with { FieldValues = values });
        // `Take(2)` is enough to tell "exactly one" from "ambiguous". A link qualifies only if its
        // query's parent fields are exactly `(productTable, "id_dokumentu")`, or, without a query,
        // if its child field is `id_dokumentu`.
        var source = layout.ShowTables.Where(source => BranchChildVisible(layout, source)
            && source.ParentLink is { ParentTable: var parent, ChildTable: var child }
            && parent == form.Table && child == productTable
            && (source.ParentLink.Query is { } relation
                ? relation.ParentFields.SequenceEqual([(productTable, "id_dokumentu")])
                : source.ParentLink.ChildField == "id_dokumentu")).Take(2).ToArray();
        if (source.Length != 1) throw AssistantItemsUnavailable();
        var tab = source[0];
        var relationResult = LegacyChildTableService.ValidateRelation(layout, tab);
        // These table-specific flags choose price column names and add extra fields. Fields given
        // an empty candidate list can never match a column, so they drop out below.
        var legacyHeadUnits = productTable == "dk_oferty_pr";
        var productionEntry = productTable == "dk_produkcja_pr";
        var purchaseEntry = productTable == "dk_dokumenty_pr";
        (string Name, string[] Candidates)[] output =
        [
            ("id", ["id"]), ("productId", ["id_produktu"]),
            ("symbol", ["symbol_produktu", "symbol"]), ("name", ["nazwa"]),
            ("manufacturer", ["producent"]), ("comment", ["komentarz"]),
            ("type", ["typ"]), ("quantity", ["sztuk"]), ("unit", ["jednostka"]),
            ("vat", ["stawka_vat"]), ("discountPercent", ["rabat"]),
            ("netUnitPrice", [legacyHeadUnits ? "cena_netto" : "s_cena_netto"]),
            ("grossUnitPrice", [legacyHeadUnits ? "cena_brutto" : "s_cena_brutto"]),
            ("netTotal", ["s_wartosc_netto2", "s_wartosc_netto"]),
            ("grossTotal", ["s_wartosc_brutto2", "s_wartosc_brutto"]),
            ("purchaseNetUnitPrice", purchaseEntry ? ["k_cena_netto"] : []),
            ("purchaseNetTotal", purchaseEntry ? ["k_wartosc_netto"] : []),
            ("purchaseGrossTotal", purchaseEntry ? ["k_wartosc_brutto"] : []),
            ("fulfilledQuantity", productionEntry ? ["zrealizowane"] : []),
            ("remainingQuantity", productionEntry ? ["pozostalo"] : []),
            ("status", productionEntry ? ["status"] : []),
            ("invoiceNumber", productionEntry ? ["nrdok_f"] : []),
            ("warehouseDocumentNumber", productionEntry ? ["nrdok_d"] : []),
            ("workHours", productTable == "dk_zlecenia_wa_pr" ? ["czas"] : [])
        ];
        // Only the candidate columns are requested, so the preview does not load every column of
        // the child table.
        var requested = output.SelectMany(field => field.Candidates).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var preview = await database.ReadExactChildPreviewAsync(connection, transaction, info, tab,
            relationResult, documentId, limit, offset, form.Module, form.Key, license, null, null, null, ct,
            requested);
        var data = preview.Data;
        var indices = data.Columns.Select((name, index) => (name, index)).ToDictionary(pair => pair.name, pair => pair.index, StringComparer.OrdinalIgnoreCase);
        // Output fields are kept only if at least one candidate column came back, so `Columns`
        // lists only fields that actually exist in this table.
        var fields = output.Select(field => (field.Name, Indexes: field.Candidates.Where(indices.ContainsKey)
            .Select(name => indices[name]).ToArray())).Where(field => field.Indexes.Length > 0).ToArray();
        // For each field, the first candidate cell that is neither null nor empty is used, then
        // cut to 300 characters. For example, an empty `s_wartosc_netto2` with `s_wartosc_netto`
        // of "120.00" gives netTotal "120.00".
        var rows = data.Rows.Select(row => fields.Select(field => field.Indexes
            .Select(index => row[index]).FirstOrDefault(cell => cell is not null and not "") is string text && text.Length > 300
            ? text[..300] : field.Indexes.Select(index => row[index]).FirstOrDefault(cell => cell is not null and not "")).ToArray()).ToArray();
        // The currency is returned only if the form exposes `waluta_kod`; a blank value becomes
        // null.
        var currency = SourcePrivateFields.Expose(form, "waluta_kod")
            ? values.GetValueOrDefault("waluta_kod") : null;
        return (string.IsNullOrWhiteSpace(currency) ? null : currency,
            data with
            {
                Columns = fields.Select(field => field.Name).ToArray(),
                Rows = rows
            });
    }
    static ApiException AssistantItemsUnavailable() =>
        new(422, "assistant_document_items", "Ten dokument nie udostępnia listy pozycji w bieżącym programie lub profilu.")
        { IsUserNotice = true };

    /// <summary>
    /// Lets the assistant add positions to one draft session at most once, returning the single
    /// addable child list for `childTable`. The `exact` flag is true when the draft holds no table
    /// for that list, which applies to the `invoice-lines` adapter path.
    /// </summary>
    internal async Task<(LegacyFormShowTable input, bool exact)> ClaimAssistantPositions(DatabaseStatus status,
        string module, string key, string session, string table, string childTable, CancellationToken ct)
    {
        var owner = FormSessionScope.From(status, module, key, "0");
        using var lease = await _sessions.AcquireAsync(session, owner, ct);
        // The `assistant:positions` host value marks a claimed session. A second claim, or a
        // session whose form table differs from `table`, is refused with 409.
        if (lease.Plan.Form.Table != table || lease.Context.HostValues.ContainsKey("assistant:positions"))
            throw new ApiException(409, "assistant_positions_scope", "Pozycje zostały już obsłużone w tym szkicu lub formularz uległ zmianie.")
            { IsUserNotice = true };
        var draft = SourceFormDraft.Get(lease.Context);
        // A list qualifies only if it is visible, allows "add", links `table` to `childTable`, and
        // is either backed by a draft table or uses the `invoice-lines` adapter; as above, exactly
        // one must qualify.
        var sources = lease.Plan.Layout.ShowTables.Where(source => !source.Hidden
            && LegacyChildActions.Allows(source, "add")
            && source.ParentLink is { ParentTable: var parent, ChildTable: var child }
            && parent == table && child == childTable
            && (draft?.Table(source) is not null || source.Adapter == "invoice-lines")).Take(2).ToArray();
        if (sources.Length != 1) throw new ApiException(422, "assistant_positions_source", "Ten formularz nie udostępnia prywatnej listy pozycji do dodania.")
            { IsUserNotice = true };
        // The marker is set on a clone and committed through the lease, so the claim takes effect
        // only when that commit succeeds.
        var clone = FormSessions.Clone(lease.Context);
        clone.HostValues["assistant:positions"] = "1";
        lease.Commit(clone);
        return (sources[0], draft?.Table(sources[0]) is null);
    }
    /// <summary>
    /// Resolves a product symbol to the full product record, with null values as empty strings.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, string>> AssistantProduct(DatabaseStatus status, string code,
        CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        var matches = await database.SearchGlobalRecordsAsync(SearchOwner(status), code,
            (target, variant) => ResolveGlobalSearchForm(target, variant, license), ct, null, AssistantProducts);
        // A missing, duplicated or truncated result is rejected, so the symbol must identify
        // exactly one product.
        if (matches is not { Rows.Count: 1, Truncated: false })
            throw new ApiException(422, "assistant_product_choice", $"Symbol „{code}” musi jednoznacznie wskazywać dostępny produkt.")
            { IsUserNotice = true };
        var row = matches.Rows[0];
        return await database.QueryAsync(async (c, t, info, _) =>
        {
            Dictionary<string, string?> product;
            try
            {
                product = await ReadRecord(c, t, info.Database, row.Form.Table, row.Id, false, ct);
            }
            catch (ApiException error) when (error.Code == "record_not_found")
            {
                // A product that disappears between the search and the read is reported as a 409
                // conflict asking for a new search, instead of a generic not-found.
                throw new ApiException(409, "assistant_product_missing",
                    "Produkt został zmieniony lub usunięty. Wyszukaj symbol ponownie.");
            }
            return (IReadOnlyDictionary<string, string>)product.ToDictionary(pair => pair.Key,
                pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase);
        }, ct);
    }

    /// <summary>
    /// Shared gate for attachment-editor calls. It checks the token and session id shapes, acquires
    /// the parent form session, refuses read-only forms and read-only licenses, obtains the editor
    /// grant, and runs `action` while the parent lease is held.
    /// </summary>
    async Task<T> WithAttachmentEditor<T>(string module, string key, string id,
        NativeAttachmentEditorRequest request, Func<SourceAttachmentEditorGrant, CancellationToken, Task<T>> action,
        CancellationToken ct)
    {
        ValidateId(id);
        // A token that is not 64 characters long, or a session id that is not 48, is treated as an
        // expired editor.
        if (request.Token is not { Length: 64 } || request.SessionId is not { Length: 48 })
            throw new ApiException(409, "attachment_editor_expired", "Otwórz ponownie okno załącznika.");
        var owner = FormSessionScope.From(await database.GetStatusSnapshotAsync(ct), module, key, id);
        using var parent = await _sessions.AcquireAsync(request.SessionId, owner, ct);
        if (IsReadOnlyForm(parent.Context) || _licenses is not null && (await _licenses.StatusAsync(ct)).ReadOnly) throw ReadOnlyFormFailure();
        var grant = _modalFlows.AttachmentEditor(request.Token, parent);
        // The action is cancelled if either the caller's token or the parent session's
        // continuation cancellation fires.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, parent.SourceContinuationCancellation);
        return await action(grant, cancellation.Token);
    }

    public Task<NativeAttachmentEditorSnapshot> AttachmentEditorAsync(string module, string key, string id,
        NativeAttachmentEditorRequest request, CancellationToken ct = default) =>
        WithAttachmentEditor(module, key, id, request,
            (grant, token) => database.ReadNativeAttachmentEditorAsync(catalog, grant, token), ct);

    public Task<AttachmentDownload> DownloadAttachmentEditorAsync(string module, string key, string id,
        NativeAttachmentEditorRequest request, AttachmentFtp ftp, CancellationToken ct = default) =>
        WithAttachmentEditor(module, key, id, request, (grant, token) =>
        {
            // A freshly saved attachment id takes precedence over the id the editor was opened
            // with. "0" means no file exists yet, so the download is refused with 400.
            var attachmentId = grant.Write.SavedId ?? grant.Editor.AttachmentId;
            if (attachmentId == "0")
                throw new ApiException(400, "attachment_file_required", "Najpierw dodaj plik załącznika.");
            var scope = new AttachmentScope(grant.Owner.ConnectedAt, grant.Owner.UserId, grant.Owner.LoggedInAt);
            return database.DownloadAttachmentAsync(catalog, ftp, attachmentId,
                new AttachmentOperationRequest(scope, new AttachmentTarget(module, key, id, null)
                { NativeEditor = grant }), token);
        }, ct);
}
