/*
 * Replaces the child rows of the current saved contract with copies of the rows of another
 * contract the user picks, using the caller's connection and transaction. A missing selection or
 * confirmation reply is thrown as an exception built from the pending question, so the method only
 * goes on to change data once both replies are supplied. Before changing anything it checks the
 * form layout, permissions, table access and schema. It then fingerprints the source and target
 * rows so the confirmation is tied to that exact data, checks the delete and insert counts against
 * those reads, and audits each removed and added row.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using MySqlConnector;

using RalroRen.Web.Attachments;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns without changes when the user picks "0" or answers the confirmation with anything
    /// other than 6; every other failed check throws an ApiException.
    /// </summary>
    private async Task CopySourceContractLinesAsync(
        FormSessions.Lease lease,
        PascalExecutionContext context,
        NativeSelectionSessions.Reply? selection,
        NativeConfirmationSessions.Reply? confirmation,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        LicenseStatus license,
        CancellationToken ct)
    {
        FormSessionScope scope = lease.Scope;
        // An unsaved record has no physical id, so there would be no rows to replace and no
        // id_dokumentu value to attach copies to.
        if (!SourceListRow.ValidPhysical(scope.RecordId))
        {
            throw new ApiException(422, "contract_copy_unsaved", "Zapisz umowę przed wczytaniem pozycji.")
            {
                IsValidation = true
            };
        }
        IReadOnlyList<LegacyFormShowTable> showTables = lease.Plan.Layout.ShowTables;
        // Only the plain id_dokumentu link with no custom queries qualifies, so the DELETE and
        // INSERT by id_dokumentu below touch the same rows the form shows; SingleOrDefault throws
        // if more than one show table matches.
        LegacyFormShowTable? showTable = showTables.SingleOrDefault(item =>
        {
            LegacyParentLink parentLink = item.ParentLink;
            return parentLink != null && parentLink.ParentTable == "dk_rejestr_umow" && parentLink.ParentField == "id" && parentLink.ChildTable == "dk_umowy_pr" && parentLink.ChildField == "id_dokumentu" && parentLink.Query == null && parentLink.ReadQuery == null && item.QueryAttributes.GetValueOrDefault("where") == "dk_umowy_pr.id_dokumentu=:id:";
        });
        // Both actions are required because the exchange deletes the current rows and inserts new
        // ones.
        if (showTable == null || !LegacyChildActions.Allows(showTable, "add") || !LegacyChildActions.Allows(showTable, "delete"))
        {
            throw new ApiException(422, "contract_copy_source", "Formularz nie udostępnia wymiany pozycji tej umowy.");
        }
        RequireOriginAction(lease.Plan.Form, context, "edit", license);
        SourceFormProgramAccess.Require(configuration, _programs, license, scope.Module, "dk_umowy_pr");
        await _database.RequireTableAllowedAsync("dk_umowy_pr", ct, true);
        _database.RequireTableReadAccess("dk_umowy_pr");
        if (_database.IsBranchLimitedRead(transaction) || !PascalPermissionScope.Check(1, "dk_umowy_pr", "0"))
        {
            throw new ApiException(403, "contract_copy_access", "Bieżące konto nie może wczytać pozycji tej umowy.");
        }
        var callSite = new PascalHostCallSite("XML", "WczytajPozycjeUmowy", 0, 0);
        var source = new NativeSourceSelection("dk_rejestr_umow", "list_dk_rejestr_umow", "Wybierz umowę źródłową", "", callSite)
        {
            ListModule = scope.Module,
            OriginModule = scope.Module,
            Where = "dk_rejestr_umow.id<>" + scope.RecordId
        };
        SelectionDefinition target = SelectionTarget(source, license);
        RequirePhysicalSelectionIdentity(target, "dk_rejestr_umow", false);
        // The answer is matched against this record, so adding the target fingerprint and page
        // name ties the user's choice to this exact selection list.
        source = source with
        {
            TargetFingerprint = target.Fingerprint,
            PageName = target.PageName
        };
        // Null means no reply for this source has been given yet.
        string? selected = selection?.Answer(source);
        if (selected == null)
        {
            throw new NativeFormSelection(source);
        }
        if (selected == "0")
        {
            return;
        }
        // Copying a contract onto itself is refused because the DELETE below would first remove
        // the very rows the INSERT copies from.
        if (selected == scope.RecordId || !PascalPermissionScope.Check(6, "dk_rejestr_umow", selected))
        {
            throw new ApiException(403, "contract_copy_access", "Wybierz inną dostępną umowę źródłową.");
        }
        await RequireSelectionRow(connection, transaction, info, target, selected, ct);
        await RequireTransactionalTable(connection, transaction, info.Database, "dk_umowy_pr", ct);
        IReadOnlyList<Column> columns = await Columns(connection, transaction, info.Database, "dk_umowy_pr", ct);
        // The copy leaves out id and takes the new key from InsertedId, so the table must have
        // exactly id as its primary key, with auto_increment, plus the id_dokumentu parent column.
        if (!columns.Where(column => column.Key == "PRI").Select(column => column.Name).SequenceEqual(["id"])
            || !columns.Any(column => column.Name == "id" && column.Extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase))
            || !columns.Any(column => column.Name == "id_dokumentu"))
        {
            throw new ApiException(422, "contract_copy_schema", "Kopiowanie wymaga klucza id i pola id_dokumentu pozycji umowy.");
        }
        // Generated columns and id cannot take explicit values; for columns id, id_dokumentu,
        // nazwa and a GENERATED suma, names becomes id_dokumentu, nazwa.
        string[] names = columns
            .Where(column => column.Name != "id" && !column.Extra.Contains("GENERATED", StringComparison.OrdinalIgnoreCase))
            .Select(column => column.Name)
            .ToArray();
        string qualified = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier("dk_umowy_pr");
        string[] quoted = names.Select(DatabaseSession.Identifier).ToArray();
        // Each copied column becomes a SHA-256 hash of its bytes, and SQL NULL becomes the text
        // NULL, so a change in any copied column changes the row's value string.
        string fingerprint = string.Join(',', quoted.Select(name => "IFNULL(SHA2(CAST(" + name + " AS BINARY),256),'NULL')"));
        var contractRows = new RowFingerprintReader { connection = connection, transaction = transaction, ct = ct, fingerprint = fingerprint, qualified = qualified };
        List<(string RecordId, string Values)> sourceRows = await contractRows.ReadFingerprints(selected);
        if (sourceRows.Count == 0)
        {
            throw new ApiException(422, "contract_copy_empty", "Wybrana umowa nie ma pozycji do wczytania.")
            {
                IsValidation = true
            };
        }
        // The target rows are read the same way; their count is checked later against the DELETE
        // result.
        List<(string RecordId, string Values)> targetRows = await contractRows.ReadFingerprints(scope.RecordId);
        if (!PascalPermissionScope.CheckMany(6, "dk_umowy_pr", sourceRows.Select(row => row.RecordId).ToArray())
            || (targetRows.Count > 0 && !PascalPermissionScope.CheckMany(3, "dk_umowy_pr", targetRows.Select(row => row.RecordId).ToArray())))
        {
            throw new ApiException(403, "contract_copy_access", "Brak praw odczytu lub wymiany pozycji umowy.");
        }
        // RecordSetVersion hashes both contract ids, the schema, the column list and every row id
        // and value hash, so a confirmation given for one data state no longer matches once any of
        // them changes.
        NativeSourceQuestion question = NativeSourceQuestion.Read(
            [
                $"Wczytać {sourceRows.Count} pozycji z wybranej umowy? Obecne pozycje ({targetRows.Count}) zostaną zastąpione.",
                "Wczytaj pozycje umowy",
                36m
            ], callSite) with
        {
            RecordSetVersion = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                Source = selected,
                Target = scope.RecordId,
                Schema = target.Fingerprint,
                Columns = names,
                Source_Values = sourceRows.Select(row => row.Values),
                Target_Values = targetRows.Select(row => row.Values),
                Source_Records = sourceRows.Select(row => row.RecordId),
                Target_Records = targetRows.Select(row => row.RecordId)
            })))
        };
        if ((confirmation ?? throw new NativeFormConfirmation(question)).Answer(question) != 6)
        {
            return;
        }
        // A single audit id is taken before any change and shared by every delete and insert
        // record below.
        long? auditId = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, false, ct);
        string variant = LegacyChildActions.Variant(showTable, null, false);
        await using DbCommand delete = DatabaseSession.Command(connection, transaction, "DELETE FROM " + qualified + " WHERE id_dokumentu=@owner");
        BusinessDb.AddWithValue(delete.Parameters, "@owner", scope.RecordId);
        // A different count means rows were added or removed after they were fingerprinted, so the
        // exchange stops before any copy is inserted.
        if (await delete.ExecuteNonQueryAsync(ct) != targetRows.Count)
        {
            throw new ApiException(409, "contract_copy_changed", "Pozycje umowy zmieniły się. Otwórz wybór ponownie.");
        }
        foreach ((string RecordId, string Values) row in targetRows)
        {
            await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, auditId, _database.AdministrationUser, scope.BranchId, "dk_umowy_pr", row.RecordId, variant, false, true, ct, 3);
        }
        // Every copied column comes from the source row except id_dokumentu, which takes @owner;
        // for names id_dokumentu, nazwa this gives SELECT @owner,`nazwa`, which moves the copy to
        // the current contract.
        string selectList = string.Join(',', names.Zip(quoted).Select(pair => pair.First == "id_dokumentu" ? "@owner" : pair.Second));
        await using DbCommand insert = DatabaseSession.Command(connection, transaction,
            $"INSERT INTO {qualified} ({string.Join(',', quoted)}) SELECT {selectList} FROM {qualified} WHERE id=@id AND id_dokumentu=@source");
        BusinessDb.AddWithValue(insert.Parameters, "@owner", scope.RecordId);
        BusinessDb.AddWithValue(insert.Parameters, "@source", selected);
        // One command is reused for all rows; only @id changes on each pass.
        DbParameter id = BusinessDb.AddWithValue(insert.Parameters, "@id", "0");
        LegacyRestrictions restrictions = _programs?.Restrictions ?? LegacyRestrictions.ForConfiguration(configuration, license.Product);
        foreach ((string RecordId, string Values) row in sourceRows)
        {
            id.Value = row.RecordId;
            // Table limits are checked before each single insert, so every added row counts
            // against the limit.
            await LegacyTableLimits.RequireInsertAsync(connection, transaction, info.Database, "dk_umowy_pr", restrictions, license, ct, true);
            // Anything other than exactly one inserted row with a positive generated id means the
            // source row is gone or has moved.
            if (await insert.ExecuteNonQueryAsync(ct) != 1 || BusinessDb.InsertedId(insert) <= 0L)
            {
                throw new ApiException(409, "contract_copy_changed", "Pozycja źródłowa zmieniła się. Wycofano wymianę pozycji.");
            }
            await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, auditId, _database.AdministrationUser, scope.BranchId, "dk_umowy_pr", RowId(BusinessDb.InsertedId(insert)), variant, true, false, ct);
        }
        // The list refresh and the success message are added only after every row has been copied.
        SourceNamedListRefresh.Emit(context, "dk_umowy_pr");
        context.Messages.Add(new PascalMessage("success", "Wczytano pozycje z wybranej umowy.", null, null, null));
    }
}
