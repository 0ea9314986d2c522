/*
 * Backs the main window's file panes, log panel, connection handling, startup and shutdown. Most
 * user actions go through RunOperationAsync, which lets only one operation run at a time by
 * holding its cancellation source in _operation. It turns exceptions into status text and log
 * entries, and it completes _operationCompleted so WindowClosing can wait for the running work.
 * Log messages are classified, stored in _logEntries (at most 1000) and re-filtered into both the
 * coloured list and the plain text box on every change. The constructor builds the store, vault
 * and journal. InitializeAsync must run afterwards to load settings, layout, bookmarks and the
 * first local listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Asks for confirmation, then sends each row to the Recycle Bin inside a single operation and
    /// reloads the local listing. An empty array returns without showing the dialog.
    /// </summary>
    private async Task DeleteLocalFilesAsync(FileRow[] rows)
    {
        if ((rows.Length == 0)
            || MessageBox.Show(
                this,
                UiLanguage.Text("将所选项目移到回收站？") + $" ({rows.Length})",
                UiLanguage.Text("删除"),
                MessageBoxButton.YesNo
            ) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync("删除", async (token) =>
        {
            foreach (var row in rows)
            {
                // Cancellation is checked only between rows, so a deletion already in progress
                // finishes.
                token.ThrowIfCancellationRequested();
                // Each row must resolve, case-insensitively, to a direct child of the current
                // _localPath and must not be a reparse point. For example, with _localPath C:\Data
                // and Name "a.txt" only C:\Data\a.txt passes. Any mismatch throws for the whole
                // batch: rows deleted before it stay deleted and the reload below is skipped.
                var expected = Path.Combine(Path.GetFullPath(_localPath), row.Name);
                if (!string.Equals(Path.GetFullPath(row.FullPath), expected, StringComparison.OrdinalIgnoreCase)
                    || (File.GetAttributes(row.FullPath) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Invalid selection.");
                }

                if (row.IsDirectory)
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                        row.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin
                    );
                }
                else
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        row.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin
                    );
                }
            }

            // Reloads the listing only after every row has been deleted, so the pane reflects the
            // new contents.
            await LoadLocalAsync(_localPath, token);
        });
    }

    /// <summary>
    /// Moves the single LogPanel between the bottom tab and the side column. It is detached from
    /// one host before being assigned to the other, because a WPF element can have only one logical
    /// parent.
    /// </summary>
    private void SplitLogClick(object? sender, RoutedEventArgs args)
    {
        if (SplitLogMenu.IsChecked)
        {
            LogTab.Content = null;
            SideLog.Content = LogPanel;
            SideLog.Visibility = Visibility.Visible;
            LogTab.Visibility = Visibility.Collapsed;
            BottomTabs.SelectedIndex = 1;
            LogSplitterColumn.Width = new GridLength(5d);
            // Restores the saved split as star widths; the default 0.5 gives the queue and the log
            // equal halves.
            QueueWidth.Width = new GridLength(_savedQueueFraction, GridUnitType.Star);
            LogColumn.Width = new GridLength(1d - _savedQueueFraction, GridUnitType.Star);
            return;
        }

        // Records the queue's share of the width only when the log was docked at the side, clamped
        // to 0.1–0.9. Math.Max avoids dividing by zero when both columns measure 0. For example,
        // 600 and 200 give 0.75, while 50 and 950 give 0.05, which is clamped to 0.1.
        if (SideLog.Content is not null)
        {
            _savedQueueFraction = Math.Clamp(
                QueueWidth.ActualWidth / Math.Max(1d, QueueWidth.ActualWidth + LogColumn.ActualWidth),
                0.1,
                0.9
            );
        }
        SideLog.Content = null;
        LogTab.Content = LogPanel;
        SideLog.Visibility = Visibility.Collapsed;
        LogTab.Visibility = Visibility.Visible;
        LogColumn.Width = new GridLength(0d);
        LogSplitterColumn.Width = new GridLength(0d);
    }

    private void DetailedLogChanged(object? sender, RoutedEventArgs args)
    {
        // Returns early if either control is not yet created, which guards against calls made
        // before the window's controls exist.
        if ((LogBox is null) || (LogLines is null))
        {
            return;
        }

        // Detailed mode shows the plain text box; otherwise the coloured list is shown.
        LogBox.Visibility = DetailedLog.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        LogLines.Visibility = DetailedLog.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        RefreshLogFilter();
    }

    private void AppendLog(string message)
    {
        // The first matching test wins, so a message containing both "失败" and "完成" becomes "错误". A
        // message matching no test falls through to "信息".
        var kind = message.Contains("失败") || message.Contains("拒绝")
            ? "错误"
            : message.Contains("断开") || message.Contains("停止") || message.Contains("跳过")
                ? "提示"
                : message.Contains("完成") || message.Contains("成功") || message.Contains("已连接")
                    ? "成功"
                    : "信息";
        AddLogEntry(message, kind);
    }

    private void AppendDiagnostic(string message)
    {
        // Entries of this kind are hidden by RefreshLogFilter unless detailed logging is checked.
        AddLogEntry(message, "诊断");
    }

    private void AddLogEntry(string message, string kind)
    {
        // Only the displayed label is translated; the untranslated kind is stored so that
        // filtering compares against fixed keys.
        var text = $"[{DateTime.Now:HH:mm:ss}] [{UiLanguage.Text(kind)}] {message}";
        Brush brush = kind == "错误"
            ? Brushes.Firebrick
            : kind == "提示"
                ? Brushes.DarkGoldenrod
                : kind == "成功"
                    ? Brushes.DarkGreen
                    : Brushes.DarkSlateGray;
        _logEntries.Add(new LogLine(text, brush, kind));
        // Each add removes at most one entry, so the list never grows past 1000 and the oldest
        // lines go first.
        if (_logEntries.Count > 1000)
        {
            _logEntries.RemoveAt(0);
        }
        RefreshLogFilter();
    }

    private void LogFilterChanged(object? sender, RoutedEventArgs args)
    {
        RefreshLogFilter();
    }

    private void ClearLogSearchClick(object? sender, RoutedEventArgs args)
    {
        LogSearch.Clear();
        LogSearch.Focus();
    }

    /// <summary>
    /// Rebuilds both log views from _logEntries. It returns early if any control it reads is not
    /// yet created.
    /// </summary>
    private void RefreshLogFilter()
    {
        if ((LogLines is null) || (LogBox is null) || (LogSearch is null)
            || (LogLevelFilter is null) || (DetailedLog is null))
        {
            return;
        }

        // Index 0, or any unlisted index, yields null, which means every kind passes.
        string? kind = LogLevelFilter.SelectedIndex switch
        {
            1 => "错误",
            2 => "提示",
            3 => "成功",
            4 => "信息",
            _ => null,
        };
        // Diagnostics appear only in detailed mode. The search text is trimmed and matched
        // case-insensitively, and an empty search keeps every line because Contains("") is true.
        var lines = _logEntries
            .Where((row) =>
                (DetailedLog.IsChecked == true || row.Kind != "诊断")
                && ((kind is null) || row.Kind == kind)
                && row.Text.Contains(LogSearch.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        LogLines.ItemsSource = lines;
        LogBox.Text = string.Join(Environment.NewLine, lines.Select((row) => row.Text));
        if (lines.Length != 0)
        {
            // Scrolls both views to the newest matching line.
            LogLines.ScrollIntoView(lines[lines.Length - 1]);
        }
        LogBox.ScrollToEnd();
    }

    private void CopyLogClick(object? sender, RoutedEventArgs args)
    {
        try
        {
            // LogBox always holds the currently filtered lines, even while the list view is the
            // one shown. Clipboard.SetText throws COMException when another process holds the
            // clipboard.
            Clipboard.SetText(LogBox.Text);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            Log("剪贴板暂时被占用，请重试。");
        }
    }

    private void LogRightClick(object? sender, MouseButtonEventArgs args)
    {
        // Right-clicking an unselected line makes it the only selection, so the context menu acts
        // on it. Right-clicking an already selected line keeps a multi-line selection.
        if (args.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(LogLines, source) is ListBoxItem item
            && !item.IsSelected)
        {
            LogLines.SelectedItems.Clear();
            item.IsSelected = true;
        }
    }

    private void LogMenuOpened(object? sender, RoutedEventArgs args)
    {
        // Translates the menu each time it opens. The cast assumes the handler is attached only to
        // a ContextMenu.
        UiLanguage.Apply((ContextMenu)sender!);
    }

    private void CopySelectedLogClick(object? sender, RoutedEventArgs args)
    {
        // Copies the selected lines in display order, by walking Items rather than SelectedItems.
        // With nothing selected it falls back to the whole filtered text.
        var selected = LogLines.SelectedItems.Cast<LogLine>().ToHashSet();
        var text = selected.Count == 0
            ? LogBox.Text
            : string.Join(
                Environment.NewLine,
                LogLines.Items.Cast<LogLine>().Where(selected.Contains).Select((line) => line.Text)
            );
        try
        {
            Clipboard.SetText(text);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            Log("剪贴板暂时被占用，请重试。");
        }
    }

    private void ClearLogClick(object? sender, RoutedEventArgs args)
    {
        _logEntries.Clear();
        RefreshLogFilter();
    }

    private async void ReconnectClick(object? sender, RoutedEventArgs args)
    {
        await ReconnectAsync();
    }

    /// <summary>
    /// Prefers the connected site and otherwise uses the selected one. When a site is already
    /// connected, it reconnects to the current remote path rather than the site's saved directory.
    /// The `with` copy also substitutes the current local path without changing the stored profile.
    /// A null password ends the operation without connecting.
    /// </summary>
    private async Task ReconnectAsync()
    {
        var site = _activeSite ?? SiteSelector.SelectedItem as SiteProfile;
        if (site is null)
        {
            return;
        }

        var remotePath = _activeSite is not null ? _remotePath : site.RemoteDirectory;
        await RunOperationAsync("重新连接", async (token) =>
        {
            var password = await PasswordForAsync(site, token);
            if (password is null)
            {
                return;
            }
            await ConnectProfileAsync(
                site with { RemoteDirectory = remotePath, LocalDirectory = _localPath },
                password,
                token
            );
        });
    }

    /// <summary>
    /// Walks the exception and its inner chain, and the first recognised type decides the result.
    /// An identity mismatch returns null at once, so no reconnect is offered even if a socket error
    /// lies deeper. The SSH case matches the simple type name in any namespace. Unrecognised chains
    /// return null.
    /// </summary>
    private static string? ConnectionFailureReason(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is ServerIdentityMismatchException)
            {
                return null;
            }
            if (current is FluentFTP.Exceptions.FtpCommandException { CompletionCode: "421" })
            {
                return "服务器关闭了连接（421），可重新连接";
            }
            if (current is TimeoutException)
            {
                return "连接或操作超时，可重新连接";
            }
            if (current is System.Net.Sockets.SocketException or EndOfStreamException
                || current.GetType().Name == "SshConnectionException")
            {
                return "连接已中断，可重新连接";
            }
        }
        return null;
    }

    /// <summary>
    /// Only failures that ConnectionFailureReason recognises mark the connection for reconnecting
    /// and put the reason in the label, tooltip and log; any other error leaves the connection
    /// state unchanged.
    /// </summary>
    private void HandleConnectionFailure(Exception error)
    {
        var reason = ConnectionFailureReason(error);
        if (reason is null)
        {
            return;
        }

        _connectionNeedsReconnect = true;
        UpdateConnectionCommands(null);
        ConnectionLabel.Text = UiLanguage.Text(reason);
        ConnectionLabel.ToolTip = ConnectionLabel.Text;
        Log(UiLanguage.Text(reason));
    }

    public MainWindow(string? stateDirectory = null)
    {
        // These fields are assigned before InitializeComponent, so handlers raised while the XAML
        // loads read these defaults rather than null.
        _bookmarks = new BookmarkDocument();
        _fileMenuAction = Task.CompletedTask;
        _savedQueueFraction = 0.5;
        _layoutWritable = true;
        _navigationLocal = true;
        _progressFile = "";
        _queueMenuAction = Task.CompletedTask;
        _queuePriorityWrite = Task.CompletedTask;
        _settings = new AppSettings();
        _localPath = Environment.CurrentDirectory;
        _remotePath = "/";
        _remoteListing = Array.Empty<RemoteEntry>();
        InitializeComponent();
        InitializeFileMenus();
        InitializeQueueMenu();
        InitializeToolbarIcons();
        InitializeFileDragDrop();
        InitializeNavigation();
        InitializeLocalTree();
        InitializeWorkspaceUx();
        // ToString(3) shows major.minor.build; with no version the title ends after the separator.
        Title = "RalteLio · " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        _store = new StateStore(stateDirectory);
        // If the vault fails to construct, the store is disposed before rethrowing, because a
        // window whose constructor throws never reaches WindowClosing, where the store is
        // otherwise disposed.
        try
        {
            _vault = new CredentialVault(_store.DirectoryPath);
        }
        catch
        {
            _store.Dispose();
            throw;
        }
        _journal = new QueueJournal(_store);
        InitializeTransferTabs();
    }

    /// <summary>
    /// Settings are loaded first so the language is applied before anything else is shown. A null
    /// load result falls back to defaults. A schema other than 1 throws after the journal, layout
    /// and bookmarks have loaded, but before sites are listed.
    /// </summary>
    public async Task InitializeAsync()
    {
        _settings = await _store.LoadAsync<AppSettings>("settings", default) ?? new AppSettings();
        UiLanguage.Language = _settings.Language;
        UiLanguage.Apply(this);
        await _journal.InitializeAsync();
        await LoadLayoutAsync();
        _bookmarks = await _store.LoadAsync<BookmarkDocument>("bookmarks", default) ?? new BookmarkDocument();
        if (_settings.SchemaVersion != 1)
        {
            throw new InvalidDataException("Unsupported settings schema.");
        }

        RefreshSites(_settings.LastSiteId);
        RefreshRules();
        RefreshQueue();
        // The selected site's local directory is used only if it exists; otherwise the process's
        // current directory stays.
        if (SiteSelector.SelectedItem is SiteProfile site && Directory.Exists(site.LocalDirectory))
        {
            _localPath = site.LocalDirectory;
        }
        await RunOperationAsync("读取本地目录", (token) => LoadLocalAsync(_localPath, token));
    }

    /// <summary>
    /// A call made while another operation runs, or while the window is closing, returns without
    /// running the work and without telling the caller.
    /// </summary>
    private async Task RunOperationAsync(string description, Func<CancellationToken, Task> work)
    {
        if ((_operation is not null) || _closing)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        // RunContinuationsAsynchronously keeps WindowClosing's awaiting continuation from running
        // inline inside TrySetResult in the finally block.
        _operationCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        SetBusy(true);
        SetStopLabel(description);
        StatusLabel.Text = description + "…";
        try
        {
            await work(cancellation.Token);
            StatusLabel.Text = "就绪";
        }
        catch (OperationCanceledException)
        {
            StatusLabel.Text = "操作已取消";
            Log(description + "已停止；传输结果和临时文件位置请查看队列。");
        }
        catch (Exception error)
        {
            StatusLabel.Text = description + "失败";
            // Runs for every failure, but it changes connection state only for recognised
            // connection errors. The diagnostic line keeps the full type name, while the
            // user-facing message depends on the kind of error.
            HandleConnectionFailure(error);
            AppendDiagnostic(description + ": " + error.GetType().FullName);
            if (error is MissingConnectionPasswordException)
            {
                StatusLabel.Text = UiLanguage.Text("需要连接密码");
                AddLogEntry(UiLanguage.Text("此站点尚未保存有效密码，请输入连接密码。"), "提示");
            }
            else if (LoginFailureMessage(error) is { } loginMessage)
            {
                StatusLabel.Text = UiLanguage.Text("登录失败");
                AddLogEntry(loginMessage, "错误");
            }
            else if (error is ServerIdentityMismatchException)
            {
                Log("服务器指纹不匹配，连接已拒绝。");
            }
            else
            {
                Log(description + "失败（" + error.GetType().Name + "）。请检查路径、连接参数或服务器身份信息。");
            }

            // Brings the log tab forward so the error is visible, unless the log is already docked
            // at the side.
            if (!SplitLogMenu.IsChecked)
            {
                BottomTabs.SelectedItem = LogTab;
            }
        }
        finally
        {
            // Clearing _operation lets the next operation start. The cancellation source itself is
            // disposed by `using` after this block. Status text set untranslated above is
            // translated here.
            _operation = null;
            StatusLabel.Text = UiLanguage.Text(StatusLabel.Text);
            SetBusy(false);
            SetStopLabel("执行队列");
            // Releases WindowClosing if it is waiting for this operation.
            _operationCompleted.TrySetResult();
        }
    }

    /// <summary>
    /// Enables or disables the controls that must not be used while an operation runs.
    /// </summary>
    private void SetBusy(bool busy)
    {
        foreach (var button in new Button[] { NewSiteButton, ChooseLocalButton, LocalUpButton, LocalRefreshButton, ClearQueueButton })
        {
            button.IsEnabled = !busy;
        }
        SiteSelector.IsEnabled = !busy;
        RulesMenu.IsEnabled = !busy;
        if (!busy)
        {
            ApplySavedSiteToCurrentConnection();
        }
        UpdateConnectionCommands(busy);
        UpdateTransferCommands(busy);
        // Enqueue requires an idle window and a preview that allows queueing and has at least one
        // item. The remote navigation controls also require a live connection.
        EnqueueButton.IsEnabled = !busy && _preview is { CanQueue: true } preview && preview.Items.Count > 0;
        StartQueueButton.IsEnabled = !busy && HasWaitingInQueueScope();
        RemoteUpButton.IsEnabled = RemoteRefreshButton.IsEnabled = RemotePathBox.IsEnabled = !busy && (_remote is not null);
        LocalPathBox.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        // Hidden, unlike Collapsed, keeps the Cancel button's layout space, so the toolbar does
        // not shift.
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        LocalDirectoryTree.IsEnabled = !busy;
        ResumeSelectedButton.IsEnabled = !busy && CanResumeSelected();
    }

    private async Task LoadLocalAsync(string path, CancellationToken token)
    {
        // Normalises to a full path without a trailing separator, so "C:\Data\" becomes "C:\Data";
        // a root such as "C:\" keeps its separator.
        var resolved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The listing runs on the thread pool, and window state changes only after it returns. A
        // failed or cancelled listing therefore leaves the previous path and rows in place.
        var entries = await Task.Run(() => ListLocalRows(resolved, token), token);
        token.ThrowIfCancellationRequested();
        ClearPreview();
        _localPath = resolved;
        LocalPathBox.Text = resolved;
        // Local history compares paths case-insensitively, while remote history below compares
        // them ordinally.
        RememberPath(_localHistory, resolved, StringComparer.OrdinalIgnoreCase);
        LocalFiles.ItemsSource = entries;
        await RevealLocalPathAsync(resolved, token);
        UpdateFileSummary(LocalFiles);
        Log($"已读取本地目录：{resolved}（{entries.Length} 个项目）。");
    }

    private async Task LoadRemoteAsync(string path, CancellationToken token)
    {
        // Does nothing when not connected.
        if (_remote is null)
        {
            return;
        }

        var entries = await _remote.ListAsync(path, token);
        token.ThrowIfCancellationRequested();
        SetRemoteRows(path, entries);
    }

    private void SetRemoteRows(string path, IReadOnlyList<RemoteEntry> entries)
    {
        ClearPreview();
        _remotePath = path;
        // Keeps the raw listing in server order; the grid instead shows directories first, then
        // names in ordinal order.
        _remoteListing = entries.ToArray();
        RemotePathBox.Text = path;
        if (_activeSite is not null)
        {
            RememberPath(RemoteHistory(), path, StringComparer.Ordinal);
        }
        RemoteFiles.ItemsSource = entries
            .Select(RemoteRow)
            .OrderByDescending((row) => row.IsDirectory)
            .ThenBy((row) => row.Name, StringComparer.Ordinal)
            .ToArray();
        UpdateFileSummary(RemoteFiles);
        RemoteEmpty.Visibility = Visibility.Collapsed;
        Log($"已读取远端目录：{path}（{entries.Count} 个项目）。");
    }

    private async void ConnectClick(object? sender, RoutedEventArgs args)
    {
        // These checks run before RunOperationAsync so that no dialog opens mid-operation, and
        // clicking Connect while the selected site is already connected does nothing.
        if ((_operation is not null) || _closing || SelectedSiteIsConnected())
        {
            return;
        }

        if (SiteSelector.SelectedItem is not SiteProfile site)
        {
            await ShowConnectionAsync(null, false);
            return;
        }

        await RunOperationAsync("快速连接", async (token) =>
        {
            var password = await PasswordForAsync(site, token);
            if (password is null)
            {
                return;
            }
            await ConnectProfileAsync(site, password, token);
            // LastSiteId is saved only after the connection succeeds.
            await SaveSettingsAsync(_settings with { LastSiteId = site.Id });
        });
    }

    private async void EditSiteClick(object? sender, RoutedEventArgs args)
    {
        // While an operation runs and saved sites can be managed, this opens site management
        // instead of the edit dialog.
        if ((_operation is not null) && CanManageSavedSites)
        {
            ManageSitesClick(sender, args);
            return;
        }

        if (SiteSelector.SelectedItem is SiteProfile site)
        {
            await ShowConnectionAsync(site, false);
        }
        else
        {
            Log("请先选择需要编辑的站点。");
        }
    }

    private async void NewSiteClick(object? sender, RoutedEventArgs args)
    {
        await ShowConnectionAsync(null, false);
    }

    private async void DisconnectClick(object? sender, RoutedEventArgs args)
    {
        // Like every operation, this is ignored while another one runs. The remote is disposed
        // before the references are cleared.
        await RunOperationAsync("断开连接", async (_) =>
        {
            if (_remote is not null)
            {
                await _remote.DisposeAsync();
            }
            _remote = null;
            _activeSite = null;
            ClearPreview();
            RefreshRules();
            RemoteFiles.ItemsSource = null;
            RemoteEmpty.Visibility = Visibility.Visible;
            ShowConnectionState("未连接", UiLanguage.Text("选择站点后点击“连接”，或新建连接。"), Brushes.SlateGray);
            RemoteSummary.Text = UiLanguage.Text("未连接；已入队任务保留原站点信息");
            Log("服务器已断开。");
        });
    }

    private async void ChooseLocalClick(object? sender, RoutedEventArgs args)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = UiLanguage.Text("选择本地文件夹"),
            InitialDirectory = _localPath,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) == true)
        {
            await RunOperationAsync("读取本地目录", (token) => LoadLocalAsync(dialog.FolderName, token));
        }
    }

    private async void LocalRefreshClick(object? sender, RoutedEventArgs args)
    {
        await RunOperationAsync("刷新本地目录", (token) => LoadLocalAsync(_localPath, token));
    }

    private async void LocalUpClick(object? sender, RoutedEventArgs args)
    {
        // LocalParentPath returns null at a root, and then nothing is loaded.
        var parent = LocalParentPath(_localPath);
        if (parent is not null)
        {
            await RunOperationAsync("读取上级目录", (token) => LoadLocalAsync(parent, token));
        }
    }

    private async void LocalPathKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key == Key.Enter)
        {
            args.Handled = true;
            await RunOperationAsync("读取本地目录", (token) => LoadLocalAsync(LocalPathBox.Text, token));
        }
    }

    private async void LocalDoubleClick(object? sender, MouseButtonEventArgs args)
    {
        var row = ClickedRow(args);
        if ((row is not null) && row.IsDirectory)
        {
            await RunOperationAsync("读取本地目录", (token) => LoadLocalAsync(row.FullPath, token));
        }
    }

    private async void RemoteRefreshClick(object? sender, RoutedEventArgs args)
    {
        await RunOperationAsync("刷新远端目录", (token) => LoadRemoteAsync(_remotePath, token));
    }

    private async void RemoteUpClick(object? sender, RoutedEventArgs args)
    {
        // Computes the parent path. For example, "/a/b/" trims to "/a/b", whose last slash is at
        // 2, giving "/a". For "/a" the slash is at 0, and for "/" it is -1 after trimming; both
        // give "/".
        var trimmed = _remotePath.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        var parent = slash <= 0 ? "/" : trimmed.Substring(0, slash);
        await RunOperationAsync("读取远端上级目录", (token) => LoadRemoteAsync(parent, token));
    }

    private async void RemotePathKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key == Key.Enter)
        {
            args.Handled = true;
            await RunOperationAsync("读取远端目录", (token) => LoadRemoteAsync(RemotePathBox.Text, token));
        }
    }

    private async void RemoteDoubleClick(object? sender, MouseButtonEventArgs args)
    {
        var row = ClickedRow(args);
        if ((row is not null) && row.IsDirectory)
        {
            await RunOperationAsync("读取远端目录", (token) => LoadRemoteAsync(row.FullPath, token));
        }
    }

    private void CancelClick(object? sender, RoutedEventArgs args)
    {
        // Only requests cancellation; RunOperationAsync does the cleanup when the work observes
        // the token.
        _operation?.Cancel();
    }

    internal void Log(string message)
    {
        // Routes messages through kind classification; AppendDiagnostic bypasses it.
        AppendLog(message);
    }

    /// <summary>
    /// An async void handler returns to WPF at its first await, so the close is cancelled first and
    /// cleanup runs afterwards. Once cleanup finishes, _cleanupComplete lets the re-issued Close
    /// proceed. Close attempts during cleanup are cancelled and ignored through _closing, which
    /// also stops RunOperationAsync from starting new work.
    /// </summary>
    private async void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        if (_cleanupComplete)
        {
            return;
        }

        args.Cancel = true;
        if (_closing)
        {
            return;
        }

        _closing = true;
        _operation?.Cancel();
        try
        {
            if (_operationCompleted is not null)
            {
                // Waits for the cancelled operation to finish unwinding, then for any pending
                // queue write, before resources are released.
                await _operationCompleted.Task;
            }
            await _queuePriorityWrite;
            try
            {
                // A layout save failure is logged separately so that the remote connection is
                // still disposed.
                await SaveLayoutAsync();
            }
            catch (Exception error)
            {
                Log("布局保存失败（" + error.GetType().Name + "）；窗口将退出。");
            }
            if (_remote is not null)
            {
                await _remote.DisposeAsync();
            }
        }
        catch (Exception error)
        {
            Log("关闭连接时出现 " + error.GetType().Name + "；窗口将退出。");
        }
        finally
        {
            // Runs even if waiting or disposal threw: cached passwords are cleared and the vault
            // and store are released before the close is re-issued through the dispatcher.
            _passwords.Clear();
            _vault.Dispose();
            _store.Dispose();
            _cleanupComplete = true;
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}
