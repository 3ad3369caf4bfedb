/*
 * Declares the user32 calls used for clipboard listening, hotkeys, focus and input, plus two
 * helpers. WorkAreaAt finds the usable screen area at a point, and SendCtrlV synthesizes a paste
 * keystroke.
 */
using System.Runtime.InteropServices;

namespace ClipPin;

internal static class Native
{
    public const int WM_CLIPBOARDUPDATE = 0x031D;
    public const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Modifier flags combine with bitwise OR; for example, Ctrl+Shift is 0x0002 | 0x0004 = 0x0006.
    /// </summary>
    public const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008;

    [DllImport("user32")] public static extern bool AddClipboardFormatListener(nint h);
    [DllImport("user32")] public static extern bool RemoveClipboardFormatListener(nint h);
    [DllImport("user32")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32")] public static extern nint GetClipboardOwner();
    [DllImport("user32", CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string f);
    [DllImport("user32")] public static extern bool IsClipboardFormatAvailable(uint f);
    [DllImport("user32")] public static extern bool RegisterHotKey(nint h, int id, uint mod, uint vk);
    [DllImport("user32")] public static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32")] public static extern nint GetForegroundWindow();
    [DllImport("user32")] public static extern bool SetForegroundWindow(nint h);
    [DllImport("user32")] public static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32")] public static extern bool GetCursorPos(out POINT p);

    public struct RECT { public int Left, Top, Right, Bottom; }
    public struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
    [DllImport("user32")] private static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32")] private static extern bool GetMonitorInfo(nint m, ref MONITORINFO mi);
    /// <summary>
    /// Flag 2 picks the monitor nearest the point, so a point off every screen still gets a
    /// monitor. rcWork excludes the taskbar.
    /// </summary>
    public static RECT WorkAreaAt(POINT p)
    {
        // GetMonitorInfo requires cbSize to be set to the struct size before the call.
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(MonitorFromPoint(p, 2), ref mi);
        return mi.rcWork;
    }

    [DllImport("user32")] private static extern uint SendInput(uint n, INPUT[] i, int size);
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy; public uint mouseData, dwFlags, time; public nint extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan; public uint dwFlags, time; public nint extra;
    }

    /// <summary>
    /// Type 1 marks keyboard input, and dwFlags 2 means key-up while 0 means key-down.
    /// </summary>
    private static INPUT Key(ushort vk, bool up) => new()
    {
        type = 1,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = (uint)(up ? 2 : 0) } },
    };

    public static void SendCtrlV()
    {
        // Virtual keys 17 and 86 are Ctrl and V. They are sent as Ctrl down, V down, V up, Ctrl up
        // in one SendInput batch, so other input cannot interleave.
        var i = new[] { Key(17, false), Key(86, false), Key(86, true), Key(17, true) };
        SendInput((uint)i.Length, i, Marshal.SizeOf<INPUT>());
    }
}
