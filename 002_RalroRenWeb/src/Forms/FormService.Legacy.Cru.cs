using System.Text;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Runs after the save has committed. It does nothing unless a withdrawal change of that form
    /// was saved and its context carries a withdrawal marker.
    /// </summary>
    private async Task DeliverCruWithdrawalAfterCommitAsync(FormSessionScope scope, SaveTransactionResult? saved, Pascal.PascalExecutionContext response, CancellationToken ct)
    {
        if (saved is not { Saved: true }
            || saved.SavedRecordId is not { } changeId
            || scope.FormKey != "dk_rejestr_umow_cru_zmiany:wycofanie"
            || !saved.Context.HostValues.TryGetValue("cru:withdrawal-marker", out var marker))
            return;
        // The marker is removed from the response before delivery is tried, so a later failure
        // cannot hand it back to the client.
        response.HostValues.Remove("cru:withdrawal-marker");
        // Only the exception types listed in the catch become an unknown-outcome message; any
        // other exception propagates.
        try
        {
            var endpoint = SourceCruWithdrawal.Endpoint(_configuration);
            var delivery = await _database.MutateAsync(_configuration, async (conn, tx, info, token) =>
            {
                // Every step here relies on one transaction; without one the withdrawal is refused
                // instead of being written in parts.
                if (tx == null) throw CruWithdrawalTransaction;
                // The audit is captured before the form is entered, and it is passed on to the
                // upload assembled below.
                var audit = await Database.LegacyRecordAudit.CaptureAsync(conn, tx, info.Database, false, token);
                await _database.EnterFormAsync(conn, tx, info, "03_rejestr_umow",
                    "dk_rejestr_umow:default", changeId, scope, token);
                // On the namespace schema the marker itself is the agreement value. The other
                // schemas read it, and a missing row gives an empty string.
                var agreement = _database.CoreSchema switch
                {
                    CoreSchemaState.HasNamespaceRecordData => marker,
                    CoreSchemaState.HasRegistryFields => (await _catalog.ExecuteScalarAsync(
                        "SELECT cru_agreement FROM {0} WHERE agreement_id=@id AND id_oddzial=@dept AND marker<>''",
                        table: "dk_rejestr_umow",
                        connection: conn,
                        transaction: tx,
                        parameters: [("@id", changeId)],
                        cancellationToken: token,
                        info: info)) ?? "",
                    CoreSchemaState.Original => (await _catalog.ExecuteScalarAsync(
                        "SELECT cru_umowy_id FROM {0} WHERE Id=@id AND id_oddzialu=@dept AND marker<>''",
                        table: "Rejestr_Umow",
                        connection: conn,
                        transaction: tx,
                        parameters: [("@id", changeId)],
                        cancellationToken: token,
                        info: info)) ?? "",
                    _ => throw new InvalidOperationException()
                };
                // The reason is the Base64 text after the last colon of the marker. A marker with
                // no colon is decoded as a whole.
                var reason = InvoiceMail.Base64DecodeUtf8(marker[(marker.LastIndexOf(':') + 1)..]);
                // The schemas differ in table name, cru column and the value that marks the row's
                // status.
                var lookup = _database.CoreSchema switch
                {
                    CoreSchemaState.HasNamespaceRecordData => "SELECT cru_id cru,typ type,bledy errors FROM " + BusinessTable(info.Database, "dk_rejestr_umow_cru_zmiany")
                        + " WHERE id_rec=@id AND kod=@k AND odz=@b AND u=@u AND status=closed AND bledy LIKE @marker COLLATE utf8mb4_bin LIMIT 1",
                    CoreSchemaState.HasRegistryFields => "SELECT cru_id cru,typ type,bledy errors FROM " + BusinessTable(info.Database, "dk_rejestr_umow_cru_zmiany")
                        + " WHERE id_rec=@id AND kod=@k AND odz=@b AND u=@u AND status=1 AND bledy LIKE @marker COLLATE utf8mb4_bin LIMIT 1",
                    CoreSchemaState.Original => "SELECT `cru ID` cru,typ type,bledy errors FROM " + BusinessTable(info.Database, "dk_Rejestr_Umow_CRU_zmiany")
                        + " WHERE id_rec=@id AND kod=@k AND odz=@b AND u=@u AND status='' AND bledy LIKE @marker COLLATE utf8mb4_bin LIMIT 1",
                    _ => throw new InvalidOperationException()
                };
                await using var selected = _database.Provider.CreateCommand(lookup, conn, tx);
                selected.AddWithValue("@id", changeId);
                selected.AddWithValue("@k", _database.AdministrationUser!.Code);
                selected.AddWithValue("@b", scope.BranchId);
                selected.AddWithValue("@u", _database.AdministrationUser.Id);
                // The prefix starts with a NUL character and is compared in binary collation, so
                // only entries written with this exact prefix and reason match.
                selected.AddWithValue("@marker", "\0PEOPLE-WITHDRAW:" + reason + "%");
                await using var reader = await selected.ExecuteReaderAsync(token);
                // No matching change row means the withdrawal is outside the caller's scope.
                if (!await reader.ReadAsync(token)) throw CruWithdrawalScope();
                // On the namespace schema the remote id is a digest of the numeric cru id and the
                // reason; otherwise it is the stored text.
                var id = _database.CoreSchema == CoreSchemaState.HasNamespaceRecordData
                    ? SourceCruWithdrawal.IdentityDigest(reader.GetInt64("cru"), reason)
                    : reader.GetString("cru");
                var previous = reader.IsDBNull(reader.GetOrdinal("errors")) ? "" : reader.GetString("errors");
                var record = new SourceCruWithdrawal.Record(
                    scope.RecordId,
                    id,
                    reader.GetInt32("type"),
                    SourceCruWithdrawal.Source(reader.IsDBNull(reader.GetOrdinal("errors")) ? "" :
                        Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(previous))));
                await using var frozen = Database.DatabaseSession.Command(conn, tx,
                    "SELECT data_utworzenia utworzono, update_id wersja FROM "
                    + CruTable(info, "dk_rejestr_umow_cru_zmiany") + " WHERE id=@id");
                Database.Providers.BusinessDb.AddWithValue(frozen.Parameters, "@id", changeId);
                await using var frozenReader = await frozen.ExecuteReaderAsync(token);
                // The change row must exist, its stored errors text must decode to the same
                // reason, and the record must be valid.
                if (!await frozenReader.ReadAsync(token)
                    || InvoiceMail.Base64DecodeUtf8(previous) != reason
                    || !record.IsValid())
                    throw CruWithdrawalScope();
            // The marker is read again, filtered by the status each schema uses for that row.
            var select = _database.CoreSchema switch
            {
                CoreSchemaState.HasNamespaceRecordData => "SELECT bledy errors FROM "
                    + CruTable(info, "dk_rejestr_umow_cru_zmiany") + " WHERE id=@id",
                CoreSchemaState.HasRegistryFields => "SELECT bledy errors FROM "
                    + CruTable(info, "dk_rejestr_umow_cru_zmiany") + " WHERE id=@id AND status=1",
                CoreSchemaState.Original => "SELECT bledy errors FROM " + CruTable(info, "dk_Rejestr_Umow_CRU_zmiany") + " WHERE id=@id AND status=''",
                _ => throw new InvalidOperationException()
            };
            await using (var read = Database.DatabaseSession.Command(conn, tx, select))
            {
                Database.Providers.BusinessDb.AddWithValue(read.Parameters, "@id", changeId);
                var current = await read.ExecuteScalarAsync(token) ?? (object)"";
                // The stored value must still be a string equal to the marker, ordinal match; a
                // changed or missing value means another save took over and the send is stopped.
                if (!ReferenceEquals(current.GetType(), marker.GetType())
                    || !((string)current).Equals(marker, StringComparison.Ordinal))
                    throw CruWithdrawalScope();
            }
            // The upload is assembled inside the same transaction as the status change.
            var upload = await InvoiceChildService.RestagedUploadAsync(
                conn,
                tx,
                info,
                _catalog.Get("03_rejestr_umow", "dk_rejestr_umow:default"),
                audit,
                scope,
                _database.AdministrationUser!,
                token);
            // The status moves to sending inside the same transaction that assembles the delivery,
            // so the external call is made only after that state is committed.
            await SetCruStatusAsync(conn, tx, info, changeId, marker, _database.CoreSchema == CoreSchemaState.HasNamespaceRecordData
                ? "WITHDRAW_SENDING" : "1", token);
            return new CruDelivery(agreement, record.Id, record.Reason, upload);
            }, true, ct, System.Data.IsolationLevel.ReadCommitted);
            // A configuration flag selects the loopback-only client.
            var client = _configuration.GetValue<bool>("SourceHttpLoopbackOnly")
                ? SourceHttpClient.LoopbackOnly : SourceHttpClient.Shared;
            var outcome = await SourceCruWithdrawal.SendAsync(
                client, endpoint, delivery.Credential, delivery.RemoteId, delivery.Agreement, delivery.Reason, ct);
            // The final status update and the archive share a 15-second budget of their own,
            // separate from the request token, so they can still finish when the request itself is
            // cancelled.
            using var completion = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // An unknown outcome leaves the status at sending and writes nothing further, so the
            // agreement cannot be offered again before someone checks the registry by hand.
            if (outcome != SourceCruWithdrawal.Outcome.Unknown)
            await _database.MutateAsync(_configuration, async (conn, tx, info, token) =>
            {
                if (tx == null) throw CruWithdrawalTransaction;
                // Called with the sending status and then the outcome's status: WITHDRAW_CONFIRMED
                // or WITHDRAW_REJECTED on the namespace schema, and 2 or 3 on the others.
                await SetCruStatusAsync(conn, tx, info, changeId,
                    _database.CoreSchema == CoreSchemaState.HasNamespaceRecordData ? "WITHDRAW_SENDING" : "1",
                    outcome switch
                    {
                        SourceCruWithdrawal.Outcome.Confirmed => _database.CoreSchema == CoreSchemaState.HasNamespaceRecordData ? "WITHDRAW_CONFIRMED" : "2",
                        SourceCruWithdrawal.Outcome.Rejected => _database.CoreSchema == CoreSchemaState.HasNamespaceRecordData ? "WITHDRAW_REJECTED" : "3",
                        _ => throw new InvalidOperationException()
                    }, token);
                if (_database.CoreSchema == CoreSchemaState.Original && outcome == SourceCruWithdrawal.Outcome.Confirmed)
                    await using (var result = Database.DatabaseSession.Command(conn, tx, "UPDATE "
                        + CruTable(info, "dk_Rejestr_Umow") + " SET PK3156=@value WHERE Id=@agreement AND id_oddzialu=(SELECT id_oddzialu FROM "
                        + CruTable(info, "dk_Rejestr_Umow_CRU") + " WHERE id=@change)"))
                    {
                        // On the original schema a confirmed withdrawal stamps the agreement with
                        // a date one hundred years past today's date.
                        Database.Providers.BusinessDb.AddWithValue(result.Parameters, "@value", scope.Now.Date.AddYears(100));
                        Database.Providers.BusinessDb.AddWithValue(result.Parameters, "@agreement", scope.RecordId);
                        Database.Providers.BusinessDb.AddWithValue(result.Parameters, "@change", changeId);
                        await result.ExecuteNonQueryAsync(token);
                    }
                return true;
            }, true, completion.Token, System.Data.IsolationLevel.ReadCommitted);
            response.Messages.Add(outcome switch
            {
                SourceCruWithdrawal.Outcome.Confirmed => new("success", "CRU potwierdził wycofanie umowy."),
                SourceCruWithdrawal.Outcome.Rejected => new("error", "CRU odrzucił wycofanie umowy."),
                _ => CruUnknown()
            });
            // Archiving runs only for a confirmed outcome and uses the same 15-second budget as
            // the final status update.
            if (outcome == SourceCruWithdrawal.Outcome.Confirmed)
                await ArchiveCruWithdrawalAsync(scope, delivery, response, completion.Token);
        }
        catch (Exception exception) when (exception is Database.ApiException or MySqlConnector.MySqlException or Pascal.PascalRuntimeException or OperationCanceledException) { response.Messages.Add(CruUnknown()); }
    }

    private async Task ArchiveCruWithdrawalAsync(FormSessionScope scope,
        CruDelivery delivery, Pascal.PascalExecutionContext response, CancellationToken ct)
    {
        try
        {
            await _database.MutateAsync(_configuration, async (conn, tx, info, token) =>
            {
                // Without a transaction the archive is refused.
                if (tx == null) throw CruWithdrawalScope();
                var key = "dk_rejestr_umow:default";
                // The archive is checked against the agreement's form and record, not against the
                // change record.
                var agreementScope = scope with { FormKey = key, RecordId = delivery.Agreement };
                await _database.RequireFormScopeAsync(
                    conn,
                    tx,
                    info,
                    "03_rejestr_umow",
                    key,
                    delivery.Agreement,
                    agreementScope,
                    token);
                var form = _catalog.Get("03_rejestr_umow", key);
                // The file name uses local server time to the second, so two archives for the same
                // agreement in one second get the same name.
                var name = $"cru-{delivery.Agreement}-wycofanie-{DateTime.Now:yyyyMMdd-HHmmss}.json";
                return await _database.AddCruWithdrawalJsonAsync(
                    conn,
                    tx,
                    info,
                    _catalog,
                    new Attachments.AttachmentFtp(_errors),
                    new Attachments.AttachmentScope(scope.ConnectedAt, scope.UserId, scope.LoggedInAt),
                    form,
                    delivery.Agreement,
                    name,
                    SourceCruWithdrawal.Attachment(delivery.RemoteId, delivery.Reason),
                    token);
            }, true, ct, System.Data.IsolationLevel.ReadCommitted);
        }
        catch (Exception exception) when (exception is Database.ApiException
            or MySqlConnector.MySqlException or OperationCanceledException or IOException)
        {
            // An archive failure only adds a warning. The confirmed status has already been
            // committed.
            response.Messages.Add(new(
                "warning",
                "CRU potwierdził wycofanie umowy. Nie udało się zapisać załącznika JSON."));
        }
    }
}
