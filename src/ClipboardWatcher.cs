/*
 * Turns clipboard change notifications into stored history items. OnChanged skips the change when
 * paused, when it was caused by the app itself, when the content is flagged for exclusion, or when
 * the source process is excluded. Read then stores text, or else an image saved as a PNG file
 * named by its SHA-1 hash.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ClipPin;

internal sealed class ClipboardWatcher
{
    private const int MaxImageBytes = 20 * 1024 * 1024;
    private const int MaxTextChars = 1_000_000;

    private readonly Store store;
    private readonly Settings settings;
    private static readonly uint ExcludeFormat = Native.RegisterClipboardFormat(
        "ExcludeClipboardContentFromMonitorProcessing");

    public bool Paused;
    /// <summary>
    /// Paster sets this after it writes to the clipboard, so that write is not recorded again.
    /// </summary>
    public uint IgnoreUpTo;   // ignore changes up to this clipboard sequence number

    public ClipboardWatcher(Store store, Settings settings)
    {
        this.store = store;
        this.settings = settings;
    }

    public async void OnChanged()
    {
        if (Paused) return;
        if (Native.GetClipboardSequenceNumber() <= IgnoreUpTo) return;
        if (Native.IsClipboardFormatAvailable(ExcludeFormat)) return;

        var source = Owner();
        if (settings.IsExcluded(source)) return;

        // Another process can briefly lock the clipboard. Up to five reads are tried 60 ms apart,
        // and after the fifth failure the change is dropped.
        for (int i = 0; i < 5; i++)
        {
            try { Read(source); return; }
            catch (ExternalException) { await Task.Delay(60); }
        }
    }

    private void Read(string source)
    {
        // Text is checked first, so content offered as both text and image is stored as text only.
        if (Clipboard.ContainsText())
        {
            var t = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(t) || t.Length > MaxTextChars) return;
            // The "t" prefix makes the hashed bytes for a text differ from the same bytes hashed
            // as an image.
            store.Add("text", t, null, Hash("t" + t), source);
            return;
        }

        if (Clipboard.ContainsImage())
        {
            var img = Clipboard.GetImage();
            if (img == null) return;
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            using var ms = new MemoryStream();
            enc.Save(ms);
            var bytes = ms.ToArray();
            if (bytes.Length > MaxImageBytes) return;
            var h = Hash(bytes);
            // Files are named by content hash, so an identical image reuses the existing file
            // instead of writing it again.
            var path = Path.Combine(Store.ImageDir, h + ".png");
            if (!File.Exists(path))
                File.WriteAllBytes(path, bytes);
            store.Add("image", null, path, h, source);
        }
    }

    private static string Hash(string s) => Hash(Encoding.UTF8.GetBytes(s));

    private static string Hash(byte[] b) => Convert.ToHexString(SHA1.HashData(b));

    private static string Owner()
    {
        try
        {
            Native.GetWindowThreadProcessId(Native.GetClipboardOwner(), out var pid);
            return pid == 0 ? null : Process.GetProcessById((int)pid).ProcessName;
        }
        catch { return null; }
    }
}
