using System.Runtime.InteropServices;

namespace RalroRen.Desktop;

/// <summary>
/// Windows dictation (voice typing), which Windows opens for the focused text field on Windows + H.
/// </summary>
internal static class WindowsVoiceTyping
{
    private const uint KeyboardInput = 1;
    private const uint KeyUp = 0x0002;
    private const ushort WindowsKey = 0x5B;
    private const ushort HKey = 0x48;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardData
    {
        internal ushort Key;
        internal ushort Scan;
        internal uint Flags;
        internal uint Time;
        internal nint Extra;
    }

    /// <summary>The INPUT union is as large as its mouse member, so the keyboard data is padded to it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        internal uint Type;
        internal KeyboardData Keyboard;
        internal long Padding;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>Whether the window, or the top window it belongs to, is the one the user works in.</summary>
    internal static bool IsForeground(nint window)
    {
        var foreground = GetForegroundWindow();
        // GA_ROOT = 2.
        return foreground != 0 && (foreground == window || GetAncestor(window, 2) == foreground);
    }

    /// <summary>Presses Windows + H; false when Windows refused the keys.</summary>
    internal static bool Start()
    {
        Input[] keys =
        [
            Key(WindowsKey, 0), Key(HKey, 0), Key(HKey, KeyUp), Key(WindowsKey, KeyUp)
        ];
        return SendInput((uint)keys.Length, keys, Marshal.SizeOf<Input>()) == keys.Length;
    }

    private static Input Key(ushort key, uint flags) =>
        new() { Type = KeyboardInput, Keyboard = new KeyboardData { Key = key, Flags = flags } };
}
