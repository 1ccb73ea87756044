using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Checks the record that a list script asks the client to open once the script has written,
    /// inside the script's transaction. The arguments are those of OpenForm/OpenModal: table,
    /// variant and record id ("0" or empty for a new record). The form must resolve and be allowed
    /// by the program, the caller's account must be able to add or edit the record and reach it,
    /// and an existing record must still be stored.
    /// </summary>
    internal async Task RequireListRecordTargetAsync(FormSessionScope caller, IReadOnlyList<string> arguments,
        DbConnection c, DbTransaction? tx, ConnectionInfo info, LicenseStatus license,
        PascalExecutionContext context, CancellationToken ct)
    {
        string table = arguments.Count > 0 ? arguments[0] : "";
        string variant = arguments.Count > 1 && arguments[1].Length > 0 ? arguments[1] : "default";
        string id = arguments.Count > 2 && arguments[2].Length > 0 ? arguments[2] : "0";
        XmlForm form = _catalog.ResolveTableForm(table, variant, caller.Module)
            ?? throw new ApiException(422, "list_dialog_target", "Nieobsługiwane źródłowe okno listy.");
        if (id != "0" && !SourceListRow.ValidPhysical(id))
            throw new ApiException(422, "list_dialog_target", "Nieobsługiwane źródłowe okno listy.");
        RequireProgramAccess(form, license);
        // A new record needs the add permission (1) on the table, an existing one the edit
        // permission (2) on that record.
        if (!PascalPermissionScope.Check(context, id == "0" ? 1 : 2, form.Table, id)) throw ReadOnlyFormFailure();
        await _database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, id, null, ct);
        if (id != "0" && await ReadRecord(c, tx!, info.Database, form.Table, id, false, ct) is null)
            throw new ApiException(404, "list_dialog_record", "Otwierany rekord nie istnieje.");
    }
}
