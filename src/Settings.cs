/*
 * Persists settings as indented JSON in settings.json under Store.Dir: the hotkey, the recent-item
 * limit, popup size, collapsed group names and excluded apps. Load falls back to defaults when the
 * file is missing or unreadable. Save creates the folder first.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Input;

namespace ClipPin;

/// <summary>settings.json — 단축키와 최근 항목 유지 개수</summary>
internal sealed class Settings
{
    public uint HotkeyMods { get; set; } = Native.MOD_CONTROL | Native.MOD_SHIFT;
    public uint HotkeyVk { get; set; } = 0x56; // V
    public int KeepRecent { get; set; } = 200;
    // 팝업 크기 — 사용자가 키우면 기억한다
    public double PopupWidth { get; set; } = 540;
    public double PopupHeight { get; set; } = 580;
    /// <summary>접어 둔 그룹 (그룹명) — 펼쳐 둔 그룹은 목록에 없는 상태가 기본</summary>
    public List<string> CollapsedGroups { get; set; } = new();
    public List<string> ExcludeApps { get; set; } = new();

    private static string FilePath => Path.Combine(Store.Dir, "settings.json");

    public static Settings Load()
    {
        // Any read or parse failure, or a null result, yields a fresh instance with default
        // values.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Store.Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Uses a case-insensitive exact name match, and a null app is never excluded.
    /// </summary>
    public bool IsExcluded(string? app) =>
        app != null && ExcludeApps.Any(a => string.Equals(a, app, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Modifier names always come in Win, Ctrl, Alt, Shift order, followed by the WPF Key name.
    /// Example: the defaults give Ctrl+Shift+V.
    /// </summary>
    public static string Format(uint mods, uint vk)
    {
        var parts = new List<string>();
        if ((mods & Native.MOD_WIN) != 0) parts.Add("Win");
        if ((mods & Native.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & Native.MOD_ALT) != 0) parts.Add("Alt");
        if ((mods & Native.MOD_SHIFT) != 0) parts.Add("Shift");
        parts.Add(KeyInterop.KeyFromVirtualKey((int)vk).ToString());
        return string.Join("+", parts);
    }
}
