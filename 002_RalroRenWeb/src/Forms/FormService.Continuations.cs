namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Ends every continuation of the previous session when it closes: opening dialogs still
    /// waiting for an answer are cancelled, and pending dialogs, child reads and selections are
    /// dropped, so nothing of them can be answered in the next session.
    /// </summary>
    public void CancelAllContinuations()
    {
        _openingDialogs.Clear();
        _virtualDialogs.Clear();
        _childReadPending.Clear();
        _childRecordDialogs.Clear();
        _childSourcePending.Clear();
        _childTrainingPending.Clear();
        _sourceDraftChildren.Clear();
        _hintSelections.Clear();
        _productSelections.Clear();
        _menuSelections.Clear();
    }
}
