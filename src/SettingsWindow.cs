/*
 * Dialog that edits a Settings object. The constructor copies the hotkey, keep count, excluded
 * apps and startup flag into the controls. The key handler records a new modifier-plus-key
 * combination in private fields. Save checks the keep count, then writes everything back and
 * closes with a true result. Until Save succeeds, the Settings object is left untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClipPin;

public partial class SettingsWindow : Window
{
    private readonly Settings settings;
    /// <summary>
    /// Pending hotkey modifier flags and virtual-key code, which are copied into settings only by
    /// OnSave.
    /// </summary>
    private uint mods, vk;

    internal SettingsWindow(Settings settings)
    {
        InitializeComponent();
        this.settings = settings;
        (mods, vk) = (settings.HotkeyMods, settings.HotkeyVk);
        HotkeyBox.Text = Settings.Format(mods, vk);
        KeepBox.Text = settings.KeepRecent.ToString();
        ExcludeBox.Text = string.Join(", ", settings.ExcludeApps);
        StartupCheck.IsChecked = Startup.Enabled;
    }

    private void OnHotkeyKey(object s, KeyEventArgs e)
    {
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var k = e.Key == Key.System ? e.SystemKey : e.Key;
        // A press of a modifier key alone is ignored, so the box keeps waiting for the main key of
        // the combination.
        if (k is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.None or Key.System) return;
        var mod = Keyboard.Modifiers;
        uint m = 0;
        if (mod.HasFlag(ModifierKeys.Control)) m |= Native.MOD_CONTROL;
        if (mod.HasFlag(ModifierKeys.Alt)) m |= Native.MOD_ALT;
        if (mod.HasFlag(ModifierKeys.Shift)) m |= Native.MOD_SHIFT;
        if (mod.HasFlag(ModifierKeys.Windows)) m |= Native.MOD_WIN;
        if (m == 0) return; // 수식키 없는 단독키는 받지 않는다
        mods = m;
        // Converts the WPF Key to the Win32 virtual-key code stored alongside the MOD_ flags.
        vk = (uint)KeyInterop.VirtualKeyFromKey(k);
        HotkeyBox.Text = Settings.Format(mods, vk);
    }

    private void OnSave(object s, RoutedEventArgs e)
    {
        // Text that is not a number, or is below 10, stops the save before any setting changes.
        if (!int.TryParse(KeepBox.Text, out var keep) || keep < 10)
        {
            MessageBox.Show("보관 개수는 10 이상의 숫자여야 합니다.", "ClipPin");
            return;
        }
        (settings.HotkeyMods, settings.HotkeyVk, settings.KeepRecent) = (mods, vk, keep);
        // For example, "chrome.exe, , Notepad" becomes ["chrome", "Notepad"]: empty entries drop
        // out, entries are trimmed, and ".exe" is removed in any letter case.
        settings.ExcludeApps = ExcludeBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a[..^4] : a)
            .ToList();
        Startup.Enabled = StartupCheck.IsChecked == true;
        DialogResult = true;
    }
}
