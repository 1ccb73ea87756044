using System.Runtime.InteropServices;

namespace RalroRen.Desktop;

/// <summary>
/// The Windows calls of the shell's own windows.
/// </summary>
internal static class NativeMethods
{
    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE.</summary>
    private const int DarkModeAttribute = 20;

    /// <summary>
    /// Lets the given process, or every process for -1, bring its window to the foreground.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// A dark caption to match the window; Windows versions without the attribute keep the light
    /// one, so the result is not checked.
    /// </summary>
    internal static void UseDarkTitleBar(nint window)
    {
        var enabled = 1;
        DwmSetWindowAttribute(window, DarkModeAttribute, ref enabled, sizeof(int));
    }
}
