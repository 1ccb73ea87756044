using System.Runtime.InteropServices;

namespace RalroRen.Desktop;

internal static class DesktopNativeMethods
{
    /// <summary>SW_RESTORE: shows a minimised or maximised window at its normal size.</summary>
    internal const int SwRestore = 9;

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ShowWindow(nint window, int command);
}

internal static class DesktopPlatform
{
    /// <summary>Returns whether the window was visible before.</summary>
    internal static bool ShowWindowNative(nint window, int command) => DesktopNativeMethods.ShowWindow(window, command);
}

/// <summary>
/// Windows gives the foreground only to the process the user last worked in. A window of this
/// process that is shown and activated for a moment takes the foreground, and hands it to the main
/// window before it closes.
/// </summary>
internal static class TransientFocusWindow
{
    internal static void ActivateMain(Form main)
    {
        using var transient = new Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(1, 1),
            TopMost = true
        };
        transient.Show();
        transient.Activate();
        main.Activate();
        main.BringToFront();
        transient.Close();
    }
}
