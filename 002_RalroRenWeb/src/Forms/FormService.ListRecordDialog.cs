namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Withdraws a record dialog that a list or child action opened and no longer waits for: its
    /// pending dialog entry and the form open token it handed to the client are both dropped.
    /// </summary>
    internal void RevokeListRecordDialog(string token, FormOpenCommand? command)
    {
        _virtualDialogs.Revoke(token);
        RevokeSourceOpen(command);
    }
}
