/*
 * Shows a clipboard-history popup with a grouped pinned list and a recent list, and pastes the
 * chosen item into the window that was in front before the popup opened. Toggle records that
 * foreground window, restores the saved size, reloads the lists and places the popup near the
 * cursor. Hiding writes the size back to settings. Reload rebuilds both collections from the
 * search text and selects only among visible items, so items in collapsed groups are skipped. Pin,
 * group, delete and move actions write to the store and then call Reload.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ClipPin;

public partial class PopupWindow : Window
{
    private readonly Store store;
    private readonly ClipboardWatcher watcher;
    private readonly Settings settings;
    private readonly System.Collections.ObjectModel.ObservableCollection<ClipItem> pinnedItems = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<ClipItem> recentItems = new();
    /// <summary>
    /// Handle of the last foreground window that belongs to another process; pasting goes there. It
    /// stays 0 until RememberTarget sees such a window.
    /// </summary>
    private nint target;
    /// <summary>
    /// True when the last Reload had non-empty search text. It is used to rebuild grouping only
    /// when search mode changes, and to ignore collapsed groups during a search.
    /// </summary>
    private bool searching;

    public event System.Action? SettingsRequested;

    /// <summary>
    /// The pinned selection wins. The selection handlers clear the other list whenever one list
    /// gets a selection, so normally only one is set.
    /// </summary>
    private ClipItem? Current => PinnedList.SelectedItem as ClipItem ?? RecentList.SelectedItem as ClipItem;

    internal PopupWindow(Store store, ClipboardWatcher watcher, Settings settings)
    {
        InitializeComponent();
        this.store = store;
        this.watcher = watcher;
        this.settings = settings;
        // ToString(3) gives major.minor.build, and the text falls back to 1.0.0 when the entry
        // assembly or its version is missing.
        VersionText.Text = "v" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0");
        PinnedList.ItemsSource = pinnedItems;
        RecentList.ItemsSource = recentItems;
        // Groups pinned items by ClipItem.Group through the default view. VisibleItems enumerates
        // the same view, so its order matches the screen.
        CollectionViewSource.GetDefaultView(pinnedItems).GroupDescriptions.Add(new PropertyGroupDescription(nameof(ClipItem.Group)));
        // 숨길 때 팝업 폭·높이를 기억한다
        IsVisibleChanged += (_, e) => { if (e.NewValue is false) SaveSize(); };
    }

    /// <summary>
    /// Handles three cases. Visible and active: the popup hides. Visible but behind another window:
    /// it re-targets and comes forward without reloading. Hidden: it re-targets, resets size and
    /// search, reloads with the first recent item selected, then shows.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible)
        {
            if (IsActive)
            {
                Hide();
            }
            else
            {
                RememberTarget();
                Activate();
                Search.Focus();
            }
            return;
        }
        RememberTarget();
        // The saved size is floored at the window minimums, so a small stored value cannot shrink
        // the popup below them.
        Width = Math.Max(MinWidth, settings.PopupWidth);
        Height = Math.Max(MinHeight, settings.PopupHeight);
        Search.Text = "";
        Reload(pick: Pick.FirstRecent);
        PlaceNearCursor();
        Show();
        Activate();
        Search.Focus();
    }

    /// <summary>
    /// The cursor and work area are in device pixels, so the size is scaled up by DPI, clamped,
    /// then scaled back to WPF units. Example: at 150% a 540-wide popup is 810 px, and with the
    /// cursor at x=100 and the area starting at 0, left = clamp(-305, 0, …) = 0. Math.Max keeps the
    /// upper bound valid when the popup is wider than the area.
    /// </summary>
    private void PlaceNearCursor()
    {
        Native.GetCursorPos(out var p);
        var area = Native.WorkAreaAt(p);
        var dpi = VisualTreeHelper.GetDpi(this);
        double w = Width * dpi.DpiScaleX, h = Height * dpi.DpiScaleY;
        double left = Math.Clamp(p.X - w / 2, area.Left, Math.Max(area.Left, area.Right - w));
        double top = Math.Clamp(p.Y - 20, area.Top, Math.Max(area.Top, area.Bottom - h));
        Left = left / dpi.DpiScaleX;
        Top = top / dpi.DpiScaleY;
    }

    /// <summary>
    /// Skips writing when both sizes are within 1 unit of the stored values, so hiding without
    /// resizing leaves settings.json alone.
    /// </summary>
    private void SaveSize()
    {
        if (Math.Abs(ActualWidth - settings.PopupWidth) < 1 && Math.Abs(ActualHeight - settings.PopupHeight) < 1) return;
        settings.PopupWidth = ActualWidth;
        settings.PopupHeight = ActualHeight;
        settings.Save();
    }

    /// <summary>
    /// The pinned list may take up to 60% of the card height, but never less than 110.
    /// </summary>
    private void OnCardSizeChanged(object s, SizeChangedEventArgs e) =>
        PinnedList.MaxHeight = Math.Max(110, Card.ActualHeight * 0.6);

    /// <summary>
    /// Ignores a zero handle and this process's own windows, so target keeps the last outside
    /// window.
    /// </summary>
    private void RememberTarget()
    {
        nint hwnd = Native.GetForegroundWindow();
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        if (hwnd != 0 && pid != Environment.ProcessId) target = hwnd;
    }

    /// <summary>
    /// While the popup stays visible, re-reads the foreground window when focus leaves, so target
    /// follows it.
    /// </summary>
    private void OnDeactivated(object? s, EventArgs e)
    {
        if (IsVisible) RememberTarget();
    }

    private void OnDrag(object s, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
    private void OnCloseClick(object s, RoutedEventArgs e) => Hide();

    /// <summary>
    /// Selection rules for Reload when no kept id applies. FirstRecent prefers the newest unpinned
    /// item, FirstVisible takes the top of the screen, and Keep stays at the previous position.
    /// </summary>
    private enum Pick { Keep, FirstRecent, FirstVisible }

    // ── 목록 채우기 ──

    private void Reload(long? keepId = null, Pick pick = Pick.Keep)
    {
        // The position is captured before the collections are cleared, because clearing drops the
        // selection. It is -1 when nothing was selected.
        int prevIndex = VisibleItems().ToList().FindIndex(i => i.Id == Current?.Id);
        pinnedItems.Clear();
        recentItems.Clear();
        // store.List applies the search text. Each item goes to the list matching its Pinned flag,
        // keeping the store's order.
        foreach (var it in store.List(Search.Text))
            (it.Pinned ? pinnedItems : recentItems).Add(it);

        bool nowSearching = Search.Text.Length > 0;
        if (nowSearching != searching)          // 검색 여부가 바뀔 때만 그룹화 재구성
        {
            searching = nowSearching;
            // Resetting ItemsSource makes the list re-create its group Expanders. Their Loaded
            // handler then applies the collapsed state for the new mode.
            PinnedList.ItemsSource = null;
            PinnedList.ItemsSource = pinnedItems;
        }
        Summary.Text = searching
            ? $"검색 결과 {pinnedItems.Count + recentItems.Count}개"
            : $"고정 {pinnedItems.Count}개 · 최근 {recentItems.Count}개";

        PinnedArea.Visibility = pinnedItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RecentHeader.Visibility = recentItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = pinnedItems.Count + recentItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 보이는 항목(그룹이 접힌 상태)에서만 고른다 — 안 보이는 항목이 선택될 수 없어야 한다
        var visible = VisibleItems().ToList();
        ClipItem? next;
        // Checks in order: the kept id if still visible, then the pick mode, then the old index
        // clamped to the new length. Example: deleting the last of 5 visible items leaves
        // prevIndex 4 and count 4, so index 3 is selected.
        if (keepId is { } id && visible.FirstOrDefault(i => i.Id == id) is { } same) next = same;
        else if (pick == Pick.FirstRecent) next = recentItems.FirstOrDefault() ?? visible.FirstOrDefault();
        else if (pick == Pick.FirstVisible || prevIndex < 0) next = visible.FirstOrDefault();
        else next = visible.Count > 0 ? visible[Math.Min(prevIndex, visible.Count - 1)] : null;
        Select(next);
        UpdateRailButtons();
    }

    private void OnSearch(object s, TextChangedEventArgs e)
    {
        // IsLoaded skips text changes made before the window loads. Each edit reselects the top
        // visible match.
        if (IsLoaded) Reload(pick: Pick.FirstVisible);
    }

    /// <summary>검색 중에는 모든 그룹이 펼쳐져 보이므로 접힘 설정을 적용하지 않는다.</summary>
    private bool IsCollapsed(string group) => !searching && settings.CollapsedGroups.Contains(group);

    /// <summary>지금 화면에 보이는 순서대로의 목록 (접힌 그룹의 항목은 뺀다)</summary>
    private IEnumerable<ClipItem> VisibleItems() =>
        CollectionViewSource.GetDefaultView(pinnedItems).Cast<ClipItem>().Where(i => !IsCollapsed(i.Group))
            .Concat(recentItems);

    /// <summary>
    /// Setting SelectedItem fires that list's selection handler, which clears the other list.
    /// </summary>
    private void Select(ClipItem? it)
    {
        if (it == null)
        {
            PinnedList.SelectedItem = null;
            RecentList.SelectedItem = null;
            return;
        }
        var list = it.Pinned ? PinnedList : RecentList;
        list.SelectedItem = it;
        list.ScrollIntoView(it);
    }

    private void OnPinnedSelection(object s, SelectionChangedEventArgs e)
    {
        if (PinnedList.SelectedItem != null) RecentList.SelectedItem = null;
        UpdateRailButtons();
    }

    private void OnRecentSelection(object s, SelectionChangedEventArgs e)
    {
        if (RecentList.SelectedItem != null) PinnedList.SelectedItem = null;
        UpdateRailButtons();
    }

    private void UpdateRailButtons()
    {
        bool pinned = Current is { Pinned: true };
        PinButton.Content = pinned ? "고정해제" : "고정";
        PinButton.Tag = pinned ? "\uE77A" : "\uE718";   // 빈 압정 / 꽂힌 압정
        PinButton.ToolTip = pinned ? "고정 해제 (Ctrl+P)" : "고정 (Ctrl+P)";
        // Hidden rather than collapsed, so the layout does not shift when a recent item is
        // selected.
        GroupButton.Visibility = pinned ? Visibility.Visible : Visibility.Hidden;
    }

    // 항목을 누른 뒤 검색칸으로 포커스를 돌린다.
    private void OnListClick(object s, MouseButtonEventArgs e) =>
        Dispatcher.BeginInvoke(() => Search.Focus());

    /// <summary>
    /// Moves d places through the visible order across both lists and stops at the ends. With no
    /// current item, down starts at the first and up at the last.
    /// </summary>
    private void Step(int d)
    {
        var visible = VisibleItems().ToList();
        if (visible.Count == 0) return;
        int i = visible.FindIndex(x => x.Id == Current?.Id);
        i = i < 0 ? (d > 0 ? 0 : visible.Count - 1) : Math.Clamp(i + d, 0, visible.Count - 1);
        Select(visible[i]);
    }

    // ── 그룹 접기 (고정된 항목만 그룹을 갖는다) ──

    // 그룹 Expander가 로드될 때 저장된 접힘 상태를 적용한다.
    private void OnGroupLoaded(object s, RoutedEventArgs e)
    {
        // During search, IsCollapsed is false, so every group opens.
        if (s is Expander ex && ex.DataContext is CollectionViewGroup g)
            ex.IsExpanded = !IsCollapsed((string)g.Name);
    }

    // 검색 중에는 모든 그룹이 펼쳐진 상태로 오고, 저장된 상태로 다시 접지 않도록 무시한다.
    private void OnGroupToggled(object s, RoutedEventArgs e)
    {
        if (searching) return;
        if (s is not Expander ex || ex.DataContext is not CollectionViewGroup g) return;
        string name = (string)g.Name;
        // Continues only when the stored set actually changes. Expanding must remove the name, and
        // collapsing must add it when absent. Add always returns true so it can sit inside this
        // condition.
        if (ex.IsExpanded ? !settings.CollapsedGroups.Remove(name)
                          : settings.CollapsedGroups.Contains(name) || !Add(settings.CollapsedGroups, name)) return;
        settings.Save();
        // If the selected pinned item just vanished into a collapsed group, selection moves to the
        // first recent item, or else the first visible one.
        if (Current is { Pinned: true } it && IsCollapsed(it.Group))   // 선택된 항목이 접혀서 사라짐
            Select(recentItems.FirstOrDefault() ?? VisibleItems().FirstOrDefault());
    }

    private static bool Add(List<string> list, string item) { list.Add(item); return true; }

    // ── 항목 동작 ──

    private void TogglePin(ClipItem it)
    {
        store.SetPinned(it.Id, !it.Pinned);
        // keepId keeps the item selected after it moves between the two lists.
        Reload(keepId: it.Id);
    }

    private void DeleteItem(ClipItem it)
    {
        store.Delete(it.Id);
        // Without keepId, selection stays at the old index clamped to the shorter list.
        Reload();
    }

    private void OnPinClick(object s, RoutedEventArgs e) { if (Current is { } it) TogglePin(it); }
    private void OnEditClick(object s, RoutedEventArgs e) { if (Current is { } it) EditGroup(it); }
    private void OnDeleteClick(object s, RoutedEventArgs e) { if (Current is { } it) DeleteItem(it); }

    private void OnSettingsClick(object s, RoutedEventArgs e)
    {
        Hide();
        SettingsRequested?.Invoke();
    }

    private void OnDoubleClick(object s, MouseButtonEventArgs e)
    {
        if (Current is { } it) PasteItem(it);
    }

    /// <summary>
    /// Hides the popup and records the use in the store, then pastes into the remembered target.
    /// </summary>
    private async void PasteItem(ClipItem it)
    {
        Hide();
        store.Touch(it.Id);
        await Paster.Paste(it, target, watcher);
    }

    private void EditGroup(ClipItem it)
    {
        if (!it.Pinned) return;
        var dlg = new EditDialog(it.GroupName, store.Groups()) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            store.SetGroup(it.Id, dlg.GroupText);
            string g = ClipItem.PinnedGroup(dlg.GroupText);
            // The key from ClipItem.PinnedGroup is removed from the collapsed set, and settings
            // are saved only if it was there.
            if (settings.CollapsedGroups.Remove(g)) settings.Save();   // 옮겨간 새 그룹은 펼쳐서 보여준다
        }
        // Brings the popup back to the front after the modal dialog closes, whether or not it was
        // confirmed.
        Activate();
        Reload(keepId: it.Id);
        Search.Focus();
    }

    // ── 키보드 ──

    private void OnKey(object s, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var it = Current;

        switch (e.Key)
        {
            case Key.Escape:
                Hide(); break;
            case Key.Down when !ctrl: Step(1); break;
            case Key.Up when !ctrl: Step(-1); break;
            case Key.Enter when it != null: PasteItem(it); break;
            case Key.P when ctrl && it != null: TogglePin(it); break;
            case Key.E when ctrl && it is { Pinned: true }: EditGroup(it); break;
            // Ctrl+Up/Down reorders a pinned item in the store, while plain Up/Down was matched
            // earlier for moving the selection.
            case Key.Up or Key.Down when ctrl && it is { Pinned: true }:
                store.MovePin(it.Id, e.Key == Key.Up ? -1 : 1);
                Reload(keepId: it.Id);
                break;
            case >= Key.D1 and <= Key.D9 when Search.Text.Length == 0 && !ctrl:
            case >= Key.NumPad1 and <= Key.NumPad9 when Search.Text.Length == 0 && !ctrl:
                // Digits 1–9 paste the pinned item whose Slot equals the number, but only while
                // search is empty. NumPad keys sort above the D keys in the enum, so the first
                // branch handles them. Example: NumPad3 gives n=3.
                int n = e.Key >= Key.NumPad1 ? e.Key - Key.NumPad1 + 1 : e.Key - Key.D1 + 1;
                if (pinnedItems.FirstOrDefault(i => i.Slot == n) is { } hit) PasteItem(hit);
                break;
            case Key.Delete when ctrl && it != null: DeleteItem(it); break;
            default:
                // Other keys stay unhandled, so typing reaches the search box.
                e.Handled = false;
                return;
        }
        e.Handled = true;
    }
}
