/*
 * Shows saved site profiles together with unsaved draft entries in a searchable list, with an
 * optional starred-only filter, and edits the selected one in an embedded SiteEditor. From there
 * it can save, delete, star, import, export or connect. The shared _busy flag serialises every
 * asynchronous action. _current is the entry loaded in the editor, and _switching silences
 * selection events while the list is rebuilt. Before switching entries, creating, importing,
 * exporting or closing, GuardCurrentAsync asks whether to keep unsaved edits. Connecting saves
 * first, then records ConnectRequest and closes the window.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

internal sealed class SiteManagerWindow : Window
{
    /// <summary>
    /// Holds the settings, password storage, save/delete/star operations and connection
    /// availability that this window reads and changes.
    /// </summary>
    private readonly MainWindow _owner;
    private readonly TextBox _search;
    private readonly ListBox _list;
    private readonly SiteEditor _editor;
    private readonly TextBlock _status;
    private readonly Button _saveButton;
    private readonly Button _connectButton;
    private readonly Button _deleteButton;
    private readonly Button _newButton;
    private readonly TextBlock _listSummary;
    private readonly TextBlock _emptyHint;
    /// <summary>
    /// Every entry, saved or draft, in insertion order; the list box only ever shows a filtered and
    /// sorted copy of it.
    /// </summary>
    private readonly List<SiteManagerEntry> _entries = [];
    /// <summary>
    /// The entry loaded in the editor; it stays loaded even when a search or filter hides it from
    /// the list.
    /// </summary>
    private SiteManagerEntry? _current;
    /// <summary>
    /// Re-entrancy guard set by RunGuardedAsync, SelectEntryAsync, ConnectCurrentAsync and the
    /// Closing handler; while true, new actions are ignored or refused.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only while RefreshList replaces the items and selection, so OnSelectionChanged ignores
    /// those programmatic changes.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// Lets the Closing handler pass through without the unsaved-changes prompt; set after a
    /// successful guard, a connect, or a forced close.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Makes the "current site not in results" status show once per search; cleared when the query
    /// empties or an entry loads.
    /// </summary>
    private bool _searchHintShown;
    private readonly CheckBox _starredOnly = new()
    {
        Name = "StarredSitesOnly",
        Content = "只看星标",
        Margin = new Thickness(0, 8, 0, 0),
    };

    /// <summary>
    /// Set only by ConnectCurrentAsync just before closing, so it stays null whenever the window
    /// closes any other way.
    /// </summary>
    public SiteProfile? ConnectRequest { get; private set; }
    internal bool IsBusy => _busy;

    public SiteManagerWindow(MainWindow owner)
    {
        _owner = owner;
        _editor = new(SiteEditorMode.SiteManager);
        _editor.Changed += (_, _) => UpdateButtonState();
        _search = new() { Name = "SiteSearch", ToolTip = "搜索名称、地址或用户名" };
        _list = new() { Name = "SiteList", SelectionMode = SelectionMode.Extended };
        _status = new()
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.SlateGray,
        };
        _listSummary = new() { Margin = new(0, 8, 0, 0), Foreground = Brushes.SlateGray };
        _emptyHint = new()
        {
            Text = "选择或新建站点后在此编辑。",
            Foreground = Brushes.SlateGray,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Title = UiLanguage.Text("站点管理");
        // Caps the size at the work area minus 40 and the minimum at the actual size, so the
        // minimum never exceeds it; e.g. an 800-wide work area gives Width 760 and MinWidth 760.
        Width = Math.Min(1040, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(700, SystemParameters.WorkArea.Height - 40);
        MinWidth = Math.Min(820, Width);
        MinHeight = Math.Min(500, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Background = Brushes.White, LastChildFill = true };
        Content = root;

        var bottom = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 228, 236)),
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(14, 10, 14, 10),
        };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        // The initial hint depends on whether the owner currently allows connecting, which is
        // false while a transfer runs.
        _status.Text = _owner.CanConnectSavedSite
            ? UiLanguage.Text("选择站点即可编辑，双击定位名称。")
            : UiLanguage.Text("传输中可编辑站点，修改不影响已入队任务。");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        _saveButton = new() { Name = "SaveSite", Content = "保存", MinWidth = 88, Margin = new(6, 0, 0, 0), ToolTip = "Ctrl+S" };
        _connectButton = new()
        {
            Name = "ConnectSite",
            Content = "连接",
            MinWidth = 88,
            Margin = new(6, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(232, 242, 252)),
            Foreground = new SolidColorBrush(Color.FromRgb(19, 94, 161)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(23, 102, 178)),
            FontWeight = FontWeights.SemiBold,
        };
        // Keeps the tooltip visible while the button is disabled, because that tooltip explains
        // why connecting is unavailable.
        ToolTipService.SetShowOnDisabled(_connectButton, true);
        var closeButton = new Button { Content = "关闭", MinWidth = 88, Margin = new(6, 0, 0, 0), IsCancel = true };
        actions.Children.Add(_saveButton);
        actions.Children.Add(_connectButton);
        actions.Children.Add(closeButton);

        var footer = new Grid();
        footer.ColumnDefinitions.Add(new());
        footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _status.Margin = new(0, 0, 16, 0);
        footer.Children.Add(_status);
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);
        bottom.Child = footer;

        var body = new Grid();
        // List pane starts at 260 and the splitter keeps it between 200 and 400; the editor takes
        // the rest but never less than 380.
        body.ColumnDefinitions.Add(new() { Width = new(260), MinWidth = 200, MaxWidth = 400 });
        body.ColumnDefinitions.Add(new() { Width = new(5) });
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 380 });
        root.Children.Add(body);

        var left = new DockPanel { Margin = new(12, 12, 0, 12) };
        Grid.SetColumn(left, 0);
        body.Children.Add(left);
        var searchLabel = new TextBlock { Text = UiLanguage.Text("搜索"), Margin = new(0, 0, 0, 4) };
        DockPanel.SetDock(searchLabel, Dock.Top);
        left.Children.Add(searchLabel);
        DockPanel.SetDock(_search, Dock.Top);
        left.Children.Add(_search);
        var actionsGrid = new UniformGrid { Columns = 3, Margin = new(0, 8, 0, 0) };
        DockPanel.SetDock(actionsGrid, Dock.Bottom);
        _newButton = new() { Name = "NewSite", Content = "新建", MinWidth = 72 };
        _deleteButton = new() { Name = "DeleteSite", Content = "删除", MinWidth = 84, Margin = new(6, 0, 0, 0) };
        actionsGrid.Children.Add(_newButton);
        actionsGrid.Children.Add(_deleteButton);
        var moreButton = new Button { Content = UiLanguage.Text("更多"), MinWidth = 60 };
        moreButton.Click += (_, _) =>
        {
            // A fresh menu on every click, because each menu captures its enabled states when
            // built.
            var menu = CreateListMenu();
            menu.PlacementTarget = moreButton;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        actionsGrid.Children.Add(moreButton);
        DecorateButton(_newButton, "plus-circle", "新建");
        DecorateButton(_deleteButton, "delete", "删除");
        DecorateButton(moreButton, "more", "更多");
        left.Children.Add(actionsGrid);
        InitializeStarFilter(left);
        DockPanel.SetDock(_listSummary, Dock.Bottom);
        left.Children.Add(_listSummary);

        _list.ItemTemplate = CreateItemTemplate();
        _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _list.ItemContainerStyle = new(typeof(ListBoxItem));
        _list.ItemContainerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 228, 236));
        _list.Margin = new(0, 8, 0, 0);
        _list.ContextMenu = CreateListMenu();
        // Right-clicking an item outside the current selection makes it the only selection, so the
        // menu acts on the clicked item; right-clicking inside a multi-selection keeps that
        // selection.
        _list.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem item
                && !_list.SelectedItems.Contains(item.Content))
            {
                _list.SelectedItems.Clear();
                _list.SelectedItem = item.Content;
            }
        };
        _list.ContextMenuOpening += (_, e) =>
        {
            // While busy the menu is suppressed; otherwise it is rebuilt so its enabled states
            // match the current selection.
            if (_busy)
            {
                e.Handled = true;
                return;
            }
            _list.ContextMenu = CreateListMenu();
        };
        left.Children.Add(_list);

        var splitter = new GridSplitter
        {
            Width = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Color.FromRgb(234, 240, 245)),
        };
        Grid.SetColumn(splitter, 1);
        body.Children.Add(splitter);

        var right = new Grid { Margin = new(0, 12, 12, 12) };
        Grid.SetColumn(right, 2);
        body.Children.Add(right);
        right.Children.Add(_editor.Root);
        right.Children.Add(_emptyHint);

        _search.TextChanged += (_, _) => RefreshList();
        _list.SelectionChanged += (_, _) => OnSelectionChanged();
        // AddHandler lets the list see double-clicks raised on its items.
        _list.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(ListDoubleClick));
        // Discarded tasks are fine here: RunGuardedAsync catches its listed exceptions and
        // restores state. Connect manages _busy itself.
        _newButton.Click += (_, _) => _ = RunGuardedAsync(NewEntryAsync);
        _deleteButton.Click += (_, _) => _ = RunGuardedAsync(DeleteEntryAsync);
        _saveButton.Click += (_, _) => _ = RunGuardedAsync(SaveCurrentDraftAsync);
        _connectButton.Click += (_, _) => _ = ConnectCurrentAsync();
        closeButton.Click += (_, _) => Close();
        PreviewKeyDown += (_, e) =>
        {
            // Requires exactly Control, so Ctrl+Shift+S and similar combinations fall through.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                e.Handled = true;
                _ = RunGuardedAsync(SaveCurrentDraftAsync);
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                e.Handled = true;
                _search.Focus();
                _search.SelectAll();
                return;
            }
            // F2 jumps to the editor only while the list has focus, matching the "rename" menu
            // item.
            if (e.Key == Key.F2 && _list.IsKeyboardFocusWithin && !_busy)
            {
                e.Handled = true;
                _editor.FocusPrimary();
            }
        };
        Closing += (_, args) =>
        {
            if (_closeConfirmed)
                return;

            // The first close attempt is always cancelled, and the unsaved-changes guard runs
            // asynchronously. ContinueCloseAsync calls Close again with _closeConfirmed set. A
            // close attempt during another action is simply dropped.
            args.Cancel = true;
            if (_busy)
                return;

            _busy = true;
            SetEnabled(false);
            _ = ContinueCloseAsync(GuardCurrentAsync());
        };

        SyncSavedEntries();
        // Starts on the site last used by the owner, else the first entry, else nothing when no
        // sites are saved.
        var initial = _entries.FirstOrDefault(entry => entry.Saved?.Id == _owner.Settings.LastSiteId)
            ?? _entries.FirstOrDefault();
        Loaded += async (_, _) =>
        {
            // Subscribes only once loaded and unsubscribes in Closed, so the owner holds no
            // handler to a closed window.
            _owner.ConnectionAvailabilityChanged += OwnerAvailabilityChanged;
            UiLanguage.Apply(this);
            await RunGuardedAsync(() => LoadEntryAsync(initial));
        };
        Closed += (_, _) =>
        {
            _owner.ConnectionAvailabilityChanged -= OwnerAvailabilityChanged;
            _editor.ClearSecrets();
        };
    }

    private void OwnerAvailabilityChanged(object? sender, EventArgs e) => UpdateButtonState();

    /// <summary>
    /// When the guard approves, the editor's secrets are cleared before closing. If the guard
    /// finished synchronously, this code still runs inside the Closing handler, where Window.Close
    /// may not be called, so the close is queued through the dispatcher. The finally block
    /// re-enables the UI when the user cancels.
    /// </summary>
    private async Task ContinueCloseAsync(Task<bool> guard)
    {
        try
        {
            if (await guard)
            {
                _closeConfirmed = true;
                _editor.ClearSecrets();
                Dispatcher.BeginInvoke(Close);
            }
        }
        finally
        {
            _busy = false;
            SetEnabled(true);
        }
    }

    /// <summary>
    /// Builds each row in code: a star toggle button and the bold Display name on top, with the
    /// grey Detail line below, all bound to the SiteManagerEntry row.
    /// </summary>
    private DataTemplate CreateItemTemplate()
    {
        var root = new FrameworkElementFactory(typeof(StackPanel));

        // Top line: star button (left) + name.
        var topLine = new FrameworkElementFactory(typeof(DockPanel));

        var star = new FrameworkElementFactory(typeof(Button));
        star.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Star"));
        star.SetValue(Control.FontFamilyProperty, new FontFamily("Segoe UI Symbol"));
        star.SetValue(Control.FontSizeProperty, 20.0);
        star.SetValue(Control.FontWeightProperty, FontWeights.Bold);
        star.SetValue(Control.ForegroundProperty, Brushes.DarkGoldenrod);
        star.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        star.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        star.SetValue(Control.PaddingProperty, new Thickness(0));
        star.SetValue(FrameworkElement.WidthProperty, 24.0);
        star.SetValue(FrameworkElement.ToolTipProperty, UiLanguage.Text("加星标") + " / " + UiLanguage.Text("取消星标"));
        star.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
        {
            // Handled stops the star click from routing further up. Only saved entries can be
            // starred, since stars are keyed by site Id. The toggle reads the live star set, so a
            // starred site is unstarred.
            e.Handled = true;
            if (sender is FrameworkElement { DataContext: SiteManagerEntry entry } && entry.Saved is { } site)
            {
                _ = RunGuardedAsync(async () =>
                {
                    await _owner.SetSiteStarsAsync([site.Id], !_owner.Settings.StarredSiteIds.Contains(site.Id));
                    RefreshList();
                });
            }
        }));
        star.SetValue(DockPanel.DockProperty, Dock.Left);

        var nameText = new FrameworkElementFactory(typeof(TextBlock));
        nameText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Display"));
        nameText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        nameText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        nameText.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 4, 0));

        topLine.AppendChild(star);
        topLine.AppendChild(nameText);

        var detailText = new FrameworkElementFactory(typeof(TextBlock));
        detailText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Detail"));
        detailText.SetValue(TextBlock.ForegroundProperty, Brushes.SlateGray);
        detailText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        detailText.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 4));

        root.AppendChild(topLine);
        root.AppendChild(detailText);

        return new() { DataType = typeof(SiteManagerEntry), VisualTree = root };
    }

    /// <summary>
    /// The enabled state of each item is computed once, at build time, which is why callers rebuild
    /// the menu before showing it. Connect and rename need a loaded entry and at most one selected
    /// item. Zero selected is allowed, for when a search hides the current entry.
    /// </summary>
    internal ContextMenu CreateListMenu()
    {
        var menu = new ContextMenu();
        var connect = new MenuItem
        {
            Header = UiLanguage.Text("连接"),
            IsEnabled = _owner.CanConnectSavedSite && !_busy && _current is not null && _list.SelectedItems.Count <= 1,
        };
        connect.Click += (_, _) => _ = ConnectCurrentAsync();
        menu.Items.Add(connect);
        var rename = new MenuItem
        {
            Header = UiLanguage.Text("重命名"),
            InputGestureText = "F2",
            IsEnabled = !_busy && _current is not null && _list.SelectedItems.Count <= 1,
        };
        rename.Click += (_, _) => _editor.FocusPrimary();
        menu.Items.Add(rename);
        menu.Items.Add(new Separator());
        // Every item added here runs through RunGuardedAsync and is disabled while busy.
        void Add(string header, Func<Task> action, bool enabled = true)
        {
            var item = new MenuItem { Header = UiLanguage.Text(header), IsEnabled = enabled && !_busy };
            item.Click += (_, _) => _ = RunGuardedAsync(action);
            menu.Items.Add(item);
        }
        Add("新建", NewEntryAsync);
        Add("删除", DeleteEntryAsync, _current is not null);
        AddStarMenu(menu);
        menu.Items.Add(new Separator());
        Add("导入…", ImportAsync);
        // Export of the selection needs at least one selected entry that has been saved; drafts
        // are never exported.
        Add("导出所选…", () => ExportAsync(false), _list.SelectedItems.Cast<SiteManagerEntry>().Any(entry => entry.Saved is not null));
        Add("导出全部…", () => ExportAsync(true), _owner.Settings.Sites.Count > 0);
        return menu;
    }

    /// <summary>
    /// Single gate for user actions: it does nothing while busy and disables the UI while the
    /// action runs. File, JSON, data and argument errors become a generic status message. The
    /// finally block re-enables the UI even on failure.
    /// </summary>
    private async Task RunGuardedAsync(Func<Task> action)
    {
        if (_busy)
            return;

        _busy = true;
        SetEnabled(false);
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            _status.Text = UiLanguage.Text("操作失败，请检查文件格式或访问权限。");
        }
        finally
        {
            _busy = false;
            SetEnabled(true);
        }
    }

    private void SetEnabled(bool enabled)
    {
        // Also disables the editor so it cannot be changed while an action is awaiting.
        _search.IsEnabled = _list.IsEnabled = _newButton.IsEnabled = _editor.Root.IsEnabled = enabled;
        _saveButton.IsEnabled = enabled;
        // Recomputes the finer button rules, including Save, from _busy and the selection.
        UpdateButtonState();
        // Returns focus to the editor field that failed validation, if any, once input is allowed
        // again.
        if (enabled)
            _editor.RestoreValidationFocus();
    }

    private void UpdateButtonState()
    {
        var multi = _list.SelectedItems.Count > 1;
        // Save stays enabled for a new draft even with no edits, because a draft has never been
        // written.
        _saveButton.IsEnabled = !_busy && !multi && _current is not null && (_editor.IsDirty || _current.Saved is null);
        _connectButton.IsEnabled = _owner.CanConnectSavedSite && !_busy && !multi && _current is not null;
        _connectButton.Foreground = _connectButton.IsEnabled
            ? new SolidColorBrush(Color.FromRgb(19, 94, 161))
            : SystemColors.GrayTextBrush;
        _connectButton.ToolTip = _owner.CanConnectSavedSite ? null : UiLanguage.Text("当前操作结束后可连接站点。");
        // Delete acts on the list selection, not on _current, so it needs at least one selected
        // row.
        _deleteButton.IsEnabled = !_busy && _list.SelectedItems.Count > 0;
        UpdateStarFilterState();
        _emptyHint.Text = multi
            ? string.Format(UiLanguage.Text("已选 {0} 个站点，可删除或导出。"), _list.SelectedItems.Count)
            : UiLanguage.Text("选择或新建站点后在此编辑。");
        // With several rows selected, or none loaded, the editor is hidden and the hint shows the
        // selection count instead.
        _emptyHint.Visibility = multi || _current is null ? Visibility.Visible : Visibility.Collapsed;
        _editor.Root.Visibility = multi || _current is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reconciles entries with the owner's saved sites without replacing survivors. Entries whose
    /// site vanished are dropped and new sites are added keyed by their Id. Drafts, which have no
    /// saved profile, are kept. Existing references such as _current stay valid.
    /// </summary>
    private void SyncSavedEntries()
    {
        var saved = _owner.Settings.Sites;
        _entries.RemoveAll(entry => entry.Saved is not null && saved.All(site => site.Id != entry.Saved.Id));
        foreach (var site in saved.Where(site => _entries.All(entry => entry.Saved?.Id != site.Id)))
            _entries.Add(new() { Key = site.Id, Saved = site });
    }

    private void RefreshList()
    {
        var query = _search.Text.Trim();
        foreach (var entry in _entries)
            entry.IsStarred = entry.Saved is { } savedEntry && _owner.Settings.StarredSiteIds.Contains(savedEntry.Id);
        // Ordering by Key after the name keeps entries with equal display names in a stable order.
        var visible = _entries.Where(entry => entry.Matches(query) && (_starredOnly.IsChecked != true || entry.IsStarred))
            .OrderBy(entry => entry.Display, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Key)
            .ToArray();
        _switching = true;
        try
        {
            _list.ItemsSource = visible;
            // Re-selects the current entry by Key; it ends up with no selection when a filter
            // hides that entry.
            _list.SelectedItem = _current is null
                ? null
                : visible.FirstOrDefault(entry => entry.Key == _current.Key);
        }
        finally
        {
            _switching = false;
        }
        _listSummary.Text = string.Format(UiLanguage.Text("显示 {0} / {1} 个站点"), visible.Length, _entries.Count);
        // E.g. typing a query that excludes the loaded site shows the hint once; clearing the
        // query restores the default status and rearms the hint.
        if (_current is not null && query.Length > 0 && _list.SelectedItem is null && !_searchHintShown)
        {
            _searchHintShown = true;
            _status.Text = UiLanguage.Text("当前站点不在搜索结果中，右侧仍保留编辑内容。");
        }
        if (query.Length == 0 && _searchHintShown)
        {
            _searchHintShown = false;
            _status.Text = UiLanguage.Text("选择站点即可编辑，双击定位名称。");
        }
        UpdateButtonState();
    }

    /// <summary>
    /// Reacts to user selection changes. With several items selected, the editor keeps its entry
    /// but is hidden. Reselecting the loaded entry does nothing. During an action, RefreshList
    /// restores the previous selection.
    /// </summary>
    private void OnSelectionChanged()
    {
        if (_switching)
            return;

        UpdateButtonState();
        if (_list.SelectedItems.Count > 1)
            return;

        var entry = _list.SelectedItem as SiteManagerEntry;
        if (ReferenceEquals(entry, _current))
            return;

        if (_busy)
        {
            RefreshList();
            return;
        }

        _ = SelectEntryAsync(entry);
    }

    /// <summary>
    /// The caller has already checked _busy. If the user cancels the unsaved-changes prompt,
    /// RefreshList puts the selection back on the current entry. A read failure also restores the
    /// selection and leaves the previous entry loaded.
    /// </summary>
    private async Task SelectEntryAsync(SiteManagerEntry? entry)
    {
        _busy = true;
        SetEnabled(false);
        try
        {
            if (!await GuardCurrentAsync())
            {
                RefreshList();
                return;
            }
            await LoadEntryAsync(entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _status.Text = UiLanguage.Text("无法读取站点，请重试。");
            RefreshList();
        }
        finally
        {
            _busy = false;
            SetEnabled(true);
        }
    }

    private async Task LoadEntryAsync(SiteManagerEntry? entry)
    {
        // The stored password is fetched before _current changes, so a failure here leaves the
        // previous entry loaded. Drafts get no password.
        var password = entry?.Saved is { } saved ? await _owner.SavedPasswordAsync(saved) : null;
        _current = entry;
        // The editor also receives the owner's local path and global upload and download rules
        // alongside the profile.
        _editor.Load(entry?.Saved, password, _owner.CurrentLocalPath,
            new(_owner.Settings.GlobalUploadRules, _owner.Settings.GlobalDownloadRules));
        _emptyHint.Visibility = entry is null ? Visibility.Visible : Visibility.Collapsed;
        _editor.Root.Visibility = entry is null ? Visibility.Collapsed : Visibility.Visible;
        _searchHintShown = false;
        RefreshList();
    }

    /// <summary>
    /// Returns true when the caller may continue: nothing is loaded, nothing changed, the user
    /// chose discard, or saving succeeded. Cancel or a failed save returns false.
    /// </summary>
    private async Task<bool> GuardCurrentAsync()
    {
        if (_current is null || !_editor.IsDirty)
            return true;

        return ShowUnsavedPrompt() switch
        {
            UnsavedDecision.Save => await SaveCurrentDraftAsync(),
            UnsavedDecision.Discard => true,
            _ => false,
        };
    }

    private enum UnsavedDecision
    {
        Save,
        Discard,
        Cancel,
    }

    private UnsavedDecision ShowUnsavedPrompt()
    {
        // Defaults to Cancel, so closing the prompt from its title bar counts as cancel.
        var decision = UnsavedDecision.Cancel;
        var prompt = new Window
        {
            Title = UiLanguage.Text("未保存的修改"),
            Owner = this,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };
        var root = DialogUi.Panel(prompt);
        DialogUi.Hint(root, "当前站点有未保存的修改。");
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 16, 0, 0),
        };
        void Add(string label, UnsavedDecision value, bool isCancel)
        {
            var button = new Button
            {
                Content = UiLanguage.Text(label),
                MinWidth = 84,
                Margin = new(6, 0, 0, 0),
                IsCancel = isCancel,
            };
            button.Click += (_, _) =>
            {
                decision = value;
                prompt.Close();
            };
            actions.Children.Add(button);
        }
        // Cancel is the IsCancel button, so Escape also cancels.
        Add("取消", UnsavedDecision.Cancel, true);
        Add("不保存", UnsavedDecision.Discard, false);
        Add("保存", UnsavedDecision.Save, false);
        root.Children.Add(actions);
        prompt.ShowDialog();
        return decision;
    }

    /// <summary>
    /// Returns true when there is nothing to save, or when the save succeeded. A clean saved entry
    /// needs no save, but a draft is always built and written. Validation failure or a storage
    /// failure returns false and keeps the draft in the editor.
    /// </summary>
    private async Task<bool> SaveCurrentDraftAsync()
    {
        if (_current is null)
            return true;
        if (!_editor.IsDirty && _current.Saved is not null)
            return true;

        var build = await _editor.TryBuildAsync(false);
        if (!build.IsValid)
            return false;

        var profile = build.Profile!;
        var previous = _current.Saved;
        try
        {
            // A null result from the owner means the save failed without throwing.
            var savedProfile = await _owner.TrySaveSiteAsync(previous, profile, _editor.RememberPassword, build.Options.Password);
            if (savedProfile is null)
            {
                _status.Text = UiLanguage.Text("保存失败，请检查文件访问权限；草稿已保留。");
                return false;
            }

            // The saved profile is stored on the same entry object, so its Key, and with it the
            // list selection, stays the same.
            _current.Saved = savedProfile;
            _current.DraftName = savedProfile.Name;
            _owner.Log("站点已保存：" + savedProfile.Name);
            _status.Text = UiLanguage.Text(_owner.CanConnectSavedSite
                ? "已保存。"
                : "已保存，正在传输的任务保持原设置。");
            // Keeps a password typed this session, otherwise reloads the stored one, so the
            // reloaded editor still has a password.
            var password = _editor.PasswordText.Length > 0
                ? _editor.PasswordText
                : await _owner.SavedPasswordAsync(savedProfile);
            // The remember choice is captured before Load and applied again afterwards, so
            // reloading the editor cannot change it.
            var remember = _editor.RememberPassword;
            _editor.Load(savedProfile, password, _owner.CurrentLocalPath,
                new(_owner.Settings.GlobalUploadRules, _owner.Settings.GlobalDownloadRules), true);
            _editor.SetRemembered(remember);
            RefreshList();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _status.Text = UiLanguage.Text("保存失败，请检查文件访问权限；草稿已保留。");
            _owner.Log("站点保存失败（" + ex.GetType().Name + "），草稿已保留。");
            return false;
        }
    }

    /// <summary>
    /// Creates a draft with a fresh Guid key, which is never saved until Save or Connect. The
    /// search and starred filter are cleared because either could hide the draft; a draft is never
    /// starred.
    /// </summary>
    private async Task NewEntryAsync()
    {
        if (!await GuardCurrentAsync())
            return;

        var entry = new SiteManagerEntry { Key = Guid.NewGuid(), DraftName = NextDraftName() };
        _entries.Add(entry);
        if (_search.Text.Length > 0)
            _search.Text = "";
        _starredOnly.IsChecked = false;
        await LoadEntryAsync(entry);
        _editor.SetName(entry.DraftName);
        _editor.FocusPrimary();
    }

    /// <summary>
    /// Picks the first name not already displayed, in the order N, "N 2", "N 3". E.g. with N and "N
    /// 2" taken it returns "N 3". The comparison is ordinal, so case variants count as different
    /// names.
    /// </summary>
    private string NextDraftName()
    {
        var names = _entries.Select(entry => entry.Display).ToHashSet(StringComparer.Ordinal);
        var count = 1;
        while (true)
        {
            var name = UiLanguage.Text("新站点") + (count == 1 ? "" : " " + count);
            if (names.Add(name))
                return name;
            count++;
        }
    }

    private async Task DeleteEntryAsync()
    {
        var selected = _list.SelectedItems.Cast<SiteManagerEntry>().ToArray();
        if (selected.Length == 0)
            return;

        // Only saved sites need confirmation and owner-side deletion; a selection of drafts only
        // is removed without asking.
        var sites = selected.Where(entry => entry.Saved is not null).Select(entry => entry.Saved!).ToArray();
        if (sites.Length > 0 && MessageBox.Show(
            this,
            UiLanguage.Text("删除所选站点配置？") + $" ({sites.Length})",
            UiLanguage.Text("删除"),
            MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;

        await _owner.DeleteSitesAsync(sites);
        foreach (var entry in selected)
            _entries.Remove(entry);
        // Afterwards the first remaining entry in insertion order is loaded, or nothing when the
        // list is empty.
        await LoadEntryAsync(_entries.FirstOrDefault());
        _owner.Log("已移除保存的站点和密码；队列仍保留入队时的目标地址。");
    }

    /// <summary>
    /// Takes _busy itself instead of going through RunGuardedAsync. The profile is built and
    /// validated, then saved. CanConnectSavedSite is checked again because it can change during the
    /// awaits. Only then is the saved profile handed back.
    /// </summary>
    private async Task ConnectCurrentAsync()
    {
        if (_busy || !_owner.CanConnectSavedSite)
            return;

        _busy = true;
        SetEnabled(false);
        try
        {
            if (_current is null || _list.SelectedItems.Count > 1)
                return;

            var build = await _editor.TryBuildAsync(true);
            if (!build.IsValid)
                return;

            if (!await SaveCurrentDraftAsync())
                return;

            if (!_owner.CanConnectSavedSite)
                return;

            if (_current.Saved is not { } saved)
                return;

            var password = _editor.PasswordText;
            // A password typed in the editor is cached with the owner so the connection can use it
            // even if it is not remembered.
            if (password.Length > 0)
                _owner.CachePassword(saved, password);
            ConnectRequest = saved;
            // Marks the close as confirmed so the Closing handler does not ask about changes that
            // were just saved.
            _closeConfirmed = true;
            _editor.ClearSecrets();
            Close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _status.Text = UiLanguage.Text("保存失败，请检查文件访问权限；草稿已保留。");
        }
        finally
        {
            _busy = false;
            SetEnabled(true);
        }
    }

    /// <summary>
    /// Closes without the unsaved-changes prompt and still clears the editor's secrets.
    /// </summary>
    internal void ForceCloseForTest()
    {
        _closeConfirmed = true;
        _editor.ClearSecrets();
        Close();
    }

    private void ListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_busy || _current is null || e.ChangedButton != MouseButton.Left)
            return;
        // Only a double-click landing on an item row focuses the editor; double-clicks on empty
        // space are left unhandled.
        if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is not ListBoxItem { Content: SiteManagerEntry })
            return;
        e.Handled = true;
        _editor.FocusPrimary();
    }

    private async Task ImportAsync()
    {
        if (!await GuardCurrentAsync())
            return;

        var dialog = new OpenFileDialog { Filter = "lorvivo FTP 站点 (*.json)|*.json", Multiselect = false };
        if (dialog.ShowDialog(this) != true)
            return;

        // Files over 8 MiB are rejected. RunGuardedAsync turns the InvalidDataException into the
        // failure status.
        if (new FileInfo(dialog.FileName).Length > 8 * 1024 * 1024)
            throw new InvalidDataException();
        var raw = await File.ReadAllTextAsync(dialog.FileName);
        var archive = SiteArchive.Parse(raw);
        // Each profile's connection options go through RemoteFileSystemFactory.Create, and the
        // instance is disposed at once. An exception from it aborts the import before any settings
        // change.
        foreach (var profile in archive.Sites)
            await using (RemoteFileSystemFactory.Create(profile.ToConnectionOptions()))
            {
            }

        // Merge returns new settings plus counts of imported and skipped duplicates. Only after
        // the settings are applied are the entries synced.
        var (settings, imported, skipped) = archive.Merge(_owner.Settings);
        await _owner.ApplySettingsAsync(settings);
        SyncSavedEntries();
        RefreshList();
        _status.Text = $"{UiLanguage.Text("已导入")} {imported} · {UiLanguage.Text("跳过重复")} {skipped}";
    }

    private async Task ExportAsync(bool all)
    {
        if (!await GuardCurrentAsync())
            return;

        // "All" exports every saved site regardless of search or filter; otherwise only the saved
        // entries in the selection are exported.
        var sites = all
            ? _owner.Settings.Sites.ToArray()
            : _list.SelectedItems.Cast<SiteManagerEntry>().Where(entry => entry.Saved is not null).Select(entry => entry.Saved!).ToArray();
        if (sites.Length == 0)
        {
            _status.Text = UiLanguage.Text("请先选择已保存的站点。");
            return;
        }

        var picker = new SaveFileDialog { Filter = "lorvivo FTP 站点 (*.json)|*.json", FileName = "raltelio-sites.json" };
        if (picker.ShowDialog(this) != true)
            return;

        var json = new SiteArchive { Sites = sites }.Serialize();
        // Writes to a uniquely named temp file beside the target, e.g. "sites.json.<32 hex>.tmp",
        // then moves it over the target. The target is only replaced by a complete file. The
        // finally block removes the temp file if the write or move failed.
        var temp = picker.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, json);
            File.Move(temp, picker.FileName, true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
        _status.Text = $"{UiLanguage.Text("已导出")} {sites.Length}";
    }

    private void InitializeStarFilter(DockPanel left)
    {
        DockPanel.SetDock(_starredOnly, Dock.Top);
        left.Children.Add(_starredOnly);
        // Both toggles refresh the list, so the filter applies immediately.
        _starredOnly.Checked += (_, _) => RefreshList();
        _starredOnly.Unchecked += (_, _) => RefreshList();
    }

    private void UpdateStarFilterState()
    {
        _starredOnly.IsEnabled = !_busy;
    }

    private void AddStarMenu(ContextMenu menu)
    {
        var entries = _list.SelectedItems.Cast<SiteManagerEntry>().Where(entry => entry.Saved is not null).ToArray();
        // The item unstars only when every selected saved site is already starred. E.g. with two
        // of three starred, it stars all three.
        var starred = entries.Length > 0 && entries.All(entry => _owner.Settings.StarredSiteIds.Contains(entry.Saved!.Id));
        var star = new MenuItem
        {
            Header = UiLanguage.Text(starred ? "取消星标" : "加星标"),
            Tag = "star-site",
            Icon = _owner.ActionIcon("star"),
            IsEnabled = !_busy && entries.Length > 0,
        };
        // The selection is captured when the menu is built, so the action applies to the sites
        // selected at that moment.
        star.Click += (_, _) => _ = RunGuardedAsync(async () =>
        {
            await _owner.SetSiteStarsAsync(entries.Select(entry => entry.Saved!.Id).ToArray(), !starred);
            RefreshList();
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(star);
    }

    /// <summary>
    /// Gives a secondary action an icon beside its label and an automation name.
    /// </summary>
    private void DecorateButton(Button button, string icon, string label)
    {
        button.MinWidth = 0;
        button.Padding = new(5);
        button.Margin = new(2, 0, 2, 0);
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // The "more" button uses a locally drawn icon; the others come from the owner's icon set.
        var image = icon == "more" ? MoreIcon() : _owner.ActionIcon(icon);
        image.Margin = new(0, 0, 5, 0);
        content.Children.Add(image);
        content.Children.Add(text);
        button.Content = content;
        System.Windows.Automation.AutomationProperties.SetName(button, UiLanguage.Text(label));
    }

    /// <summary>
    /// Draws three 1.5-radius dots at x 3, 8 and 13 on the row y 8, centred in a 16 by 16 image.
    /// </summary>
    private static Image MoreIcon()
    {
        var geometry = new GeometryGroup();
        foreach (var x in new[] { 3.0, 8, 13 })
        {
#pragma warning disable CA1416
            geometry.Children.Add(new EllipseGeometry(new(x, 8), 1.5, 1.5));
#pragma warning restore CA1416
        }

        return new()
        {
            Width = 16,
            Height = 16,
            Source = new DrawingImage(new GeometryDrawing(Brushes.SlateGray, null, geometry)),
        };
    }
}
