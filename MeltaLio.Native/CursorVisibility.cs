/*
 * Hides and shows the mouse pointer. On Windows it drives the ShowCursor display counter; on Linux
 * it applies the hidden state to every registered X11 window. IsHidden is the shared state: a
 * window registered while the pointer is hidden is hidden at once. On other platforms Hide leaves
 * IsHidden false, so Show does nothing either.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MeltaLio.Native;

internal static class CursorVisibility
{
    private static readonly List<IntPtr> X11Windows = new();
    [DllImport("user32.dll", EntryPoint = "ShowCursor")]
    private static extern int ShowCursor([MarshalAs(UnmanagedType.Bool)] bool show);

    public static bool IsHidden { get; private set; }

    public static void RegisterX11Window(IntPtr window)
    {
        if (window == IntPtr.Zero || X11Windows.Contains(window)) return;
        X11Windows.Add(window);
        if (IsHidden) X11.SetCursorHidden(window, true);
    }

    public static void UnregisterX11Window(IntPtr window) => X11Windows.Remove(window);

    public static void Hide()
    {
        if (IsHidden) return;
        if (OperatingSystem.IsWindows())
        {
            IsHidden = true;
            // ShowCursor returns the new counter, and the pointer is hidden while it is negative,
            // so this calls until it drops below zero, capped at 16 calls; a counter of 1 needs
            // two calls (0, then -1).
            for (var attempt = 0; attempt < 16 && ShowCursor(false) >= 0; attempt++) { }
            return;
        }

        if (!OperatingSystem.IsLinux()) return;
        IsHidden = true;
        foreach (var window in X11Windows) X11.SetCursorHidden(window, true);
    }

    public static void Show()
    {
        if (!IsHidden) return;
        IsHidden = false;
        // Mirrors Hide, raising the counter until it is zero or above.
        if (OperatingSystem.IsWindows())
            for (var i = 0; i < 16 && ShowCursor(true) < 0; i++) { }
        else if (OperatingSystem.IsLinux())
            foreach (var window in X11Windows) X11.SetCursorHidden(window, false);
    }
}
