/*
 * Checks that Settings.Load falls back to defaults when settings.json in Store.Dir is missing or
 * cannot be parsed, and that values written by Save come back through Load. It also checks the
 * app-exclusion test: it matches names regardless of case, and it rejects null.
 */
using System.IO;
using Xunit;

namespace ClipPin.Tests;

public class SettingsTests
{
    private static readonly string FilePath = Path.Combine(Store.Dir, "settings.json");

    [Fact]
    public void LoadFallsBackToDefaultsOnAMissingOrBrokenFileAndKeepsWhatWasSaved()
    {
        File.Delete(FilePath);
        Assert.Equal(200, Settings.Load().KeepRecent);

        File.WriteAllText(FilePath, "{ not json");
        var broken = Settings.Load();
        // Unparsable JSON gives the same defaults as a missing file, so both the hotkey fields and
        // KeepRecent come back at their default values.
        Assert.Equal((6u, 0x56u, 200), (broken.HotkeyMods, broken.HotkeyVk, broken.KeepRecent));

        new Settings
        {
            HotkeyMods = 9, HotkeyVk = 0x43, KeepRecent = 50, PopupWidth = 600, PopupHeight = 400,
            CollapsedGroups = { "📌 work" }, ExcludeApps = { "KeePass" },
        }.Save();
        var loaded = Settings.Load();
        Assert.Equal((9u, 0x43u, 50, 600d, 400d), (loaded.HotkeyMods, loaded.HotkeyVk, loaded.KeepRecent, loaded.PopupWidth, loaded.PopupHeight));
        Assert.Equal(new[] { "📌 work" }, loaded.CollapsedGroups);
        Assert.Equal(new[] { "KeePass" }, loaded.ExcludeApps);
    }

    [Fact]
    public void IsExcludedIgnoresCase()
    {
        var settings = new Settings { ExcludeApps = { "KeePass" } };

        Assert.True(settings.IsExcluded("keepass"));
        Assert.False(settings.IsExcluded("notepad"));
        Assert.False(settings.IsExcluded(null));
    }
}
