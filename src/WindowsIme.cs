using System;
using System.Runtime.InteropServices;

namespace GWYF.TextChat;

/// <summary>
/// Gives the game's active window back its default IME context on Windows, so composition reaches
/// the Input System; elsewhere it does nothing.
/// </summary>
internal static class WindowsIme
{
    private const uint IACE_DEFAULT = 0x10;
    [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
    [DllImport("imm32.dll")] private static extern bool ImmAssociateContextEx(IntPtr window, IntPtr context, uint flags);

    internal static void Begin()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        IntPtr window = GetActiveWindow();
        if (window != IntPtr.Zero) ImmAssociateContextEx(window, IntPtr.Zero, IACE_DEFAULT);
    }
}
