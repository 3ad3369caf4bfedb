/*
 * Puts a stored item back on the clipboard, then focuses the target window and sends Ctrl+V.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ClipPin;

internal static class Paster
{
    public static async Task Paste(ClipItem it, nint target, ClipboardWatcher watcher)
    {
        for (int i = 0; ; i++)
        {
            // The filter lets attempts i = 0 to 4 retry after 50 ms; a failure on the sixth
            // attempt, i = 5, propagates to the caller.
            try
            {
                if (it.Kind == "text") Clipboard.SetText(it.Text);
                else Clipboard.SetImage(Load(it.ImagePath));
                break;
            }
            catch (ExternalException) when (i < 5) { await Task.Delay(50); }
        }

        // Taking the sequence number after the write makes the watcher skip this self-made change.
        watcher.IgnoreUpTo = Native.GetClipboardSequenceNumber();
        await Task.Delay(60);
        if (target != 0) Native.SetForegroundWindow(target);
        await Task.Delay(60);
        Native.SendCtrlV();
    }

    private static BitmapImage Load(string path)
    {
        var b = new BitmapImage();
        b.BeginInit();
        // OnLoad reads the whole file during EndInit, and Freeze then makes the bitmap read-only.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.UriSource = new Uri(path);
        b.EndInit();
        b.Freeze();
        return b;
    }
}
