/*
 * Runs the local folder tree, the file-pane behaviour (pane highlighting, selection summaries and
 * keyboard shortcuts) and new-folder/rename for both the local disk and the connected remote
 * session, plus a self-check that exercises the transfer history tabs against a loopback server.
 * Tree nodes load their children lazily on expansion, and a per-node in-flight task lets
 * overlapping expansions share one listing. Shortcuts go through the file context menu: the menu
 * is rebuilt and the matching tagged item is clicked only if enabled, so shortcuts follow the
 * menu's enablement rules. Rename and new-folder show a validating modal dialog, then run
 * ChangeEntryAsync inside RunOperationAsync, which checks again, applies the change and reloads
 * the pane.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Seeds one journal batch with five entries in different states: failed-retryable, pending,
    /// canceled, skipped, and a failed entry carrying a recovery checkpoint. It then drives the
    /// tabs and menus, reporting named results through check and screenshots through capture. The
    /// finally block removes the batch and restores the language even when a step throws.
    /// </summary>
    private async Task VerifyTransferTabsAsync(string testDirectory, Action<bool, string> check, Func<string, Task> capture)
    {
        if (_remote is null || _activeSite?.Host != "127.0.0.1") throw new InvalidOperationException("Loopback required.");
        var language = UiLanguage.Language;
        var downloadDirectory = Path.Combine(testDirectory, "history-download");
        Directory.CreateDirectory(downloadDirectory);
        var local = _activeSite with { LocalDirectory = downloadDirectory, RemoteDirectory = _remotePath, FileMode = FileTransferMode.Binary };
        var retry = DownloadSelection(local, "tabs-retry.txt") with { Status = QueueStatus.NeedsAttention, Detail = "无法读取，请检查权限或路径" };
        var pending = DownloadSelection(local, "leave-waiting.txt");
        var canceled = DownloadSelection(local, "leave-stopped.txt") with { Status = QueueStatus.Canceled };
        var skipped = DownloadSelection(local, "excluded.txt") with { Status = QueueStatus.Skipped, Detail = "按规则跳过" };
        // This item is marked as already planned, with a 42-byte file source and a present target.
        // The next line pairs it with a checkpoint naming stage and backup paths, so it should
        // appear as a recovery case.
        var invalid = DownloadSelection(local, "needs-recovery.txt").Item with { NeedsPlanning = false, Source = new EntryMetadata(EntryKind.File, 42, null), Target = new TargetObservation(TargetPresence.Present, null) };
        var unsafeEntry = new QueueEntry(invalid, QueueStatus.NeedsAttention, null, new TransferCheckpoint(invalid.Id, TransferPhase.NeedsAttention, Path.Combine(downloadDirectory, "retained-stage"), Path.Combine(downloadDirectory, "retained-backup"), "Synthetic recovery record"), "需核查目标与备份");
        var batch = new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, local, PolicyNames.ToLayer(TransferPolicySnapshot.Create(TransferDirection.Download, new() { Conflict = ConflictPolicy.Overwrite })), [retry, pending, canceled, skipped, unsafeEntry]);
        await _journal.AddAsync(batch);
        try
        {
            UiLanguage.Language = "zh-CN"; UiLanguage.Apply(this);
            ShowBottomTab(QueueTab);
            // The queue tab should list only the pending and canceled entries; the failed, skipped
            // and recovery entries belong to other tabs.
            check(QueueRowIds().SetEquals([pending.Item.Id, canceled.Item.Id]), "desktop-tabs-queue-excludes-finished-and-failed");
            await capture("transfer-tabs-queue.png");
            ShowBottomTab(CompletedTab);
            check(QueueRowIds().Contains(skipped.Item.Id) && QueueRows.Items.Cast<QueueRow>().All(row => FindQueueEntry(row.ItemId).Status is QueueStatus.Skipped or QueueStatus.Completed), "desktop-tabs-completed-includes-skips-only");
            await capture("transfer-tabs-completed.png");
            ShowBottomTab(FailedTab);
            // The failed tab holds the retryable entry and the recovery entry, but not the
            // canceled one.
            check(QueueRowIds().SetEquals([retry.Item.Id, invalid.Id]), "desktop-tabs-failed-separates-review-from-stopped");
            SelectQueueItem(invalid.Id); PopulateQueueMenu();
            // For the entry with a checkpoint, the rebuilt context menu must offer neither a retry
            // nor a resume item.
            check(!QueueRows.ContextMenu.Items.OfType<MenuItem>().Any(menu => menu.Tag as string is "retry" or "resume"), "desktop-tabs-published-failure-never-blind-retries");
            SelectQueueItem(retry.Item.Id);
            // Switching away and back checks that the selected row is restored.
            ShowBottomTab(CompletedTab); ShowBottomTab(FailedTab);
            check((QueueRows.SelectedItem as QueueRow)?.ItemId == retry.Item.Id, "desktop-tabs-selection-survives-switch");
            // The remote file does not exist yet, so this first retry is expected to fail and
            // leave the entry NeedsAttention while the pending entry stays untouched.
            await RetryFromMenuAsync();
            check(FindQueueEntry(retry.Item.Id).Status is QueueStatus.NeedsAttention && FindQueueEntry(pending.Item.Id).Status == QueueStatus.Pending, "desktop-tabs-retry-failure-stops-with-other-work-untouched");
            ShowBottomTab(FailedTab); SelectQueueItem(retry.Item.Id); PopulateQueueMenu(); await capture("transfer-tabs-failed.png");
            // Creates the remote file with CreateNew, so the second retry downloads real content,
            // and the local text is then compared with the uploaded text.
            var upload = Path.Combine(testDirectory, "tabs-source.txt"); await File.WriteAllTextAsync(upload, "transfer history content 日本語");
            await _remote.UploadAsync(upload, retry.Item.RemotePath, TransferWriteMode.CreateNew);
            await RetryFromMenuAsync();
            check(FindQueueEntry(retry.Item.Id).Status == QueueStatus.Completed && await File.ReadAllTextAsync(retry.Item.LocalPath) == await File.ReadAllTextAsync(upload), "desktop-tabs-retry-downloads-real-content");
            check(FindQueueEntry(pending.Item.Id).Status == QueueStatus.Pending && FindQueueEntry(canceled.Item.Id).Status == QueueStatus.Canceled, "desktop-tabs-retry-does-not-start-unselected-tasks");
            // Reinitialising the journal reloads it from persistence, so the following checks
            // cover what survives a reload.
            await _journal.InitializeAsync();
            ShowBottomTab(FailedTab);
            check(!QueueRowIds().Contains(retry.Item.Id) && QueueRowIds().Contains(invalid.Id), "desktop-tabs-success-leaves-failure-list-after-reload");
            ShowBottomTab(CompletedTab);
            check(QueueRowIds().Contains(retry.Item.Id), "desktop-tabs-retried-success-retained-after-reload");
            foreach (var shownLanguage in new[] { "zh-CN", "en-US", "ja-JP" })
            {
                UiLanguage.Language = shownLanguage; UiLanguage.Apply(this); RefreshQueue();
                // Each tab header is compared with the translation of its source string in the
                // language just applied.
                check(new TabItem[] { QueueTab, CompletedTab, FailedTab, LogTab }.Select(tab => (string)tab.Header).SequenceEqual(new[] { "队列", "传输完成", "传输失败", "操作日志" }.Select(UiLanguage.Text)), "desktop-tabs-language-" + shownLanguage);
                await capture("transfer-tabs-" + shownLanguage + ".png");
            }
            UiLanguage.Language = "zh-CN"; UiLanguage.Apply(this);
            ShowBottomTab(CompletedTab); SelectQueueItem(retry.Item.Id); PopulateQueueMenu();
            // Clicks clear-all on the Completed tab, and awaiting _queueMenuAction waits for the
            // work the click started. The check then requires the pending entry and the recovery
            // checkpoint to remain.
            QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(menu => (string?)menu.Tag == "clear-all").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _queueMenuAction;
            check(QueueRows.Items.Count == 0 && FindQueueEntry(pending.Item.Id).Status == QueueStatus.Pending && FindQueueEntry(invalid.Id).Checkpoint == unsafeEntry.Checkpoint, "desktop-tabs-clear-completed-preserves-pending-and-recovery");
            check(File.Exists(retry.Item.LocalPath) && await _remote.StatAsync(retry.Item.RemotePath) is not null, "desktop-tabs-clear-history-preserves-real-files");
            ShowBottomTab(QueueTab);
            // While a transfer scope is open, progress is set to 42, and switching to the
            // now-empty Completed tab must leave it unchanged.
            using (BeginTransferControl())
            {
                BeginFileProgress(invalid, TransferPhase.Staged);
                TransferProgressBar.Value = 42;
                ShowBottomTab(CompletedTab);
                check(TransferProgressBar.Value == 42, "desktop-tabs-empty-history-does-not-reset-active-progress");
            }
            // Turns split log off, then forces an IOException through RunOperationAsync; the
            // failure must select the log tab.
            SplitLogMenu.IsChecked = false;SplitLogClick(this, new RoutedEventArgs());await RunOperationAsync("测试错误页签", _ => throw new IOException("Synthetic UI routing failure"));
            check(BottomTabs.SelectedItem == LogTab, "desktop-tabs-errors-open-log-not-completed");
        }
        finally
        {
            // Removes all five seeded entries by id.
            await _journal.RemoveAsync(batch.Entries.Select(entry => entry.Item.Id).ToHashSet());
            UiLanguage.Language = language; UiLanguage.Apply(this); ShowBottomTab(QueueTab);
        }

        // Rebuilds the queue menu for the current selection and clicks its first retry item; First
        // throws if the menu has none.
        async Task RetryFromMenuAsync()
        {
            PopulateQueueMenu();
            QueueRows.ContextMenu.Items.OfType<MenuItem>().First(menu => (string?)menu.Tag == "retry").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _queueMenuAction;
        }
    }

    private void InitializeLocalTree()
    {
        // Focusing the tree makes the local side the navigation target.
        LocalDirectoryTree.GotKeyboardFocus += (_, _) => _navigationLocal = true;
        List<(string Label, string Path)> roots =
        [
            ("桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("用户目录", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
        ];
        // Each drive uses its name as both label and path.
        roots.AddRange(DriveInfo.GetDrives().Select(drive => (drive.Name, drive.Name)));
        // Special folders that resolve to an empty path are skipped.
        foreach (var (label, path) in roots.Where(root => !string.IsNullOrWhiteSpace(root.Path)))
            LocalDirectoryTree.Items.Add(NewLocalNode(label, path));
    }

    private LocalTreeNode NewLocalNode(string label, string path)
    {
        // Stores the full path, so comparisons with _localPath use the same form.
        var node = new LocalTreeNode(label, System.IO.Path.GetFullPath(path));
        node.Expanded += async (_, e) =>
        {
            // Expanded bubbles up from child nodes, so the OriginalSource check makes each handler
            // load only its own node; expansions during shutdown are ignored.
            if (!ReferenceEquals(e.OriginalSource, node) || _closing) return;
            try { await LoadTreeChildrenAsync(node, CancellationToken.None); }
            catch (OperationCanceledException) { }
        };
        return node;
    }

    private async Task LoadTreeChildrenAsync(LocalTreeNode node, CancellationToken token)
    {
        // A second caller during a load waits on the same task (cancellable through its own token)
        // instead of starting another listing.
        if (node.Loading is not null) { await node.Loading.WaitAsync(token); return; }
        if (node.ChildrenLoaded || _closing) return;
        node.Loading = LoadCoreAsync();
        // Loading is cleared in finally, so a failed or cancelled load does not block later
        // expansions.
        try { await node.Loading; } finally { node.Loading = null; }
        async Task LoadCoreAsync()
        {
            if (node.ChildrenLoaded || _closing) return;
            try
            {
                // Clears any earlier children before adding the listed subdirectories.
                node.Items.Clear();
                foreach (var entry in await LocalDirectoryListing.ListSafeDirectoriesAsync(node.DirectoryPath, token))
                    node.Items.Add(NewLocalNode(entry.Name, entry.FullPath));
                node.ChildrenLoaded = true;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // On failure the node gets one child that shows the error and points at the same
                // directory. ChildrenLoaded stays false, so the next expansion tries again;
                // cancellation is not caught here.
                node.Items.Clear();
                node.Items.Add(NewLocalNode("无法读取此目录：" + SafeErrorName(exception), node.DirectoryPath));
            }
        }
    }

    private async void LocalTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Ignores changes made while the tree is being synced, during shutdown, while another
        // operation runs, or when the node already matches the current local path, compared
        // case-insensitively.
        if (_syncingTree || _closing || _operation is not null ||
            e.NewValue is not LocalTreeNode node || string.Equals(_localPath, node.DirectoryPath, StringComparison.OrdinalIgnoreCase)) return;
        await RunOperationAsync("读取目录树选择", token => LoadLocalAsync(node.DirectoryPath, token));
    }

    private void InitializeWorkspaceUx()
    {
        foreach (var grid in new[] { LocalFiles, RemoteFiles })
        {
            // The summary is refreshed on every selection change in either grid.
            grid.SelectionChanged += (_, _) => UpdateFileSummary(grid);
            grid.PreviewKeyDown += FileShortcut;
            grid.GotKeyboardFocus += (_, _) => HighlightPane(grid == LocalFiles);
            grid.PreviewMouseDown += (_, _) => HighlightPane(grid == LocalFiles);
            // Each row's tooltip is bound to its FullPath.
            grid.RowStyle = PathTooltipStyle(typeof(DataGridRow), nameof(FileRow.FullPath));
        }

        LocalPathBox.GotKeyboardFocus += (_, _) => HighlightPane(true);
        LocalDirectoryTree.GotKeyboardFocus += (_, _) => HighlightPane(true);
        RemotePathBox.GotKeyboardFocus += (_, _) => HighlightPane(false);
        // Queue rows show their Target as a tooltip.
        QueueRows.RowStyle = PathTooltipStyle(typeof(DataGridRow), nameof(QueueRow.Target));
        SiteSelector.SelectionChanged += (_, _) => UpdateConnectionCommands();
        HighlightPane(true);
    }

    private static Style PathTooltipStyle(Type type, string path)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(ToolTipProperty, new Binding(path)));
        return style;
    }

    private void HighlightPane(bool local)
    {
        _navigationLocal = local;
        // The active pane gets a SteelBlue border and the other a fixed light colour.
        LocalPane.BorderBrush = local ? Brushes.SteelBlue : new SolidColorBrush(Color.FromRgb(200, 211, 222));
        RemotePane.BorderBrush = !local ? Brushes.SteelBlue : new SolidColorBrush(Color.FromRgb(200, 211, 222));
    }

    private void UpdateFileSummary(DataGrid grid)
    {
        var rows = grid.Items.OfType<FileRow>().ToArray();
        var selected = grid.SelectedItems.OfType<FileRow>().ToArray();
        var directories = rows.Count(row => row.IsDirectory);
        // Sums in decimal so large totals cannot overflow; directories are excluded and unknown
        // sizes count as 0.
        var sizedSelectedBytes = selected.Where(row => !row.IsDirectory).Sum(row => (decimal)(row.Bytes ?? 0));
        var summary = string.Format(UiLanguage.Text("{0} 个文件，{1} 个文件夹 · 已选 {2} 项"), rows.Length - directories, directories, selected.Length);
        // The total is clamped to long.MaxValue, and the note is added when any selected row is a
        // directory or has no size. For example, a 10-byte file plus one folder shows 10 bytes
        // with the note.
        if (selected.Length > 0) summary += " · " + FormatSize((long)Math.Min(long.MaxValue, sizedSelectedBytes)) + (selected.Any(row => row.IsDirectory || row.Bytes is null) ? " " + UiLanguage.Text("（不含目录及未知大小）") : "");
        var text = grid == LocalFiles ? LocalSummary : RemoteSummary;
        text.Text = summary;
        text.ToolTip = summary;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // Transfer commands depend on the selection, so they are refreshed here.
        UpdateTransferCommands();
    }

    private void FileShortcut(object sender, KeyEventArgs e)
    {
        if (_operation is not null || _closing) return;
        var grid = (DataGrid)sender;
        // F2 renames, Insert makes a folder, Delete deletes and Ctrl+T transfers; any other
        // modifier combination gives null.
        var id = e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None ? "rename" : e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.None ? "mkdir" : e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None ? "delete" : e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.Control ? "transfer" : null;
        if (id is null) return;
        PopulateFileMenu(grid);
        var item = grid.ContextMenu.Items.OfType<MenuItem>().FirstOrDefault(candidate => Equals(candidate.Tag, id));
        // The key is marked handled only when the item is enabled, so a disabled action leaves the
        // key to the grid.
        if (item?.IsEnabled == true) { e.Handled = true; item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); }
    }

    private async Task EditFileNameAsync(bool local, FileRow? row)
    {
        if (!local && _remote is null) return;
        // A null row means new folder, which picks the title here and the operation name below.
        var dialog = new Window { Title = UiLanguage.Text(row is null ? "新建文件夹" : "重命名"), Owner = this, Width = 430, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = DialogUi.Panel(dialog);
        var input = new TextBox { Name = "EntryName", Text = row?.Name ?? "", MaxLength = 255 };
        DialogUi.Add(panel, UiLanguage.Text("名称"), input);
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        // The confirm click closes the dialog with true only when the name is valid; otherwise the
        // error text is shown and the dialog stays open.
        DialogUi.Buttons(panel, dialog, "取消修改").Click += (_, _) =>
        {
            if (!ValidEntryName(input.Text)) { error.Text = UiLanguage.Text("请输入有效名称，不包含路径或特殊字符。"); return; }
            dialog.DialogResult = true;
        };
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        if (dialog.ShowDialog() != true) return;
        await RunOperationAsync(row is null ? "新建文件夹" : "重命名", token => ChangeEntryAsync(local, row, input.Text, token));
    }

    /// <summary>
    /// A name must not be blank, longer than 255 characters, "." or "..", or end in a dot or space,
    /// and must have no invalid or control characters. Reserved device names are rejected alone or
    /// before a dot: "nul.txt" fails, "console" passes.
    /// </summary>
    private static bool ValidEntryName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 255 && name is not ("." or "..") &&
        !name.EndsWith('.') && !name.EndsWith(' ') && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        !name.Any(char.IsControl) && !Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase);

    private async Task ChangeEntryAsync(bool local, FileRow? row, string name, CancellationToken token)
    {
        // Validated again because this method does not rely on the dialog having run.
        if (!ValidEntryName(name)) throw new ArgumentException("Invalid entry name.");
        token.ThrowIfCancellationRequested();
        if (local)
        {
            var parent = System.IO.Path.GetFullPath(_localPath);
            var destination = System.IO.Path.Combine(parent, name);
            // Renaming to the exact same path does nothing.
            if (row?.FullPath == destination) return;
            // The collision check is skipped when the destination differs from the source only by
            // case, so "a.txt" can become "A.txt".
            if (!string.Equals(row?.FullPath, destination, StringComparison.OrdinalIgnoreCase) && (File.Exists(destination) || Directory.Exists(destination))) throw new IOException("Destination already exists.");
            if (row is null) Directory.CreateDirectory(destination);
            else
            {
                // The row must sit directly in the current folder. Both trimmed and untrimmed
                // parents are compared because GetDirectoryName drops the trailing separator
                // except at a root such as "C:\".
                var rowParent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(row.FullPath));
                if (!string.Equals(rowParent, parent.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(rowParent, parent, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Invalid selection.");
                // Reparse points are refused rather than moved.
                if ((File.GetAttributes(row.FullPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Links are not supported.");
                // File.Move is called with overwrite false, so a file appearing at the destination
                // after the check makes the move throw.
                if (row.IsDirectory) Directory.Move(row.FullPath, destination); else File.Move(row.FullPath, destination, false);
            }
            // Reloads the folder so the grid shows the change.
            await LoadLocalAsync(parent, token);
        }
        else
        {
            var session = _remote ?? throw new InvalidOperationException();
            // Trimming before joining avoids a double slash; at the root "/" this yields "/name".
            var target = _remotePath.TrimEnd('/') + "/" + name;
            if (row?.FullPath == target) return;
            // Any stat result at the target counts as an existing entry.
            if (await session.StatAsync(target, token) is not null) throw new IOException("Destination already exists.");
            if (row is null) await session.CreateDirectoryAsync(target, token);
            else
            {
                // The row must lie directly under the current remote path and its own name must
                // pass validation.
                if (row.FullPath != _remotePath.TrimEnd('/') + "/" + row.Name || !ValidEntryName(row.Name)) throw new IOException("Invalid selection.");
                var source = await session.StatAsync(row.FullPath, token);
                // Re-reads the source and throws if it is gone or its kind no longer matches the
                // row.
                if (source?.Kind != (row.IsDirectory ? RemoteEntryKind.Directory : RemoteEntryKind.File)) throw new IOException("Source changed.");
                await session.RenameAsync(row.FullPath, target, token);
            }
            await LoadRemoteAsync(_remotePath, token);
        }
        // Logs the outcome only after the change and the reload have both completed.
        Log(UiLanguage.Text(row is null ? "文件夹已创建" : "重命名完成"));
    }
}
