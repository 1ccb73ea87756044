using System.Data.Common;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

// Another version's settlement read (FinalCorrectionAdvanceGroup, ReadAdvanceCorrectionGroupAsync and
// RequireFinalCorrectionGroupMembersDeclaredAsync exist nowhere); kept out of the build. This version
// reads the settlement with FormService.FinalCorrectionSettlement GetFinalCorrectionSettlementAsync.
public sealed partial class FormService
{
    private static async Task<FinalCorrectionSettlement> ReadFinalCorrectionSettlementAsync(
        string basisId, DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        CancellationToken ct, bool validateMembership = false)
    {
        var balance = await ReadFinalCorrectionBalanceAsync(basisId, connection, transaction, info, ct);
        var document = await ReadRecord(connection, transaction, info.Database, "dk_faktury", basisId, forUpdate: true, ct)
            ?? throw new ApiException(422, "invoice_final_correction_source", $"Nie znaleziono faktury końcowej ID {basisId}.") { IsValidation = true };
        FinalCorrectionAdvanceGroup group;
        // Any 422 from reading the group is raised again under the advance-scope code, keeping
        // status, details, code and flags.
        try { group = await ReadAdvanceCorrectionGroupAsync(connection, transaction, info.Database, document, ct); }
        catch (ApiException ex) when (ex.Status == 422)
        {
            throw new ApiException(ex.Status, "invoice_final_correction_advance_scope", ex.GraphError, ex.Details,
                "Nie naliczono ponownie salda i nie przypisano korekty do tych zaliczek. Popraw dokumenty źródłowe zaliczki i zapisz korektę ponownie.", ex.Action)
            { Code = ex.Code, IsValidation = ex.IsValidation, GraphError = ex.GraphError };
        }
        var settlement = new FinalCorrectionSettlement(balance, group);
        if (validateMembership)
            await RequireFinalCorrectionGroupMembersDeclaredAsync(settlement, connection, transaction, info, ct);
        return settlement;
    }
}
