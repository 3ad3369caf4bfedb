/*
 * Owns a hidden message-only window that receives WM_CLIPBOARDUPDATE and WM_HOTKEY for a single
 * global hotkey, and raises ClipboardChanged or HotKeyPressed on the thread that created it.
 */
using System.Windows.Interop;

namespace ClipPin;

internal sealed class MessageWindow : IDisposable
{
    private readonly HwndSource src;

    public event Action ClipboardChanged;
    public event Action HotKeyPressed;

    public MessageWindow()
    {
        // HWND_MESSAGE parent: message-only window, no taskbar button
        src = new HwndSource(new HwndSourceParameters("ClipPinMsg")
        {
            ParentWindow = new IntPtr(-3),
        });
        src.AddHook(Proc);
        Native.AddClipboardFormatListener(src.Handle);
    }

    public void Dispose()
    {
        Native.RemoveClipboardFormatListener(src.Handle);
        Native.UnregisterHotKey(src.Handle, 1);
        src.Dispose();
    }

    public bool RegisterHotKey(uint modifiers, uint vk)
    {
        Native.UnregisterHotKey(src.Handle, 1);
        // Id 1 is the window's only hotkey slot, so each call replaces the previous binding.
        return Native.RegisterHotKey(src.Handle, 1, modifiers | 0x4000, vk);  // MOD_NOREPEAT
    }

    private nint Proc(nint h, int msg, nint w, nint l, ref bool handled)
    {
        if (msg == Native.WM_CLIPBOARDUPDATE) ClipboardChanged?.Invoke();
        else if (msg == Native.WM_HOTKEY) HotKeyPressed?.Invoke();
        // handled stays false, so WPF's default handling still sees every message.
        return 0;
    }
}
