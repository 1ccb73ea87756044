using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Writes one list cell in place (NavigationListActionService.InlineAsync, inside its list
    /// operation). The row is locked and compared with the version the list showed; the value must
    /// be one of the field's options when it has any, fit its length and stay unique when the
    /// field asks for it.
    /// </summary>
    internal async Task<NavigationInlineResult> InlineEditAsync(NavigationItem list, long key, NavigationField field,
        string? value, string? reason, string? version, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, FormSessionScope scope, CancellationToken ct)
    {
        var id = key.ToString(CultureInfo.InvariantCulture);
        var row = await ReadRecord(connection, transaction, info.Database, list.Table, id, true, ct);
        if (version is not null && Version(row) != version)
            throw new ApiException(409, "record_changed", "Rekord zmienił się od wczytania listy. Odśwież listę.");
        var text = value ?? "";
        if (field.Options.Count > 0 && !field.Options.Any(option => option.Value == text)
            || field.FieldRules.MaxLength is { } max && text.Length > max)
            throw new ApiException(422, "inline_value", "Ta wartość nie jest dozwolona w tej komórce.") { IsValidation = true };
        var table = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(list.Table);
        var column = DatabaseSession.Identifier(field.PhysicalColumn);
        if (field.FieldRules.Unique && text.Length > 0)
        {
            await using var unique = DatabaseSession.Command(connection, transaction,
                $"SELECT 1 FROM {table} WHERE {column}=@value AND id<>@id LIMIT 1 FOR UPDATE");
            BusinessDb.AddWithValue(unique.Parameters, "@value", text);
            BusinessDb.AddWithValue(unique.Parameters, "@id", id);
            if (await unique.ExecuteScalarAsync(ct) is not null)
                throw new ApiException(409, "inline_unique", "Ta wartość jest już użyta w innym rekordzie.") { IsValidation = true };
        }
        await using (var update = DatabaseSession.Command(connection, transaction,
            $"UPDATE {table} SET {column}=@value WHERE id=@id"))
        {
            BusinessDb.AddWithValue(update.Parameters, "@value", text);
            BusinessDb.AddWithValue(update.Parameters, "@id", id);
            await update.ExecuteNonQueryAsync(ct);
        }
        var saved = await ReadRecord(connection, transaction, info.Database, list.Table, id, false, ct);
        return new NavigationInlineResult(true, id, field.Name, saved.GetValueOrDefault(field.PhysicalColumn) ?? "",
            Version(saved), field.Type, field.Options.Count > 0 ? "select" : "text", field.Options, [])
            { MaxLength = field.FieldRules.MaxLength };
    }

    /// <summary>
    /// Links (or unlinks) the advance group of 1-5 selected sales advance invoices of one order
    /// (NavigationListActionService "m1/napraw2" and "m1/napraw3"). Linking points every selected
    /// advance at the order's first advance and then checks the stored group as a save does;
    /// unlinking clears the group unless a final invoice, proforma or correction depends on it.
    /// Returns the number of documents changed.
    /// </summary>
    internal async Task<int> ChangeAdvanceGroupAsync(IReadOnlyList<string> invoiceIds, bool link,
        DbConnection connection, DbTransaction transaction, ConnectionInfo info, FormSessionScope scope,
        LicenseStatus license, CancellationToken ct)
    {
        SourceFormProgramAccess.Require(_configuration, _programs, license, "04_faktury", "dk_faktury", "dk_faktury_pr");
        await RequireTransactionalTable(connection, transaction, info.Database, "dk_faktury", ct);
        var code = link ? "invoice_advance_link" : "invoice_advance_unlink";
        var documents = new List<Dictionary<string, string?>>();
        foreach (var id in invoiceIds.Distinct(StringComparer.Ordinal))
            documents.Add(await ReadRecord(connection, transaction, info.Database, "dk_faktury", id, true, ct));
        // Every document must be an open sales advance (no final invoice, proforma or correction)
        // of the same order, buyer and currency, in the session branch.
        string? Shared(string name) => documents[0].GetValueOrDefault(name);
        if (Empty(Shared("id_zamowienia")) || documents.Any(row => row.GetValueOrDefault("id_dt") != "0"
                || row.GetValueOrDefault("id_dl") != "6" || !Empty(row.GetValueOrDefault("koncowa"))
                || !Empty(row.GetValueOrDefault("proforma")) || !Empty(row.GetValueOrDefault("id_korektyref"))
                || !Empty(row.GetValueOrDefault("row_status"))
                || row.GetValueOrDefault("id_oddzial") != (scope.BranchId ?? "0")
                || new[] { "id_zamowienia", "a_id", "waluta_kod" }.Any(name => row.GetValueOrDefault(name) != Shared(name))))
            throw new ApiException(422, code + "_selection",
                "Wybierz zaliczki sprzedaży jednego zamówienia, kontrahenta i waluty.") { IsValidation = true };
        var order = Shared("id_zamowienia")!;
        var table = DatabaseSession.Identifier(info.Database) + ".`dk_faktury`";
        var ids = documents.Select(row => row["id"]!).ToArray();
        var names = ids.Select((_, index) => "@id" + index).ToArray();
        string target = "0";
        if (link)
        {
            // The group is the order's lowest original advance, as the advance save reads it.
            await using var first = DatabaseSession.Command(connection, transaction,
                $@"SELECT MIN(id) FROM {table} WHERE id_zamowienia=@order AND id_dt=0 AND id_dl=6
    AND COALESCE(koncowa,0)=0 AND COALESCE(proforma,0)=0 AND COALESCE(id_korektyref,0)=0 AND COALESCE(row_status,0)>=0");
            BusinessDb.AddWithValue(first.Parameters, "@order", order);
            target = Convert.ToString(await first.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) ?? "0";
        }
        else
        {
            // A final invoice or advance correction of the order, a proforma of the group or a
            // correction of a selected advance keeps the group linked.
            var groups = documents.Select(row => row.GetValueOrDefault("id_faktury_zal")).Where(group => !Empty(group)).Distinct().ToArray();
            var groupNames = groups.Select((_, index) => "@group" + index).Append("0").ToArray();
            await using var dependent = DatabaseSession.Command(connection, transaction,
                $@"SELECT 1 FROM {table} WHERE COALESCE(row_status,0)>=0
    AND (id_zamowienia=@order AND (koncowa=1 OR id_dl=6 AND COALESCE(id_korektyref,0)<>0)
        OR id_faktury_zal IN ({string.Join(',', groupNames)}) AND (koncowa=1 OR COALESCE(proforma,0)<>0)
        OR id_korektyref IN ({string.Join(',', names)}))
    LIMIT 1 FOR UPDATE");
            BusinessDb.AddWithValue(dependent.Parameters, "@order", order);
            for (var index = 0; index < groups.Length; index++) BusinessDb.AddWithValue(dependent.Parameters, "@group" + index, groups[index]);
            for (var index = 0; index < ids.Length; index++) BusinessDb.AddWithValue(dependent.Parameters, names[index], ids[index]);
            if (await dependent.ExecuteScalarAsync(ct) is not null)
                throw new ApiException(422, "invoice_advance_unlink_dependency",
                    "Nie można rozłączyć zaliczek powiązanych z fakturą końcową, proformą lub korektą.") { IsValidation = true };
        }
        var changed = 0;
        foreach (var id in ids)
        {
            await using var update = DatabaseSession.Command(connection, transaction,
                $"UPDATE {table} SET id_faktury_zal=@target WHERE id=@id AND NOT (COALESCE(id_faktury_zal,0) <=> @target)");
            BusinessDb.AddWithValue(update.Parameters, "@target", target);
            BusinessDb.AddWithValue(update.Parameters, "@id", id);
            changed += await update.ExecuteNonQueryAsync(ct);
        }
        // A linked group must read back as one consistent advance settlement of the order.
        if (link && changed > 0)
            await ReadAdvanceOrderAsync(order, connection, transaction, info, scope, license, ct,
                allowSettled: true, allowClosed: true);
        return changed;
    }

    /// <summary>
    /// Binds the contract owner change of the contract list (its dk_zmiana_opiekun dialog, already
    /// authorised for the selected contracts) to the dialog's save: its scripts may then write
    /// only the contract rows table dk_umowy_pr.
    /// </summary>
    internal static Task BindContractOwnerWriteAsync(ListVirtualWrite write, PascalExecutionContext context,
        PascalDatabaseHost database, DbConnection connection, DbTransaction? transaction, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (write.Selection is not { Length: > 0 })
            throw new ApiException(422, "contract_owner_selection", "Wybierz umowy, którym chcesz zmienić opiekuna.");
        database.AllowRestrictedWrites(sql =>
        {
            if (PascalDatabaseHost.ValidateStatement(sql, connection.Database, true)
                .Any(table => !table.Equals("dk_umowy_pr", StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(422, "contract_owner_write_scope", "Zmiana opiekuna może zapisać wyłącznie umowy.");
        });
        return Task.CompletedTask;
    }
}
