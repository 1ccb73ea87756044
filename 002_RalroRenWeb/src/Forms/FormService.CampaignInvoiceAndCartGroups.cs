/*
 * Turns a call-center conversation basket into a prepared sales invoice, exposes an SMS action on
 * a candidate picker and reads its recipients, recognizes and runs the cart "group products"
 * action, and serves one page of a saved record's change report. PrepareCampaignInvoice and
 * ReadCandidatePickerSmsAsync work inside a connection and transaction handed in by the caller.
 * GroupCartAsync and ChangeReportsAsync open their own database work through `_database`. The cart
 * grouping flow keeps a pending question in `_childSourcePending` between two requests. A question
 * token is accepted only while every captured detail still matches, and it is consumed once.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// A basket is accepted with 1 to 200 non-null lines, each holding a physical product id. Each
    /// quantity must be above 0, at most 9999999, and have no more than five decimals: 1.234567
    /// fails because rounding gives 1.23457. No product id may repeat under ordinal comparison.
    /// </summary>
    private static bool ValidCampaignBasket(IReadOnlyList<CallCenterBasketLine> basket) => basket is not null
        && basket.Count is >= 1 and <= 200
        && basket.All(line => line is not null && SourceListRow.ValidPhysical(line.Product ?? "")
            && line.Quantity is > 0 and <= 9999999M && decimal.Round(line.Quantity, 5) == line.Quantity)
        && basket.Select(line => line.Product).Distinct(StringComparer.Ordinal).Count() == basket.Count;

    /// <summary>
    /// Checks program, form-scope and table access for the invoice, its position table and the
    /// stock table, then confirms the buyer contact is still active. It then reads stock rows for
    /// the basket and rejects quantities above current stock. Next it builds draft position rows,
    /// writes a campaign history entry and returns the command that opens the invoice, prefilled
    /// from the contact. Everything runs in the caller's transaction.
    /// </summary>
    private async Task<CampaignInvoiceOpening> PrepareCampaignInvoice(DbConnection c, DbTransaction tx,
        ConnectionInfo info, LicenseStatus license, FormSessionScope scope, string title, CampaignConversation state,
        IReadOnlyDictionary<string, string> contact, IReadOnlyList<CallCenterBasketLine> basket,
        CancellationToken ct)
    {
        var target = _catalog.Get("04_faktury", "dk_faktury:idsprzedazowa");
        RequireProgramAccess(target, license);
        SourceFormProgramAccess.Require(_configuration, _programs, license, target.Module, "dk_faktury_pr");
        SourceFormProgramAccess.Require(_configuration, _programs, license, "03_magazyn", StockLabelTable);
        await _database.RequireFormScopeAsync(c, tx, info, target.Module, target.Key, "0", null, ct);
        await _database.RequireTableAllowedAsync(StockLabelTable, ct, true);
        _database.RequireTableReadAccess(StockLabelTable);
        // Without a history anchor the history check uses level 1 on "0", otherwise level 6 on the
        // anchor; every basket product must pass level 6 on the stock table.
        if (_database.IsBranchLimitedRead(tx)
            || !PascalPermissionScope.Check(1, "dk_faktury", "0")
            || !PascalPermissionScope.Check(1, "dk_faktury_pr", "0")
            || !PascalPermissionScope.Check(state.HistoryAnchor is null ? 1 : 6,
                CampaignHistory, state.HistoryAnchor ?? "0")
            || !PascalPermissionScope.CheckMany(6, StockLabelTable,
                basket.Select(line => line.Product).ToArray()))
            throw new ApiException(403, "campaign_invoice_scope", "Bieżące konto nie może przygotować faktury z koszyka tej rozmowy.");
        var db = DatabaseSession.Identifier(info.Database);
        await using (var buyer = DatabaseSession.Command(c, tx,
            $"SELECT id FROM {db}.{CampaignContact} WHERE id=@id AND COALESCE(nieaktywny,0)=0 AND COALESCE(row_status,0)=0"))
        {
            buyer.Parameters.AddWithValue("@id", state.Contact);
            // A null scalar means no contact row with that id is active and has row_status 0.
            if (await buyer.ExecuteScalarAsync(ct) is null)
                throw new ApiException(404, "campaign_invoice_buyer",
                    "Kontakt tej rozmowy jest już niedostępny jako nabywca faktury.");
        }
        // Keyed by product with ordinal comparison; a repeated product would make ToDictionary
        // throw.
        var quantities = basket.ToDictionary(line => line.Product, line => line.Quantity, StringComparer.Ordinal);
        var rows = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // Column order is relied on below: index 0 is the product id, 1 the stock count, 2 to 11
        // are copied as-is, and 12 and 13 feed the sale prices.
        string[] source = ["id", "sztuk", "symbol", "nazwa", "producent", "stawka_vat", "pkwiu", "jednostka",
            "typ", "k_cena_netto", "k_cena_brutto", "marza", "cena_netto", "cena_brutto"];
        // One placeholder per basket line, so three lines give "@p0,@p1,@p2", bound in the loop
        // below.
        var ids = string.Join(',', basket.Select((_, index) => "@p" + index));
        await using (var stock = DatabaseSession.Command(c, tx,
            $"SELECT {string.Join(',', source)} FROM {db}.{StockLabelTable} WHERE id IN ({ids}) AND COALESCE(row_status,0)>=0"))
        {
            for (var index = 0; index < basket.Count; index++)
                stock.Parameters.AddWithValue("@p" + index, basket[index].Product);
            await using var reader = await stock.ExecuteReaderAsync(ct);
            // NULL columns read as an empty string here.
            string Field(int index) => reader.IsDBNull(index) ? "" : SqlTextValue.Read(reader, index);
            while (await reader.ReadAsync(ct))
            {
                var product = Field(0);
                // An unparseable stock count, or a requested quantity above it, stops the whole
                // invoice; asking for 5 when sztuk reads "3" raises 409 naming the product.
                if (!decimal.TryParse(Field(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var available)
                    || quantities[product] > available)
                    throw new ApiException(409, "campaign_invoice_stock",
                        $"Zmień ilość produktu „{Field(3)}”. Stan magazynowy zmienił się.");
                // Fixed fields for each position: the document id -1000001 matches the draft id
                // passed below, the branch falls back to "0", and the warehouse is "0".
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["id_dokumentu"] = (-1000001L).ToString(CultureInfo.InvariantCulture),
                    ["id_produktu"] = product, ["id_oddzial"] = scope.BranchId ?? "0",
                    ["add_id_users"] = scope.UserId,
                    ["sztuk"] = quantities[product].ToString(CultureInfo.InvariantCulture), ["id_magazynu"] = "0"
                };
                // Copies symbol through marza, keeping NULL as null instead of the empty string
                // Field would give.
                for (var index = 2; index < source.Length - 2; index++)
                    row[source[index]] = reader.IsDBNull(index) ? null : Field(index);
                // The sale net price and its _pr copy both take the stock cena_netto value; the
                // gross pair below does the same with cena_brutto.
                row["s_cena_netto"] = row["s_cena_netto_pr"] = Field(12);
                row["s_cena_brutto"] = row["s_cena_brutto_pr"] = Field(13);
                // Add throws if the query returned the same product twice.
                rows.Add(product, row);
            }
        }
        // Fewer rows than basket lines means a product was not found or has a negative row_status.
        if (rows.Count != basket.Count) throw MissingCampaignProduct();
        // Positions follow basket order, not the order the query returned them.
        var draft = new SourceDocumentDraft("dk_faktury", "dk_faktury_pr", -1000001L,
            basket.Select(line => rows[line.Product]).ToArray()) { Variant = "idsprzedazowa" };
        draft.Bind(new PascalExecutionContext([], "0", "dk_faktury", "new"));
        // The history entry is written before the opener is built, because its id becomes the
        // opener's id_dokumentu.
        var historyId = await WriteCampaignHistory(c, tx, info, scope, title, state, contact, false, ct);
        var opener = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["tabela"] = CampaignHistory, ["id_dokumentu"] = historyId, ["a_id"] = state.Contact, ["b_id"] = state.Contact
        };
        // Persisted fields named a_X or b_X take the contact value under X; "a_nazwa" gets
        // contact["nazwa"], and a null value becomes "".
        foreach (var field in target.Fields.Where(field => field.Persist && field.Name.Length > 2
                     && field.Name[1] == '_' && field.Name[0] is 'a' or 'b'))
            if (contact.TryGetValue(field.Name[2..], out var value)) opener[field.Name] = value ?? "";
        return new CampaignInvoiceOpening(
            new FormOpenCommand(target.Module, target.Key, "0", target.Caption), historyId, draft, opener);
    }

    private static ApiException MissingCampaignProduct() => new(404, "campaign_product_missing",
        "Produkt usunięto lub nie jest już dostępny.");

    /// <summary>
    /// Returns the SMS action caption, or null when the action does not apply. The form must be the
    /// planner default form with a writable license and user status 0. It must not be read-only or
    /// branch-limited. The picker must be the d_szukajbtn button on tab t4, its query must have
    /// exactly the expected shape with no where clause, and the picker must be available.
    /// </summary>
    private string? CandidatePickerSmsAction(FormSessions.Lease lease, SourceFieldPicker.Definition picker,
        XElement tab, SourceFieldPicker.Query? query, LicenseStatus license, NavigationPermissionContext permissions,
        DbTransaction transaction)
    {
        if (lease.Plan.Form is not { Module: "02_zaplanowane_zadania", Key: "dk_planner:default" } form
            || form.Module != "02_zaplanowane_zadania" || form.Key != "dk_planner:default" || license.ReadOnly
            || permissions.UserStatus != 0 || IsReadOnlyForm(lease.Context) || _database.IsBranchLimitedRead(transaction)
            || (string?)picker.Object.Attribute("id") != "d_szukajbtn" || (string?)tab.Attribute("name") != "t4"
            || query is not { Table: CandidatePickerTable, Id: "id", ImportIdField: "id", Joins: "",
                ReadQuery: null } || !string.IsNullOrWhiteSpace((string?)query.Source.Attribute("where"))
            || !SourceFieldPicker.Available(query.Source, license, permissions with { CurrentTable = CandidatePickerTable }))
            return null;
        // Taking two items is enough to tell a single match from several.
        XElement[] actions =
        [.. tab.Elements("menu").Where(menu => (string?)menu.Attribute("name") == "menu1")
            .Elements("item").Where(item => (string?)item.Attribute("name") == "wyslijSMS"
                && (string?)item.Attribute("onclick") == "%wyslijSMS").Take(2)];
        // Exactly one matching menu item is required; none or more than one gives null.
        if (actions is not [{ } action] || !SourceFieldPicker.Available(action, license, permissions with
            { CurrentTable = CandidatePickerTable }))
            return null;
        return (string?)action.Attribute("caption") ?? "Wyślij SMS";
    }

    /// <summary>
    /// Checks the selection and read permission, then loads each selected candidate's phone. It
    /// returns the distinct valid numbers together with the count of rows whose number was
    /// unusable.
    /// </summary>
    private async Task<PickerSmsDraft> ReadCandidatePickerSmsAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, IReadOnlyList<string> ids, CancellationToken ct)
    {
        if (ids.Count is < 1 or > 200 || ids.Any(id => !SourceListRow.ValidPhysical(id))
            || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            throw new ApiException(400, "picker_sms_selection", "Zaznacz od 1 do 200 kandydatów.");
        await _database.RequireTableAllowedAsync(CandidatePickerTable, ct, true);
        if (!PascalPermissionScope.Check(6, CandidatePickerTable, "0"))
            throw new ApiException(403, "picker_sms_unavailable", "Brak uprawnień do odczytu kandydatów.");
        // One placeholder per id, such as "@id0,@id1", bound in order to the ids.
        var placeholders = ids.Select((_, index) => "@id" + index).ToArray();
        await using var command = DatabaseSession.Command(connection, transaction,
            $"SELECT id,komorka FROM {DatabaseSession.Identifier(info.Database)}.`dk_kandydaci` "
            + $"WHERE IFNULL(row_status,0)=0 AND id IN ({string.Join(',', placeholders)}) ORDER BY id");
        for (var index = 0; index < placeholders.Length; index++)
            command.Parameters.AddWithValue(placeholders[index], ids[index]);
        var recipients = new HashSet<string>(StringComparer.Ordinal);
        var rows = 0;
        var missing = 0;
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                rows++;
                // After canonicalizing, a number counts only as '+' followed by 3 to 15 ASCII
                // digits, e.g. "+48123456789". Duplicates collapse in the set but each row is
                // still counted.
                var value = reader.IsDBNull(1) ? ""
                    : CampaignCommunications.CanonicalPhone(SqlTextValue.Read(reader, 1).Trim());
                if (value is [var marker, .. { Length: >= 3 and <= 15 } digits] && marker == '+'
                    && digits.All(char.IsAsciiDigit)) recipients.Add(value);
                else missing++;
            }
        // Ids are distinct, so fewer rows than ids means a selected candidate was deleted or no
        // longer exists.
        if (rows != ids.Count)
            throw new ApiException(404, "field_picker_row", "Co najmniej jeden kandydat nie jest już dostępny na tej liście.");
        // Some unusable numbers are tolerated and reported through the missing count; only an
        // empty result is refused.
        if (recipients.Count == 0)
            throw new ApiException(422, "picker_sms_no_numbers", "Zaznaczeni kandydaci nie mają poprawnych numerów telefonu.");
        return new PickerSmsDraft([.. recipients], missing);
    }

    /// <summary>
    /// Recognizes the cart grouping action only for the sales module's cart position table under
    /// dk_sprzedaz, with the exact menu1/mn1 Pascal handler. There are two accepted combinations:
    /// the default form at record "0" filtered to the user's unassigned positions, or the koszyk
    /// form at a saved record filtered by idr. The where clause is compared after removing
    /// whitespace and lowercasing.
    /// </summary>
    private static bool CartGroupAction(FormSessionScope scope, LegacyFormShowTable? source,
        NavigationContextAction action)
    {
        if (scope.Module != "04_sprzedaz" || source?.Name != CartPositionTable)
            return false;
        var parent = source.ParentLink;
        var condition = string.Concat((source.QueryAttributes.GetValueOrDefault("where") ?? "")
            .Where(c => !char.IsWhiteSpace(c))).ToLowerInvariant();
        return parent is { ParentTable: "dk_sprzedaz", ChildTable: CartPositionTable, ReadQuery: null }
            && action is { Key: "menu1/mn1", Kind: "pascal", Toolbar: false, ReadOnly: false,
                Handler: "GrupujProdukty" }
            && ((scope.FormKey == "dk_sprzedaz:default" && scope.RecordId == "0"
                    && condition is "(dk_sprzedaz_pr.add_id_users=:login_id:)andifnull(dk_sprzedaz_pr.idr,0)<=0")
                || (scope.FormKey == "dk_sprzedaz:koszyk" && scope.RecordId != "0"
                    && condition == "dk_sprzedaz_pr.idr=:id:"));
    }

    /// <summary>
    /// Handles a two-step flow. A request without a token and without an answer goes straight to
    /// the serializable mutation. A request with a token must match its stored pending question
    /// exactly. Answer "6" then continues, and any other answer returns a cancelled result without
    /// changes.
    /// </summary>
    private Task<NavigationContextResult> GroupCartAsync(FormSessions.Lease lease, LegacyFormShowTable source,
        NavigationContextAction action, ChildContextRequest request, PascalPreparedScript script, CancellationToken ct)
    {
        var scope = lease.Scope;
        var xml = ChildTrainingXml(source);
        ChildSourcePending? pending = null;
        // Dialog tokens are never accepted, and the only answers allowed are none, "6" or "7".
        if (request.DialogToken is not null || request.Answer is not (null or "6" or "7"))
            throw CartGroupChanged();
        if (request.InputToken is not null and var token)
        {
            // Every captured detail must still match: scope, session, source, action, XML, parent
            // version, selected ids and script hashes. TryRemove with the pair removes only that
            // exact entry, so a token can be used once.
            if (!_childSourcePending.TryGetValue(token, out pending)
                || pending.InputKind != CartGroupQuestion || pending.Expires <= DateTimeOffset.UtcNow
                || pending.Scope != scope || pending.Session != lease.Id || pending.Source != source.SourceIdentity
                || pending.Key != action.Key || pending.Xml != xml || pending.ParentVersion != lease.Version
                || !pending.Ids.SequenceEqual(request.SelectedIds) || pending.Scripts.Count != script.SourceHashes.Count
                || script.SourceHashes.Any(hash => !pending.Scripts.TryGetValue(hash.Key, out var stored)
                    || stored != hash.Value)
                || !_childSourcePending.TryRemove(new(token, pending)))
                throw CartGroupChanged();
            if (request.Answer != "6")
                return Task.FromResult(new NavigationContextResult(true, false, [], null, null) { Cancelled = true });
        }
        else if (request.Answer is not null) throw CartGroupChanged();
        if (IsReadOnlyForm(lease.Context)) throw ReadOnlyFormFailure();
        // On the first call pending is null; after a confirmed question the consumed entry is
        // passed through.
        return _database.MutateAsync(_configuration, (c, tx, info, tct) =>
            ApplySourceChildCartGroupAsync(c, tx, info, tct, lease, scope, source, request, action, xml, script, pending),
            true, ct, IsolationLevel.Serializable);
    }

    /// <summary>
    /// Works out line totals from unit gross prices times quantity, with net values taken as gross
    /// divided by 1 plus VAT/100. Amounts are rounded through the Pascal KorektaCD2S routine at the
    /// given precision. For a cost gross of 12.30, quantity 2 and VAT 23, gross is 24.60, net is
    /// 20.00 and k_vat is 4.60.
    /// </summary>
    private static Dictionary<string, decimal> CartGroupValues(Dictionary<string, object?> row, decimal qty,
        PascalDatabaseHost numbers, string precision)
    {
        decimal Money(decimal value)
        {
            numbers.TryInvokeNumber("KorektaCD2S", new object?[] { value, precision }, out var corrected);
            return decimal.Parse(PascalDatabaseHost.Text(corrected), CultureInfo.InvariantCulture);
        }
        decimal Net(decimal gross, string field)
        {
            var vat = CartGroupNumber(row, field);
            // A VAT rate outside 0 to 100 stops the grouping with 422.
            if (vat is < 0 or > 100)
                throw new ApiException(422, "cart_group_vat", "Pozycja ma nieprawidłową stawkę VAT.");
            // Net is computed from the unrounded gross; the gross totals are rounded separately
            // below.
            return Money(gross / (1M + vat / 100M));
        }
        var kGross = CartGroupNumber(row, "k_cena_brutto") * qty;
        var sGross = CartGroupNumber(row, "s_cena_brutto") * qty;
        var kNet = Net(kGross, "k_stawka_vat");
        var sNet = Net(sGross, "stawka_vat");
        var kTotal = Money(kGross);
        var sTotal = Money(sGross);
        return new()
        {
            ["sztuk"] = qty,
            ["k_wartosc_netto"] = kNet,
            ["k_wartosc_brutto"] = kTotal,
            ["s_wartosc_netto"] = sNet,
            ["s_wartosc_brutto"] = sTotal,
            ["k_vat"] = kTotal - kNet,
            ["s_vat"] = sTotal - sNet,
            ["zysk_netto"] = sNet - kNet,
            ["zysk_brutto"] = sTotal - kTotal
        };
    }

    /// <summary>
    /// A missing or unparseable value counts as 0.
    /// </summary>
    private static decimal CartGroupNumber(Dictionary<string, object?> row, string field) =>
        decimal.TryParse(Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static ApiException CartGroupChanged() => new(409, "cart_group_changed",
        "Koszyk, definicja lub zaznaczenie zmieniły się. Otwórz grupowanie ponownie.");

    public async Task<RecordChangePage> ChangeReportsAsync(string module, string key, string id,
        ChangeReportRequest request, CancellationToken ct)
    {
        // NumberStyles.None accepts digits only, so "-5", " 7" and "+7" fail; the id must be
        // positive and the offset between 0 and 1000000.
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var row) || row <= 0
            || request.Offset is < 0 or > 1000000)
            throw new ApiException(400, "record_report_input", "Raport zmian wymaga zapisanego rekordu i poprawnej strony.");
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        // Both leases stay held until the awaited query finishes and are released when the method
        // returns.
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        return await _database.QueryAsync((c, tx, info, tct) =>
            ReadChangeReportPageAsync(lease, parentLease, license!, module, key, id, scope, request, c, tx, info, tct), ct);
    }
}
