/*
 * Runs one tray-resident instance that records clipboard changes and shows a popup on a global
 * hotkey. OnStartup loads one Settings object and shares it with the store, watcher, popup and
 * settings dialog. It then routes the hidden message window's clipboard events to the watcher and
 * its hotkey events to the popup. OpenSettings re-registers a changed hotkey, saves the settings
 * and refreshes the tray tooltip, and OnExit releases the tray icon, message window and mutex.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;

namespace ClipPin;

public partial class App : Application
{
    private Mutex single;
    private MessageWindow msg;
    private TaskbarIcon tray;
    private SettingsWindow settingsWin;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The first process owns the named mutex. A later launch sees first as false and exits at
        // once, leaving tray and msg null, which is why OnExit uses null checks.
        single = new Mutex(true, "ClipPin.SingleInstance", out bool first);
        if (!first) { Shutdown(); return; }

        var settings = Settings.Load();
        var store = new Store(settings);
        var watcher = new ClipboardWatcher(store, settings);
        var popup = new PopupWindow(store, watcher, settings);

        msg = new MessageWindow();
        msg.ClipboardChanged += watcher.OnChanged;
        msg.HotKeyPressed += popup.Toggle;

        popup.SettingsRequested += () => OpenSettings(settings);

        // A failed registration only shows a warning, and the tray icon can still open the popup.
        if (!msg.RegisterHotKey(settings.HotkeyMods, settings.HotkeyVk))
            MessageBox.Show($"{Settings.Format(settings.HotkeyMods, settings.HotkeyVk)} 핫키를 등록하지 못했습니다. " +
                $"다른 프로그램이 사용 중입니다.\n트레이 아이콘 클릭이나 설정에서 다른 단축키를 지정하세요.", "ClipPin");

        tray = CreateTray(settings, watcher, popup);

        if (e.Args.Contains("--show")) popup.Toggle();
        // The settings dialog is queued on the dispatcher, so its modal loop starts after
        // OnStartup has returned.
        if (e.Args.Contains("--settings"))
            Dispatcher.BeginInvoke(() => OpenSettings(settings));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        tray?.Dispose();
        msg?.Dispose();
        single?.Dispose();
        base.OnExit(e);
    }

    private TaskbarIcon CreateTray(Settings settings, ClipboardWatcher watcher, PopupWindow popup)
    {
        var pause = new MenuItem { Header = "일시정지", IsCheckable = true };
        pause.Click += (_, _) => watcher.Paused = pause.IsChecked;

        var open = new MenuItem { Header = "열기" };
        open.Click += (_, _) => popup.Toggle();

        var settingsItem = new MenuItem { Header = "설정" };
        settingsItem.Click += (_, _) => OpenSettings(settings);

        var quit = new MenuItem { Header = "종료" };
        quit.Click += (_, _) => Shutdown();

        var icon = new TaskbarIcon
        {
            Icon = new System.Drawing.Icon(
                System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/app.ico")).Stream,
                new System.Drawing.Size(32, 32)),
            ToolTipText = $"ClipPin ({Settings.Format(settings.HotkeyMods, settings.HotkeyVk)})",
            ContextMenu = new ContextMenu
            {
                Items = { open, pause, settingsItem, new Separator(), quit },
            },
            NoLeftClickDelay = true,
        };
        icon.TrayLeftMouseUp += (_, _) => popup.Toggle();
        icon.ForceCreate(enablesEfficiencyMode: true);
        return icon;
    }

    private void OpenSettings(Settings settings)
    {
        // ShowDialog runs a nested message loop, so tray clicks can call back in here while the
        // dialog is open. This field makes those calls bring the open dialog forward instead of
        // opening another one.
        if (settingsWin != null) { settingsWin.Activate(); return; }

        uint oldMods = settings.HotkeyMods, oldVk = settings.HotkeyVk;
        settingsWin = new SettingsWindow(settings);
        bool? ok = settingsWin.ShowDialog();
        settingsWin = null;
        if (ok != true) return;

        // hotkey changed?
        if (oldMods != settings.HotkeyMods || oldVk != settings.HotkeyVk)
        {
            // RegisterHotKey drops the current binding first, so after a failure no hotkey is
            // active. The old keys are then restored both in the settings and on the window.
            if (!msg.RegisterHotKey(settings.HotkeyMods, settings.HotkeyVk))
            {
                MessageBox.Show(Settings.Format(settings.HotkeyMods, settings.HotkeyVk) + " 는 다른 프로그램이 사용 중입니다. 이전 단축키를 유지합니다.", "ClipPin");
                settings.HotkeyMods = oldMods;
                settings.HotkeyVk = oldVk;
                msg.RegisterHotKey(oldMods, oldVk);
            }
        }
        // Settings are saved whenever the dialog returns true, even if the hotkey did not change.
        settings.Save();
        tray.ToolTipText = $"ClipPin ({Settings.Format(settings.HotkeyMods, settings.HotkeyVk)})";
    }
}
