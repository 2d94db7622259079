/*
 * Reads the pointer's position and left-button state relative to a native X window, and hides or
 * restores the cursor over that window, through a few Xlib calls. Both public methods share one
 * display connection that is opened on first use and cached; while opening fails, each call tries
 * again and returns early. The invisible cursor is built once and reused for every later hide
 * request.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using MeltaLio.Core;
using LibVLCSharp.Shared;

namespace MeltaLio.Native;

internal static class X11
{
    private const string Library = "libX11.so.6";
    /// <summary>
    /// Bit 8 of the Xlib pointer state mask marks the first mouse button as held.
    /// </summary>
    private const uint Button1Mask = 1u << 8;

    /// <summary>
    /// Field order and sizes mirror Xlib's XColor so it can be passed by reference to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XColor
    {
        public nuint Pixel;
        public ushort Red;
        public ushort Green;
        public ushort Blue;
        public byte Flags;
        public byte Pad;
    }
    private static nint _display;
    private static nint _blankCursor;

    [DllImport(Library)] private static extern nint XOpenDisplay(nint name);
    [DllImport(Library)] private static extern int XQueryPointer(nint display, nint window, out nint root, out nint child, out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);
    [DllImport(Library)] private static extern int XGetGeometry(nint display, nint drawable, out nint root, out int x, out int y, out uint width, out uint height, out uint border, out uint depth);
    [DllImport(Library)] private static extern nint XCreateBitmapFromData(nint display, nint drawable, byte[] data, uint width, uint height);
    [DllImport(Library)] private static extern nint XCreatePixmapCursor(nint display, nint source, nint mask, ref XColor foreground, ref XColor background, uint x, uint y);
    [DllImport(Library)] private static extern int XFreePixmap(nint display, nint pixmap);
    [DllImport(Library)] private static extern int XDefineCursor(nint display, nint window, nint cursor);
    [DllImport(Library)] private static extern int XUndefineCursor(nint display, nint window);
    [DllImport(Library)] private static extern int XFlush(nint display);

    /// <summary>
    /// A zero name opens the default display; a zero result is not cached, so the next access
    /// retries.
    /// </summary>
    private static nint Display
        => _display == nint.Zero ? _display = XOpenDisplay(nint.Zero) : _display;

    public static bool TryQueryPointer(nint window, out int x, out int y, out bool inside, out bool leftButtonDown)
    {
        // Outputs are reset first so every failure path leaves zeros and false.
        x = y = 0;
        inside = leftButtonDown = false;
        var display = Display;
        if (display == nint.Zero || window == nint.Zero) return false;
        // Coordinates are window-relative and may be negative or past the size when the pointer is
        // outside.
        if (XQueryPointer(display, window, out _, out _, out _, out _, out x, out y, out var mask) == 0) return false;
        if (XGetGeometry(display, window, out _, out _, out _, out var width, out var height, out _, out _) == 0) return false;
        // With width 800, x = 799 counts as inside and x = 800 as outside.
        inside = x >= 0 && y >= 0 && x < width && y < height;
        leftButtonDown = (mask & Button1Mask) != 0;
        return true;
    }

    public static void SetCursorHidden(nint window, bool hidden)
    {
        var display = Display;
        if (display == nint.Zero || window == nint.Zero) return;
        if (hidden)
        {
            if (_blankCursor == nint.Zero)
            {
                // One zero byte gives a 1x1 bitmap with its bit clear; used as both source and
                // mask, it draws no pixel, so the colors do not matter.
                var data = new byte[1];
                var bitmap = XCreateBitmapFromData(display, window, data, 1, 1);
                XColor color = default;
                _blankCursor = XCreatePixmapCursor(display, bitmap, bitmap, ref color, ref color, 0, 0);
                // Xlib lets the pixmap be freed once the cursor has been created from it.
                XFreePixmap(display, bitmap);
            }
            XDefineCursor(display, window, _blankCursor);
        }
        else
        {
            // Without its own cursor, the window shows its parent's cursor again.
            XUndefineCursor(display, window);
        }
        // Flushes so the cursor change is sent at once rather than left in Xlib's output buffer.
        XFlush(display);
    }
}
