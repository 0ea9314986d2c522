/*
 * Implements the toolbar's connection, site, transfer-rule and preview handling for the main
 * window, plus a loopback self-test that drives those controls. ShowConnectionAsync runs the
 * connection dialog and optional site save, then ConnectProfileAsync opens a candidate remote and
 * lists its start directory; only after both succeed does the candidate replace _remote. Policy
 * merges global, site and batch rule layers, and RefreshRules, RulesClick and PreviewAsync all
 * read it. PreviewAsync scans in the background, and SetPreview keeps the result together with the
 * endpoint and policy it was built from. ClearPreview drops that result whenever the connection or
 * rules change, and most actions run through RunOperationAsync.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Self-test that needs a live loopback connection; check receives a pass flag and a case name,
    /// and capture receives a screenshot file name. Window, site, settings and path state are saved
    /// first and put back in the finally block, even when a check throws partway through.
    /// </summary>
    async Task VerifyToolbarAsync(string testDirectory, Action<bool, string> check,
        Func<string, Task> capture)
    {
        if (_remote is null || _activeSite?.Host != "127.0.0.1")
            throw new InvalidOperationException("Toolbar fixture requires loopback.");
        var site = _activeSite;
        var originalSites = SiteSelector.ItemsSource;
        var originalSelection = SiteSelector.SelectedItem;
        var originalSettings = _settings;
        var originalLocal = _localPath;
        var originalRemote = _remotePath;
        var originalWidth = Width;
        var originalHeight = Height;
        try
        {
            // The copy gets a new Id and a host under the reserved .invalid domain, which never
            // resolves. Selecting it must enable Connect for it while leaving the active site and
            // remote path untouched.
            var second = site with { Id = Guid.NewGuid(), Name = "Another saved site",
                Host = "unconnected.example.invalid" };
            SiteSelector.ItemsSource = new[] { site, second };
            SiteSelector.SelectedItem = second;
            check(ConnectButton.IsEnabled && _activeSite == site &&
                _remotePath == originalRemote,
                "desktop-toolbar-selecting-site-keeps-current-connection");
            // With the connected site selected again, Connect must be disabled and every item in
            // the connection dropdown enabled.
            SiteSelector.SelectedItem = site;
            check(!ConnectButton.IsEnabled && ConnectionOptionsButton.IsEnabled &&
                CreateConnectionMenu().Items.OfType<MenuItem>().All(item => item.IsEnabled),
                "desktop-toolbar-connected-options-available");
            LocalFiles.SelectedItems.Clear();
            RemoteFiles.SelectedItems.Clear();
            UpdateTransferCommands();
            check(!UploadMenu.IsEnabled && !DownloadMenu.IsEnabled,
                "desktop-menu-empty-selection-disabled");
            // Raising both menu clicks with nothing selected must neither start an operation nor
            // add a journal batch, so the current folder is never transferred in place of a
            // selection.
            var before = _journal.Document.Batches.Count;
            UploadMenu.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            DownloadMenu.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            check(_operation is null && _journal.Document.Batches.Count == before,
                "desktop-menu-empty-selection-never-transfers-folder");
            // For each language the window is shrunk to its minimum size. The right edge of the
            // Manage Sites button must stay left of the Cancel button's left edge, and the menu
            // headers must match the translated text.
            foreach (var id in new[] { "zh-CN", "en-US", "ja-JP" })
            {
                UiLanguage.Language = id;
                UiLanguage.Apply(this);
                UpdateConnectionCommands();
                Width = MinWidth; Height = MinHeight; UpdateLayout();
                var toolbarEdge = ManageSitesButton.TranslatePoint(
                    new Point(ManageSitesButton.ActualWidth, 0), MainToolbar).X;
                var stopLeft = CancelButton.TranslatePoint(new Point(), MainToolbar).X;
                check(toolbarEdge < stopLeft && (string)UploadMenu.Header == UiLanguage.Text("上传") &&
                    (string)RulesMenu.Header == UiLanguage.Text("传输规则…"),
                    $"desktop-toolbar-minimum-width-language-{id}");
                await capture($"toolbar-{id}.png");
            }
            UiLanguage.Language = "zh-CN"; UiLanguage.Apply(this);
            // This operation waits until it is cancelled and is deliberately not awaited, so the
            // busy state can be inspected while it runs.
            var stopTest = RunOperationAsync("读取远端目录",
                token => Task.Delay(Timeout.Infinite, token));
            check(CancelButton.Visibility == Visibility.Visible && CancelButton.IsEnabled &&
                !ManageSitesButton.IsEnabled && !ConnectionOptionsButton.IsEnabled &&
                !UploadMenu.IsEnabled && (string)StopMenu.Header == "停止加载",
                "desktop-toolbar-busy-shows-stop-and-disables-actions");
            await capture("toolbar-busy.png");
            // Clicking Cancel must end the pending operation; awaiting stopTest makes sure it has
            // finished before the idle state is checked.
            CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await stopTest;
            check(CancelButton.Visibility == Visibility.Hidden &&
                ManageSitesButton.IsEnabled && ConnectionOptionsButton.IsEnabled,
                "desktop-toolbar-stop-restores-idle-actions");

            var source = Path.Combine(testDirectory, "toolbar-upload");
            Directory.CreateDirectory(source);
            var download = Path.Combine(testDirectory, "toolbar-download");
            Directory.CreateDirectory(download);
            var marker = "toolbar-roundtrip-";
            var name = marker + Guid.NewGuid().ToString("N") + ".txt";
            const string content = "Toolbar menu transfer / 菜单传输 / 転送";
            await File.WriteAllTextAsync(Path.Combine(source, name), content);
            // With preview, auto-clear and verification off, a menu click transfers directly and
            // the finished batch stays readable in the journal; the saved original settings are
            // restored in finally.
            await SaveSettingsAsync(_settings with
                { PreviewBeforeTransfer = false, AutoClearCompleted = false, VerifyContent = false });
            await LoadLocalAsync(source, CancellationToken.None);
            // A remote row is also selected and the remote list focused, so the check proves the
            // upload direction comes from the menu, not from focus or the other list's selection.
            LocalFiles.SelectedItem = LocalFiles.Items.OfType<FileRow>().Single(row => row.Name == name);
            RemoteFiles.SelectedItem = RemoteFiles.Items.OfType<FileRow>().FirstOrDefault();
            RemoteFiles.Focus();
            UpdateTransferCommands();
            check(UploadMenu.IsEnabled, "desktop-menu-upload-enabled-by-local-selection");
            await InvokeMenuAsync(UploadMenu);
            // The remote path joins the trimmed remote directory and the name, so "/data/" plus
            // the name becomes "/data/name".
            check(await _remote.StatAsync(originalRemote.TrimEnd('/') + "/" + name) is not null &&
                _journal.Document.Batches.Last().Entries.All(entry => entry.Item.Direction == TransferDirection.Upload),
                "desktop-menu-upload-direction-independent-of-focus");

            // The empty download folder becomes the local directory, so the downloaded file lands
            // there; with no local selection, Upload must be disabled even though the local list
            // has focus.
            await LoadLocalAsync(download, CancellationToken.None);
            RemoteFiles.SelectedItem = RemoteFiles.Items.OfType<FileRow>().Single(row => row.Name == name);
            LocalFiles.Focus();
            UpdateTransferCommands();
            check(!UploadMenu.IsEnabled && DownloadMenu.IsEnabled,
                "desktop-menu-directions-have-independent-selection");
            await InvokeMenuAsync(DownloadMenu);
            var roundTrip = await File.ReadAllTextAsync(Path.Combine(download, name));
            check(roundTrip == content && _journal.Document.Batches.Last().Entries.All(entry =>
                entry.Item.Direction == TransferDirection.Download), "desktop-menu-download-roundtrip-content");

            // The last item of the connection dropdown is clicked as the disconnect action, and
            // the test waits for the operation it starts.
            CreateConnectionMenu().Items.OfType<MenuItem>().Last()
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _operationCompleted!.Task;
            check(_remote is null && ConnectButton.IsEnabled && !DisconnectMenu.IsEnabled &&
                !UploadMenu.IsEnabled && !DownloadMenu.IsEnabled,
                "desktop-toolbar-dropdown-disconnect-clears-transfer-actions");
            // Reconnecting must reopen the same site, matched by its Id.
            ConnectButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await _operationCompleted!.Task;
            check(_remote is not null && _activeSite?.Id == site.Id && !ConnectButton.IsEnabled,
                "desktop-toolbar-connect-after-disconnect");
        }
        finally
        {
            // Restoring the original settings also undoes the test-only transfer flags that were
            // saved earlier in the test.
            SiteSelector.ItemsSource = originalSites;
            SiteSelector.SelectedItem = originalSelection;
            await SaveSettingsAsync(originalSettings);
            UiLanguage.Language = originalSettings.Language;
            UiLanguage.Apply(this);
            Width = originalWidth; Height = originalHeight;
            await LoadLocalAsync(originalLocal, CancellationToken.None);
            // The remote listing is reloaded only if a connection is still open after the
            // disconnect and reconnect steps.
            if (_remote is not null) await LoadRemoteAsync(originalRemote, CancellationToken.None);
            SetBusy(false);
        }

        // Clicks the command, then polls every 25 ms, yielding to the dispatcher at idle priority,
        // until no operation is running and the batch count has changed. After 25 seconds the
        // delay's token cancels and the wait throws out of the test; otherwise every entry of the
        // newest batch must be Completed.
        async Task InvokeMenuAsync(MenuItem command)
        {
            int batchCount = _journal.Document.Batches.Count;
            command.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25.0));
            while (_operation != null || _journal.Document.Batches.Count == batchCount)
            {
                await Task.Delay(25, timeout.Token);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            }

            check(_journal.Document.Batches.Last().Entries.All(entry => entry.Status == QueueStatus.Completed), "desktop-menu-transfer-completed-" + command.Name);
        }
    }
    /// <summary>
    /// Builds the key that indexes cached passwords and tags the queue's endpoint.
    /// </summary>
    static EndpointKey EndpointIdentity(SiteProfile site) => SiteIdentity.Key(site);
    /// <summary>
    /// The store is written before the field changes, so a failed save leaves _settings as it was.
    /// </summary>
    async Task SaveSettingsAsync(AppSettings settings)
    {
        await _store.SaveAsync("settings", settings);
        _settings = settings;
    }
    /// <summary>
    /// A null or unknown id leaves the selector with no selected item.
    /// </summary>
    void RefreshSites(Guid? selectedId)
    {
        SiteSelector.ItemsSource = _settings.Sites;
        SiteSelector.SelectedItem = _settings.Sites.FirstOrDefault(site => site.Id == selectedId);
    }
    /// <summary>
    /// Runs the connection dialog inside a tracked operation; if the dialog is cancelled or returns
    /// no options or profile, nothing further happens.
    /// </summary>
    async Task ShowConnectionAsync(SiteProfile? saved, bool saveOnly = false)
    {
        await RunOperationAsync("连接服务器", async token =>
        {
            var savedPassword = saved is null ? null : await SavedPasswordAsync(saved);
            var dialog = new ConnectionDialog(saved, savedPassword, _localPath, saveOnly) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.Options is null || dialog.Profile is null) return;
            var profile = dialog.Profile;
            if (dialog.SaveSite)
            {
                // A null result means the site file could not be written, and the connection
                // attempt is abandoned.
                var savedProfile = await TrySaveSiteAsync(saved, profile, dialog.RememberPassword, dialog.Options.Password);
                if (savedProfile is null)
                {
                    Log("站点保存失败（文件写入异常），本次连接已取消；请检查用户目录权限。");
                    return;
                }
                profile = savedProfile;
            }
            else if (saved is not null)
                profile = profile with { Id = Guid.NewGuid() };
            var password = dialog.Options.Password;
            // An empty password entered while saving falls back to the cached password for the
            // same endpoint key; saveOnly stores the site without connecting.
            if (password.Length == 0 && dialog.SaveSite &&
                _passwords.TryGetValue(EndpointIdentity(profile), out var stored)) password = stored;
            if (!saveOnly)
                await ConnectProfileAsync(profile, password, token);
        });
    }
    /// <summary>
    /// The candidate connection stays local until login and the first listing succeed. At that
    /// point the old remote is disposed and the candidate moves into _remote. On any failure,
    /// finally disposes the candidate and the previous connection is left in place.
    /// </summary>
    async Task ConnectProfileAsync(SiteProfile profile, string password, CancellationToken token)
    {
        IRemoteFileSystem? candidate = null;
        try
        {
            ShowConnectionState("正在连接", $"{profile.Host}:{profile.Port}", Brushes.SteelBlue);
            candidate = RemoteFileSystemFactory.Create(profile.ToConnectionOptions(password));
            Log("正在建立连接并登录服务器…");
            await ConnectWithCredentialsAsync(candidate, profile, password, token);
            Log("登录成功，正在读取远端目录…");
            ShowConnectionState("已登录，正在读取远端目录…",
                $"{profile.Host}:{profile.Port}", Brushes.SteelBlue);
            StatusLabel.Text = "已登录，正在读取远端目录…";
            // A blank configured remote directory falls back to the server's working directory.
            var initialDirectory = string.IsNullOrWhiteSpace(profile.RemoteDirectory)
                ? await candidate.GetWorkingDirectoryAsync(token) : profile.RemoteDirectory;
            var rows = await candidate.ListAsync(initialDirectory, token);
            // Checking the token here stops a cancel that arrived during listing from still
            // replacing the current connection.
            token.ThrowIfCancellationRequested();
            if (_remote is not null) await _remote.DisposeAsync();
            _remote = candidate;
            // Nulling the local variable hands ownership to _remote, so finally does not dispose
            // the live connection.
            candidate = null;
            _activeSite = profile;
            _queueEndpoint = EndpointIdentity(profile);
            RefreshQueue();
            _connectionNeedsReconnect = false;
            // The password is cached under the endpoint key only after a successful connect.
            _passwords[EndpointIdentity(profile)] = password;
            // Any preview belongs to the previous endpoint, so it is dropped before rules are
            // refreshed for the new site.
            ClearPreview();
            RefreshRules();
            ConnectionLabel.Text = $"{UiLanguage.Text("已连接")} · {profile.Name} · {ProtocolLabel(profile.Protocol)}";
            ConnectionLabel.Foreground = Brushes.ForestGreen;
            ConnectionLabel.ToolTip = ConnectionLabel.Text;
            SetRemoteRows(initialDirectory, rows);
            // The site's local directory is loaded only when it exists on disk; otherwise the
            // current local view stays.
            if (Directory.Exists(profile.LocalDirectory))
                await LoadLocalAsync(profile.LocalDirectory, token);
            UpdateConnectionCommands();
            Log("已连接，可上传或下载。");
        }
        catch (OperationCanceledException)
        {
            // Shows the cancelled state, then rethrows so the surrounding operation sees the
            // cancellation.
            ShowConnectionState("操作已取消", $"{profile.Host}:{profile.Port}", Brushes.SlateGray);
            throw;
        }
        catch (Exception ex)
        {
            // Uses the first non-null reason from the login and connection helpers. Failing both,
            // it picks a message for a missing password or a fingerprint mismatch, or else a
            // generic text naming the exception type; the result is then translated.
            var reason = LoginFailureMessage(ex) ?? ConnectionFailureReason(ex) ??
                (ex is MissingConnectionPasswordException
                    ? UiLanguage.Text("此站点尚未保存有效密码，请输入连接密码。")
                    : ex is ServerIdentityMismatchException
                        ? "服务器指纹不匹配，连接已拒绝。"
                        : $"连接失败（{ex.GetType().Name}）。请检查服务器地址、端口及连接设置。");
            reason = UiLanguage.Text(reason);
            ShowConnectionState("连接失败", reason, Brushes.Firebrick);
            // This must follow ShowConnectionState, which always collapses the log button.
            ConnectionLogButton.Visibility = Visibility.Visible;
            throw;
        }
        finally
        {
            if (candidate is not null) await candidate.DisposeAsync();
        }
    }
    /// <summary>
    /// The detail text goes into both the label tooltip and the state panel. The log button is
    /// hidden and reset on every call, and the empty-remote placeholder shows only while there is
    /// no connection.
    /// </summary>
    void ShowConnectionState(string title, string detail, Brush color)
    {
        ConnectionLabel.Text = UiLanguage.Text(title);
        ConnectionLabel.Foreground = color;
        ConnectionLabel.ToolTip = detail;
        ConnectionStateTitle.Text = UiLanguage.Text(title);
        ConnectionStateTitle.Foreground = color;
        ConnectionStateDetail.Text = detail;
        ConnectionLogButton.Visibility = Visibility.Collapsed;
        ConnectionLogButton.Content = UiLanguage.Text("操作日志");
        if (_remote is null) RemoteEmpty.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Selects the log tab unless the log is split out, then scrolls to the newest line. A new
    /// brush is created and animated each time, so the flash from light blue back to white restarts
    /// on every click.
    /// </summary>
    void ShowConnectionLogClick(object sender, RoutedEventArgs e)
    {
        if (!SplitLogMenu.IsChecked) BottomTabs.SelectedItem = LogTab;
        LogPanel.UpdateLayout();
        LogLines.Focus();
        if (LogLines.Items.Count > 0)
            LogLines.ScrollIntoView(LogLines.Items[LogLines.Items.Count - 1]);
        var flash = new SolidColorBrush(Colors.White);
        LogLines.Background = flash;
        flash.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(Color.FromRgb(214, 237, 255), Colors.White, TimeSpan.FromSeconds(1.4)));
        ConnectionLogButton.Content = UiLanguage.Text("日志已打开");
    }
    /// <summary>
    /// The selected site is captured before the operation starts, so a later selection change
    /// cannot redirect the delete.
    /// </summary>
    async void DeleteSiteClick(object sender, RoutedEventArgs e)
    {
        if (SiteSelector.SelectedItem is not SiteProfile site) return;
        await RunOperationAsync("删除站点配置", async _ =>
        {
            await DeleteSiteAsync(site);
            Log("站点配置和已保存的密码已删除。");
        });
    }
    /// <summary>
    /// Merges the global layer, the active site's layer (null without a site) and, when
    /// includeBatch is true, the temporary batch layer for the given direction.
    /// </summary>
    TransferPolicySnapshot Policy(TransferDirection direction, bool includeBatch = true) =>
        TransferPolicySnapshot.Create(direction,
            direction == TransferDirection.Upload
                ? _settings.GlobalUploadRules : _settings.GlobalDownloadRules,
            direction == TransferDirection.Upload
                ? _activeSite?.UploadRules : _activeSite?.DownloadRules,
            includeBatch ? direction == TransferDirection.Upload ? _batchUpload : _batchDownload : null);
    void RefreshRules()
    {
        var upload = Policy(TransferDirection.Upload);
        var download = Policy(TransferDirection.Download);
        // Only upload exclusions are counted, and disabled ones are left out.
        RulesSummary.Text =
            $"上传：{PolicyNames.Label(upload.Conflict)} / 排除 {upload.Exclusions.Count(entry => entry.Rule.Enabled)} 条 · " +
            $"下载：{PolicyNames.Label(download.Conflict)}";
    }
    /// <summary>
    /// Offers one policy per scope. The global scopes contain only the global layer. The site
    /// scopes appear only when the active site is among the saved sites and omit the batch layer,
    /// while the batch scopes show the fully merged policy.
    /// </summary>
    async void RulesClick(object sender, RoutedEventArgs e)
    {
        var policies = new Dictionary<RuleScope, TransferPolicySnapshot>
        {
            [RuleScope.GlobalUpload] = TransferPolicySnapshot.Create(TransferDirection.Upload,
                _settings.GlobalUploadRules),
            [RuleScope.GlobalDownload] = TransferPolicySnapshot.Create(TransferDirection.Download,
                _settings.GlobalDownloadRules)
        };
        if (_activeSite is not null && _settings.Sites.Any(site => site.Id == _activeSite.Id))
        {
            policies.Add(RuleScope.SiteUpload, Policy(TransferDirection.Upload, false));
            policies.Add(RuleScope.SiteDownload, Policy(TransferDirection.Download, false));
        }
        policies.Add(RuleScope.BatchUpload, Policy(TransferDirection.Upload));
        policies.Add(RuleScope.BatchDownload, Policy(TransferDirection.Download));
        var dialog = new RulesDialog(policies) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        await RunOperationAsync("保存传输规则", async _ =>
        {
            switch (dialog.Scope)
            {
                case RuleScope.GlobalUpload:
                    await SaveSettingsAsync(_settings with { GlobalUploadRules = dialog.Layer });
                    break;
                case RuleScope.GlobalDownload:
                    await SaveSettingsAsync(_settings with { GlobalDownloadRules = dialog.Layer });
                    break;
                // Site rules are written both into the matching saved site and into _activeSite,
                // which is a separate record, then the selector is rebound so it shows the updated
                // profile.
                case RuleScope.SiteUpload:
                case RuleScope.SiteDownload:
                    var upload = dialog.Scope == RuleScope.SiteUpload;
                    await SaveSettingsAsync(_settings with
                    {
                        Sites = _settings.Sites.Select(site => site.Id != _activeSite!.Id ? site
                            : upload ? site with { UploadRules = dialog.Layer } : site with { DownloadRules = dialog.Layer }).ToArray()
                    });
                    _activeSite = upload ? _activeSite! with { UploadRules = dialog.Layer } : _activeSite! with { DownloadRules = dialog.Layer };
                    RefreshSites(_activeSite.Id);
                    break;
                // Batch layers live only in memory and are not saved with the settings.
                case RuleScope.BatchUpload:
                    _batchUpload = dialog.Layer;
                    break;
                case RuleScope.BatchDownload:
                    _batchDownload = dialog.Layer;
                    break;
            }
            // A preview built under the old rules is discarded so it cannot be queued with
            // outdated policy.
            RefreshRules();
            ClearPreview();
            Log(dialog.Scope is RuleScope.BatchUpload or RuleScope.BatchDownload
                ? "临时规则将在下次入队后清除；已入队任务使用原规则。"
                : "规则已保存，重启后仍有效；已入队任务使用原规则。");
        });
    }
    /// <summary>
    /// Resets all three preview fields together so SetPreview's triple never goes partly stale. If
    /// the first tab is selected, selection moves to the second before the preview tab is
    /// collapsed.
    /// </summary>
    void ClearPreview()
    {
        _preview = null;
        _previewSite = null;
        _previewPolicy = null;
        if (BottomTabs.SelectedIndex == 0) BottomTabs.SelectedIndex = 1;
        PreviewTab.Visibility = Visibility.Collapsed;
        PreviewRows.ItemsSource = null;
        EnqueueButton.IsEnabled = false;
        PreviewSummary.Text = "选择文件后生成预览，核对目标和同名处理结果。";
    }
    /// <summary>
    /// Passes only the names of the selected local rows; the directory comes from the current local
    /// path.
    /// </summary>
    async void PreviewClick(object sender, RoutedEventArgs e) => await PreviewAsync(TransferDirection.Upload,
        LocalFiles.SelectedItems.Cast<FileRow>().Select(row => row.Name).ToArray());
    async void DownloadPreviewClick(object sender, RoutedEventArgs e) => await PreviewAsync(TransferDirection.Download,
        RemoteFiles.SelectedItems.Cast<FileRow>().Select(row => row.Name).ToArray());
    /// <summary>
    /// Without a connection, an active site or any names, it only sets a hint and selects the first
    /// tab. Otherwise the remote and a copy of the site with the chosen directories are captured,
    /// so later navigation does not change the scan.
    /// </summary>
    async Task PreviewAsync(TransferDirection direction, string[] names,
        string? localDirectory = null, string? remoteDirectory = null,
        UploadSource[]? externalSources = null, bool showPreview = true)
    {
        if (_remote is null || _activeSite is null || names.Length == 0)
        {
            PreviewSummary.Text = "请先连接服务器，并选中需要传输的文件或文件夹。";
            BottomTabs.SelectedIndex = 0;
            return;
        }
        var remote = _remote;
        var endpoint = _activeSite with
        {
            LocalDirectory = localDirectory ?? _localPath,
            RemoteDirectory = remoteDirectory ?? _remotePath
        };
        var policy = Policy(direction);
        ClearPreview();
        await RunOperationAsync(direction == TransferDirection.Upload ? "比较上传目标" : "比较下载目标",
            async token =>
        {
            // Scanning may visit thousands of files. Progress is reported
            // at most every 200 ms, so the GUI does not update per file.
            var scanClock = Stopwatch.StartNew();
            // Progress created on the UI thread posts its callbacks there; reports are ignored
            // once cancelled or after the operation has ended.
            var scanProgress = new Progress<(int Count, string Path)>(value =>
            {
                if (!token.IsCancellationRequested && _operation is not null)
                    StatusLabel.Text = $"{UiLanguage.Text("正在扫描下载文件")} · {value.Count} · {value.Path}";
            });
            var preview = await Task.Run(async () =>
            {
                var planner = new TransferPlanner();
                if (direction == TransferDirection.Download)
                {
                    return await planner.PreviewDownloadAsync(
                        remote!, endpoint.RemoteDirectory, endpoint.LocalDirectory,
                        names, policy, token, _settings.VerifyContent,
                        (count, path) =>
                        {
                            // The first report (count 0) always passes; later ones pass only if
                            // 200 ms have passed since the last report. For example, reports at 50
                            // ms and 150 ms are dropped, and one at 210 ms is shown and restarts
                            // the clock.
                            if (count != 0 && scanClock.ElapsedMilliseconds < 200) return;
                            scanClock.Restart();
                            ((IProgress<(int Count, string Path)>)scanProgress).Report((count, path));
                        });
                }
                // Without external sources, the upload plan uses one source: the local directory
                // with the selected names.
                var plan = new UploadPlanner().Build(externalSources ?? new[]
                {
                    new UploadSource(endpoint.LocalDirectory, "", names),
                }, policy, true, token);
                return await planner.PreviewUploadAsync(remote!, plan, endpoint.RemoteDirectory, token);
            }, token);
            // Checked again after the background work so a cancelled scan never stores a preview.
            token.ThrowIfCancellationRequested();
            SetPreview(preview, endpoint, policy, showPreview);
        });
    }

    /// <summary>
    /// The preview is shown when requested, and also whenever it cannot be queued, so a blocked
    /// transfer is never silently held back.
    /// </summary>
    void SetPreview(TransferPreview preview, SiteProfile endpoint, TransferPolicySnapshot policy, bool showPreview)
    {
        _preview = preview; _previewSite = endpoint; _previewPolicy = policy;
        if (showPreview || !preview.CanQueue) ShowPreview();
    }
}
