/*
 * Handles drag-and-drop of file rows between the local and remote grids and of Explorer items onto
 * the remote grid. It also builds the bookmark, file-row and toolbar menus, and saves and restores
 * the window layout. In-app drags carry a FileDrag payload that CanDropFiles checks against the
 * current session, roots and owner. Accepted drops go through PreviewAsync, then
 * EnqueuePreviewAsync if the preview can queue. Bookmarks are grouped per endpoint, with local
 * ones under a null endpoint, and _bookmarks is replaced only after _store saves the new list.
 * Layout is captured from actual sizes with clamps, and a failed load turns off later layout
 * saves.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    // MARK: - Link and folder drags

    private static FileDrag? ReadFileDrag(IDataObject data)
    {
        // Returns null when the data carries no transfer payload, such as a drag from Explorer.
        // Autoconversion is off, so only the exact format matches.
        if (!data.GetDataPresent(TransferDragFormat, false)) return null;
        return data.GetData(TransferDragFormat, false) as FileDrag;
    }

    private bool CanDropFiles(DataGrid target, FileDrag? payload)
    {
        // Rejects a payload whose owner, session or either root differs from the current ones, so
        // a drag that outlives a navigation or reconnect cannot move stale names into new folders.
        // Drops are also refused while closing, while another operation runs, or when nothing was
        // dragged.
        if (_closing || _operation is not null || payload is null
            || payload.Owner != _dragOwner || payload.Session != _remote
            || payload.LocalRoot != _localPath || payload.RemoteRoot != _remotePath
            || payload.Names.Length == 0)
            return false;
        // Only cross-grid drops are allowed: a local drag must land on RemoteFiles and a remote
        // drag on LocalFiles, so dropping onto the source grid does nothing.
        return payload.Local ? target == RemoteFiles : target == LocalFiles;
    }

    private static string? DropFolder(DataGrid grid, DependencyObject? source)
    {
        // Maps the hit element to its row. A folder row makes that folder the target, while blank
        // space or a file row gives null, and callers then fall back to the pane's root.
        var row = source is null ? null : ItemsControl.ContainerFromElement(grid, source) as DataGridRow;
        return row?.Item is FileRow { IsDirectory: true } folder ? folder.FullPath : null;
    }

    private async Task DropFilesAsync(DataGrid target, FileDrag? payload, string? folder)
    {
        // Checked again at drop time because state may have changed since the drag-over check.
        if (!CanDropFiles(target, payload) || payload is null) return;
        if (!payload.Local)
        {
            // Remote-to-local drags skip the preview step and queue a download of the dragged
            // names into the hit folder or the local root.
            await QueueDownloadSelectionAsync(payload.Names, folder ?? payload.LocalRoot, true);
            return;
        }
        // Uploads are previewed without showing the preview, then queued only if the window is
        // still open and the preview reports it can queue.
        await PreviewDroppedFilesAsync(target, payload, folder, false);
        if (!_closing && _preview is { CanQueue: true })
            await EnqueuePreviewAsync(true);
    }

    private Task PreviewDroppedFilesAsync(DataGrid target, FileDrag payload, string? folder, bool showPreview = true)
    {
        if (!CanDropFiles(target, payload))
            return Task.CompletedTask;
        // Paths follow the direction. An upload reads from the local root and writes to the hit
        // folder or remote root. A download reads from the remote root and writes to the hit
        // folder or local root.
        return PreviewAsync(
            payload.Local ? TransferDirection.Upload : TransferDirection.Download,
            payload.Names,
            payload.Local ? payload.LocalRoot : folder ?? payload.LocalRoot,
            payload.Local ? folder ?? payload.RemoteRoot : payload.RemoteRoot,
            showPreview: showPreview);
    }

    private void ClearDropHighlight()
    {
        // Clearing the local values returns the row or grid to its styled border instead of fixing
        // a new value.
        _dropHighlight?.ClearValue(Control.BorderBrushProperty);
        _dropHighlight?.ClearValue(Control.BorderThicknessProperty);
        _dropHighlight = null;
    }

    private void ShowDropHighlight(DataGrid grid, DependencyObject? source)
    {
        // Removes the previous outline first, so at most one element is highlighted.
        ClearDropHighlight();
        var row = source is null ? null : ItemsControl.ContainerFromElement(grid, source) as DataGridRow;
        // Outlines the folder row under the pointer, matching the row DropFolder would choose;
        // otherwise the whole grid is outlined.
        _dropHighlight = row?.Item is FileRow { IsDirectory: true } ? row : grid;
        _dropHighlight.SetValue(Control.BorderBrushProperty, Brushes.DeepSkyBlue);
        _dropHighlight.SetValue(Control.BorderThicknessProperty, new Thickness(2));
    }

    /// <summary>
    /// External items are accepted only on the remote grid with a live session. Data carrying the
    /// in-app transfer format is excluded, so in-app drags are judged by CanDropFiles instead.
    /// </summary>
    private bool CanDropExternal(DataGrid target, IDataObject data)
        => target == RemoteFiles && !_closing && _operation is null && _remote is not null
        && !data.GetDataPresent(TransferDragFormat, false)
        && data.GetDataPresent(DataFormats.FileDrop);

    private async Task DropExternalAsync(string[] paths, string? folder)
    {
        if (_remote is null || _closing || _operation is not null || paths.Length == 0) return;
        try
        {
            // Makes each path absolute without a trailing separator and drops case-insensitive
            // duplicates, so C:\a\ and c:\A become one source.
            var sources = paths.Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path =>
                {
                    var parent = Path.GetDirectoryName(path);
                    // A drive root such as C:\ has no parent directory, so it is refused with an
                    // IOException that the catch below reports.
                    if (string.IsNullOrEmpty(parent))
                        throw new IOException("请选择文件或文件夹，不能拖入整个盘符。");
                    // Each item becomes its own source rooted at its parent folder, so items from
                    // different folders can be uploaded in one preview.
                    return new UploadSource(parent, "", [Path.GetFileName(path)]);
                }).ToArray();
            // The real items travel in sources; the preview stays hidden and is queued only if the
            // window is still open and the preview can queue.
            await PreviewAsync(TransferDirection.Upload, ["external"], null, folder ?? _remotePath,
                sources, showPreview: false);
            if (!_closing && _preview?.CanQueue == true) await EnqueuePreviewAsync(true);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException)
        {
            // Only path and file-system errors are caught; other exceptions propagate. Any partial
            // preview is cleared and only the exception type name is logged.
            ClearPreview();
            Log($"无法读取拖入项目，请检查路径和访问权限（{ex.GetType().Name}）。");
        }
    }

    // MARK: - File manager footer actions

    private void ExitMenuClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // MARK: - Path bookmarks

    private IEnumerable<string> FavoritePaths(bool local) => _bookmarks.Items
        .Where(item => local ? item.Endpoint is null
            : _activeSite is not null && item.Endpoint == EndpointIdentity(_activeSite))
        .Select(item => item.Path);

    private async Task SaveFavoriteAsync(bool local, bool remove)
    {
        if (!local && _activeSite is null) return;
        // Local bookmarks use a null endpoint; remote ones are keyed by the active site's
        // identity.
        var endpoint = local ? (EndpointKey?)null : EndpointIdentity(_activeSite);
        // Local paths are normalized and compared ignoring case, remote paths exactly. This
        // matches how ShowFavorites decides whether the current folder is already saved.
        var path = local ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(_localPath)) : _remotePath;
        var comparer = local ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // items keeps every bookmark except the current path for this endpoint. For removal that
        // is the final list; otherwise the path is appended at the end.
        var items = _bookmarks.Items.Where(item =>
            item.Endpoint != endpoint || !comparer.Equals(item.Path, path)).ToList();
        if (!remove)
        {
            // If the path is already saved, the method returns without writing or logging.
            if (_bookmarks.Items.Any(item => item.Endpoint == endpoint && comparer.Equals(item.Path, path)))
                return;
            items.Add(new DirectoryBookmark(path, endpoint));
        }
        var updated = _bookmarks with { Items = items };
        // The in-memory list is replaced only after the save completes, so a failed save leaves
        // _bookmarks unchanged.
        await _store.SaveAsync("bookmarks", updated);
        _bookmarks = updated;
        Log(UiLanguage.Text(remove ? "已取消收藏" : "已收藏当前目录"));
    }

    private async Task ManageFavoritesAsync(bool local)
    {
        if (!local && _activeSite is null) return;
        var endpoint = local ? (EndpointKey?)null : EndpointIdentity(_activeSite);
        // The dialog receives only this endpoint's bookmarks.
        var dialog = new FavoritesDialog(_bookmarks.Items.Where(item => item.Endpoint == endpoint)) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Swaps this endpoint's bookmarks for the dialog's list, placing them after the entries of
        // other endpoints.
        var updated = _bookmarks with { Items = [.. _bookmarks.Items.Where(item => item.Endpoint != endpoint), .. dialog.Items] };
        await _store.SaveAsync("bookmarks", updated);
        _bookmarks = updated;
        Log(UiLanguage.Text("收藏已更新"));
    }

    private void RemoteFavoritesClick(object sender, RoutedEventArgs e)
    {
        ShowFavorites((Button)sender, local: false);
    }

    private void ShowFavorites(Button anchor, bool local)
    {
        if (_operation is not null || _closing) return;
        // Captured now, so a bookmark click opens against the session the menu was built for even
        // if _remote changes while the menu is open.
        var session = _remote;
        var menu = new ContextMenu { PlacementTarget = anchor };
        var path = local ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(_localPath)) : _remotePath;
        var comparer = local ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var paths = FavoritePaths(local).ToArray();
        // The first item toggles: when the current folder is already a bookmark, it offers removal
        // instead of saving.
        var remove = paths.Contains(path, comparer);
        var save = new MenuItem
        {
            Header = UiLanguage.Text(remove ? "取消收藏当前目录" : "收藏当前目录"),
            Icon = ActionIcon("star"), IsEnabled = local || session is not null
        };
        save.Click += async (_, _) => await SaveFavoriteAsync(local, remove);
        menu.Items.Add(save);
        menu.Items.Add(new Separator());
        foreach (var bookmarkPath in paths)
        {
            // paths came from the same bookmark list and endpoint filter, so a matching entry is
            // found here by exact path comparison.
            var bookmark = _bookmarks.Items.First(item => item.Path == bookmarkPath && item.Endpoint == (local ? (EndpointKey?)null : EndpointIdentity(_activeSite!)));
            var item = new MenuItem { Header = bookmark.DisplayName, ToolTip = bookmarkPath, Icon = ActionIcon("open") };
            item.Click += async (_, _) => await OpenPathAsync(bookmarkPath, session, local);
            menu.Items.Add(item);
        }
        if (paths.Length == 0)
        {
            menu.Items.Add(new MenuItem { Header = UiLanguage.Text("暂无收藏"), IsEnabled = false });
        }
        // Managing depends on an active site rather than a live session, so remote bookmarks can
        // be edited while disconnected.
        var manage = new MenuItem { Header = UiLanguage.Text("管理收藏…"), IsEnabled = local || _activeSite is not null };
        manage.Click += async (_, _) => await ManageFavoritesAsync(local);
        menu.Items.Add(new Separator()); menu.Items.Add(manage);
        if (local)
        {
            var system = new MenuItem { Header = UiLanguage.Text("系统目录"), Icon = ActionIcon("open") };
            var places = new List<(string Title, string Path)>
            {
                ("桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
                ("文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                ("用户目录", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            };
            // Each drive's root name serves as both title and path, and is passed through
            // UiLanguage.Text like the other titles.
            places.AddRange(DriveInfo.GetDrives()
                .Select(d => (d.Name, d.Name)));
            // Special folders that resolve to an empty string are skipped.
            foreach (var place in places.Where(place => !string.IsNullOrEmpty(place.Path)))
            {
                var item = new MenuItem { Header = UiLanguage.Text(place.Title), ToolTip = place.Path };
                // System places open locally with no session.
                item.Click += async (_, _) => await OpenPathAsync(place.Path, null, true);
                system.Items.Add(item);
            }
            menu.Items.Add(new Separator()); menu.Items.Add(system);
        }
        // A new menu is built on each click, so its entries reflect the current bookmarks and
        // folder.
        anchor.ContextMenu = menu;
        menu.IsOpen = true;
    }

    // MARK: - Toolbar accessibility

    private void SetStopLabel(string description)
    {
        // Picks the stop label from the running operation's description. An exact match on the
        // queue description gives the transfer label, and a connect keyword gives the connect
        // label. Read, refresh, preview or switch keywords give the loading label; anything else
        // gets the generic label.
        var stopping = description == "执行队列" ? "停止传输"
            : description.Contains("连接") ? "停止连接"
            : description.Contains("读取") || description.Contains("刷新") || description.Contains("预览") || description.Contains("切换")
                ? "停止加载" : "停止操作";
        // Single throws unless the panel holds exactly one TextBlock, which is the shape
        // InitializeToolbarIcons builds.
        if (CancelButton.Content is StackPanel panel)
            panel.Children.OfType<TextBlock>().Single().Text = UiLanguage.Text(stopping);
        StopMenu.Header = UiLanguage.Text(stopping);
        // Only the transfer label gets a longer tooltip, which says finished files are kept.
        CancelButton.ToolTip = UiLanguage.Text(stopping == "停止传输"
            ? "停止当前传输，已完成的文件保留"
            : stopping);
        // Overwrites the automation name set by InitializeToolbarIcons, so screen readers hear the
        // current stop label.
        AutomationProperties.SetName(CancelButton, UiLanguage.Text(stopping));
    }

    // MARK: - File-row context menus

    private void InitializeFileMenus()
    {
        foreach (var grid in new[] { LocalFiles, RemoteFiles })
        {
            // Each grid starts with an empty menu that PopulateFileMenu refills on every opening.
            grid.ContextMenu = new ContextMenu();
            grid.PreviewMouseRightButtonDown += FileRightButtonDown;
            // 菜单在对应列表的绑定行完成更新之后才会打开；只在需要时读取该列表的真实选择。
            grid.ContextMenuOpening += (_, _) => PopulateFileMenu(grid);
        }
    }

    // WinForms 在处理右键前先选中命中行；WPF 需要在菜单创建前保持同一契约。
    private void FileRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var grid = (DataGrid)sender;
        // Resolves the row under the pointer; blank space gives null, which clears the selection.
        var row = ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) as DataGridRow;
        SelectContextRow(grid, row?.Item as FileRow);
    }

    private static void SelectContextRow(DataGrid grid, FileRow? row)
    {
        // 空白区不新建选择；命中未选择行时只选择该行，命中已选择行时保留多选。
        if (row is null) grid.UnselectAll();
        else if (!grid.SelectedItems.Contains(row))
        {
            grid.UnselectAll(); grid.SelectedItem = row;
        }
        // Focus moves to the clicked grid so keyboard commands act on the same grid as the menu.
        grid.Focus();
    }

    private void PopulateFileMenu(DataGrid grid)
    {
        var local = grid == LocalFiles;
        // Snapshot of the selection when the menu opens; the command lambdas use this array, not
        // the live selection.
        var selected = grid.SelectedItems.Cast<FileRow>().ToArray();
        var menu = grid.ContextMenu!;
        menu.Items.Clear();
        // Commands are enabled only when idle and not closing, and on the remote grid only while
        // connected.
        var active = _operation is null && !_closing && (local || _remote is not null);
        var singleFolder = selected.Length == 1 && selected[0].IsDirectory;
        // 本地上传和远端下载都已收进资源表右键菜单；右键仍先选中命中行，再提供本行操作。
        Action<string, string, bool, Func<Task>> action = (title, icon, enabled, command) => AddFileMenuItem(menu, local, title, icon, enabled, command);
        // Transfer also needs a session on the local grid, since uploads go to the remote side.
        action(local ? "上传" : "下载", "transfer", active && _remote is not null && selected.Length != 0,
            () => TransferContextAsync(local, selected));
        action("打开文件夹", "open", active && singleFolder, () => OpenPathAsync(selected[0].FullPath, _remote, local));
        // Rename needs exactly one selected row whose Kind is the file or folder value.
        var canRename = active && selected.Length == 1
            && selected[0].Kind is "文件" or "文件夹";
        action("重命名", "rename", canRename, () => EditFileNameAsync(local, selected[0]));
        action("新建文件夹", "mkdir", active, () => EditFileNameAsync(local, null));
        menu.Items.Add(new Separator());
        // Copying paths needs only a selection, so it stays available while busy or disconnected.
        action("复制完整路径", "copy", selected.Length != 0, () => CopySelectedPathsAsync(selected));
        if (local) action("在资源管理器中定位", "explore", active && selected.Length == 1, () => RevealInExplorerAsync(selected));
        menu.Items.Add(new Separator());
        action("全选", "select-all", active && grid.Items.Count > 0, () => SelectAllFilesAsync(grid));
        // Delete requires every selected row to have the file or folder Kind.
        action("删除", "delete", active && selected.Length != 0
            && selected.All(row => row.Kind is "文件" or "文件夹"), () => DeleteSelectedFilesAsync(local, selected));
        action("刷新", "refresh", active, () => RefreshFilesAsync(local));
        action("返回上级目录", "parent", active, () => OpenParentFolderAsync(local));
    }

    private static string FileIconName(string name, bool directory)
    {
        if (directory) return "folder-fill";
        // Lowercasing makes the match case-insensitive, so photo.JPG maps to file-earmark-image;
        // unlisted extensions get the generic icon.
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "file-earmark-zip",
            ".png" or ".jpg" or ".gif" or ".svg" or ".ico" or ".bmp" or ".jpeg" or ".webp" => "file-earmark-image",
            ".php" or ".sql" or ".css" or ".xml" or ".js" or ".ts" or ".cs" or ".html" or ".json" => "file-earmark-code",
            ".txt" or ".ini" or ".log" or ".md" or ".conf" => "file-earmark-text",
            _ => "file-earmark"
        };
    }

    internal Image ActionIcon(string action)
    {
        // Maps action names to icon keys; unlisted names such as star or upload are used as keys
        // directly.
        var key = action switch
        {
            "open" or "explore" => "folder2-open", "copy" => "clipboard", "select-all" => "check2-square",
            "delete" => "trash", "rename" => "pencil", "mkdir" => "folder-fill", "refresh" => "arrow-clockwise",
            "parent" => "arrow-up", _ => action
        };
        // FindResource throws when no Bi- resource exists for the key.
        var icon = new Image
        {
            Source = (ImageSource)FindResource($"Bi-{key}"),
            Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center
        };
        // Dims the icon to 35% opacity whenever its host disables it, and restores it when enabled
        // again.
        icon.IsEnabledChanged += (_, _) => icon.Opacity = icon.IsEnabled ? 1 : 0.35;
        return icon;
    }

    // MARK: - Toolbar icons and labels

    private void InitializeToolbarIcons()
    {
        // Each tuple gives the button, its icon action and its label text.
        foreach (var (button, icon, text) in new[]
        {
            (CopyLogButton, "copy", "复制"), (ClearLogButton, "delete", "清空"),
            (ConnectButton, "plug", "连接"),
            (NewSiteButton, "plus-circle", "新连接"), (ManageSitesButton, "folder2-open", "站点管理"),
            (CancelButton, "x-circle", "停止传输"), (LocalRefreshButton, "arrow-clockwise", "刷新"),
            (RemoteRefreshButton, "arrow-clockwise", "刷新"), (LocalUpButton, "arrow-up", "上级"),
            (LocalFavoritesButton, "star", "收藏"),
            (RemoteFavoritesButton, "star", "收藏"),
            (LocalHistoryButton, "clock-history", "最近访问"), (RemoteHistoryButton, "clock-history", "最近访问"),
            (RemoteUpButton, "arrow-up", "上级"), (ChooseLocalButton, "folder2-open", "选择目录")
        })
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var image = ActionIcon(icon);
            image.Margin = new Thickness(0, 0, 5, 0);
            panel.Children.Add(image);
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            button.Content = panel;
            // The label also becomes the automation name, so icon-plus-text buttons keep a
            // readable name.
            AutomationProperties.SetName(button, text);
        }
        UploadMenu.Icon = ActionIcon("upload"); DownloadMenu.Icon = ActionIcon("download"); RulesMenu.Icon = ActionIcon("gear");
    }

    // MARK: - Native layout persistence

    private WorkspaceLayout CaptureLayout()
    {
        // Each column width is clamped to 20–4000 before saving.
        double[] Columns(DataGrid grid) => grid.Columns.Select(c => Math.Clamp(c.ActualWidth, 20, 4000)).ToArray();
        // The queue share is refreshed only while the log is split; otherwise the last split share
        // is kept. For example, queue 600 and log 400 give 0.6. Math.Max(1, …) avoids dividing by
        // zero before layout has run.
        if (SplitLogMenu.IsChecked) _savedQueueFraction = Math.Clamp(QueueWidth.ActualWidth / Math.Max(1, QueueWidth.ActualWidth + LogColumn.ActualWidth), 0.1, 0.9);
        // LocalFraction is the local pane's share of both panes, clamped to 0.1–0.9; for example,
        // 300 and 700 give 0.3.
        return new WorkspaceLayout
        {
            SplitLog = SplitLogMenu.IsChecked,
            LocalFraction = Math.Clamp(LocalPaneWidth.ActualWidth / Math.Max(1, LocalPaneWidth.ActualWidth + RemotePaneWidth.ActualWidth), 0.1, 0.9),
            QueueFraction = _savedQueueFraction,
            QueueHeight = Math.Clamp(QueueHeight.ActualHeight, 160, 2000),
            TreeWidth = Math.Clamp(TreeWidth.ActualWidth, 100, 2000),
            LocalColumns = Columns(LocalFiles), RemoteColumns = Columns(RemoteFiles), QueueColumns = Columns(QueueRows)
        };
    }

    private void ApplyLayout(WorkspaceLayout layout)
    {
        void Columns(DataGrid grid, double[] widths)
        {
            // Saved widths are applied only when the column count matches; otherwise that grid
            // keeps its current widths.
            if (widths.Length != grid.Columns.Count) return;
            for (var i = 0; i < widths.Length; i++) grid.Columns[i].Width = new DataGridLength(widths[i]);
        }
        // Validate runs before any saved value is applied.
        layout.Validate();
        // Star units keep the pane ratio as the window resizes: 0.3 becomes 0.3* and 0.7*.
        LocalPaneWidth.Width = new GridLength(layout.LocalFraction, GridUnitType.Star);
        RemotePaneWidth.Width = new GridLength(1 - layout.LocalFraction, GridUnitType.Star);
        // The saved height is capped at half the window height, but the cap never goes below 160.
        // In a 600-pixel window, a saved 500 becomes 300.
        QueueHeight.Height = new GridLength(Math.Min(layout.QueueHeight, Math.Max(160, ActualHeight * 0.5)));
        // The tree width is capped at a quarter of the window width, but the cap never goes below
        // 100.
        TreeWidth.Width = new GridLength(Math.Min(layout.TreeWidth, Math.Max(100, ActualWidth * 0.25)));
        // The fraction and checked state are restored before SplitLogClick runs, so the handler
        // sees the saved values.
        _savedQueueFraction = layout.QueueFraction; SplitLogMenu.IsChecked = layout.SplitLog;
        SplitLogClick(this, new RoutedEventArgs());
        Columns(LocalFiles, layout.LocalColumns); Columns(RemoteFiles, layout.RemoteColumns); Columns(QueueRows, layout.QueueColumns);
    }

    private async Task LoadLayoutAsync()
    {
        // A missing layout leaves the default layout in place.
        try { if (await _store.LoadAsync<WorkspaceLayout>("layout") is { } layout) ApplyLayout(layout); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Saving is turned off so SaveLayoutAsync cannot overwrite the unreadable file.
            _layoutWritable = false; Log("布局文件无法读取，使用默认布局；原文件已保留。");
        }
    }

    private async Task SaveLayoutAsync()
    {
        if (_layoutWritable) await _store.SaveAsync("layout", CaptureLayout());
    }
}
