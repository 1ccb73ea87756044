namespace RalroRen.Desktop.Windows;

/// <summary>
/// The closing notice of a local job (a saved print, a finished closing): the message with the
/// error icon when the job failed.
/// </summary>
internal static class LocalInformationWindow
{
    internal static DialogResult Show(IWin32Window owner, string message, string title, bool failed) =>
        DesktopMessageDialog.Show(owner, message, title, question: false, error: failed);
}
