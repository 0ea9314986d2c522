/*
 * Drives the main window's keyboard navigation, path history menus, direct upload and download
 * commands, several small dialogs, and the readout for the file currently transferring. Focus
 * handlers record whether the local or remote pane was last active, and shortcuts and history
 * menus send refresh, up and open actions to that side. Transfer commands either queue downloads
 * at once or go through a preview step before enqueueing. BeginFileProgress sets per-file state
 * that ObserveFileProgress and RenderTransferProgress read on each update. Pausing refreshes the
 * queue clock on both sides of the state change.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using RalteLio.Core;
using RalteLio.Transfers;
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

public partial class MainWindow
{
	/// <summary>
	/// The path is made absolute and a trailing separator is trimmed first, so "C:\data\" gives
	/// "C:\" rather than "C:\data". A root path gives null.
	/// </summary>
	private static string? LocalParentPath(string path) =>
		Directory.GetParent(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)))?.FullName;

	private void InitializeNavigation()
	{
		// The pane that last got keyboard focus decides whether F5, Alt+Up and the history menus
		// act on the local or the remote side.
		LocalFiles.GotKeyboardFocus += (_, _) => _navigationLocal = true;
		LocalPathBox.GotKeyboardFocus += (_, _) => _navigationLocal = true;
		RemoteFiles.GotKeyboardFocus += (_, _) => _navigationLocal = false;
		RemotePathBox.GotKeyboardFocus += (_, _) => _navigationLocal = false;
		PreviewKeyDown += (_, e) =>
		{
			// Ctrl+C in the log is checked first, so copying log lines still works while an
			// operation runs.
			if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && LogLines.IsKeyboardFocusWithin)
			{
				e.Handled = true;
				CopySelectedLogClick(this, new());
				return;
			}
			// The site manager shortcut is also checked before the busy test, so it is not blocked
			// by a running operation.
			if (TrySiteManagerShortcut(e.Key, Keyboard.Modifiers)) { e.Handled = true; return; }
			if (_operation is not null || _closing) return;
			// Text boxes are excluded so Ctrl+Enter still reaches their own input handling. It
			// only starts the queue when the start button is enabled.
			if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Enter && Keyboard.FocusedElement is not TextBox && StartQueueButton.IsEnabled)
			{
				e.Handled = true;
				StartQueueClick(this, new());
				return;
			}
			if (e.Key == Key.F8 && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; NewSiteClick(this, new()); }
			else if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
			{
				e.Handled = true;
				if (_navigationLocal) LocalRefreshClick(this, new()); else RemoteRefreshClick(this, new());
			}
			else if (e.SystemKey == Key.Up && Keyboard.Modifiers == ModifierKeys.Alt)
			{
				e.Handled = true;
				if (_navigationLocal) LocalUpClick(this, new()); else RemoteUpClick(this, new());
			}
		};
	}

	private bool TrySiteManagerShortcut(Key key, ModifierKeys modifiers)
	{
		if (key != Key.S || modifiers != ModifierKeys.Control || !CanManageSavedSites) return false;
		ManageSitesClick(this, new()); return true;
	}

	/// <summary>
	/// Earlier copies of the path are removed under the given comparer, and the path goes to the
	/// front. With 20 entries, adding a new path makes 21, and RemoveRange(20, 1) drops the oldest.
	/// </summary>
	private static void RememberPath(List<string> history, string path, StringComparer comparer)
	{
		history.RemoveAll(item => comparer.Equals(item, path));
		history.Insert(0, path);
		if (history.Count > 20) history.RemoveRange(20, history.Count - 20);
	}

	/// <summary>
	/// Each endpoint identity of the active site has its own list, created empty on first use.
	/// Callers must ensure _activeSite is set.
	/// </summary>
	private List<string> RemoteHistory()
	{
		var key = EndpointIdentity(_activeSite!);
		if (!_remoteHistory.TryGetValue(key, out var history)) _remoteHistory[key] = history = [];
		return history;
	}

	private void LocalHistoryClick(object sender, RoutedEventArgs e) =>
		ShowPaths((Button) sender, _localHistory.Select(path => (path, path)), true);

	private void RemoteHistoryClick(object sender, RoutedEventArgs e) =>
		ShowPaths((Button) sender, _activeSite is null ? [] : RemoteHistory().Select(path => (path, path)), false);

	private void LocalPlacesClick(object sender, RoutedEventArgs e) => ShowFavorites((Button)sender, true);

	/// <summary>
	/// A fresh menu is built on every click and opened at once under the anchor button. The click
	/// also marks which side navigation now targets.
	/// </summary>
	private void ShowPaths(Button anchor, IEnumerable<(string Label, string Path)> paths, bool local)
	{
		if (_operation is not null || _closing) return;
		_navigationLocal = local;
		// The current remote session is captured, so a remote entry clicked after the connection
		// changed does nothing instead of navigating the new session.
		var session = _remote;
		var menu = new ContextMenu { PlacementTarget = anchor };
		foreach (var (label, path) in paths.ToArray())
		{
			// Remote entries are disabled when no session exists. Local entries are always
			// enabled.
			var item = new MenuItem { Header = label, ToolTip = path, IsEnabled = local || session is not null };
			item.Click += local ? async (_, _) => await OpenPathAsync(path, null, true)
				: async (_, _) => { if (ReferenceEquals(session, _remote)) await NavigateRemoteAsync(path); };
			menu.Items.Add(item);
		}
		// When there are no paths, a single disabled placeholder item keeps the menu from opening
		// empty.
		if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = UiLanguage.Text("暂无访问记录"), IsEnabled = false });
		anchor.ContextMenu = menu;
		menu.IsOpen = true;
	}

	private async void DirectUploadClick(object sender, RoutedEventArgs e) => await TransferSelectedAsync(true);
	private async void DirectDownloadClick(object sender, RoutedEventArgs e) => await TransferSelectedAsync(false);
	/// <summary>
	/// Nothing happens while busy, when disconnected, or when the source pane has no selection.
	/// Downloads skip the preview when previews are off. Otherwise a preview is built, and if
	/// previews are off (uploads), that plan is enqueued at once unless the window is closing.
	/// </summary>
	private async Task TransferSelectedAsync(bool upload)
	{
		if (_operation is not null || _remote is null || (upload ? LocalFiles : RemoteFiles).SelectedItems.Count == 0) return;
		if (!upload && !_settings.PreviewBeforeTransfer)
		{
			await QueueDownloadSelectionAsync(RemoteFiles.SelectedItems.Cast<FileRow>().Select(row => row.Name).ToArray(), null, true);
			return;
		}
		await PreviewAsync(upload ? TransferDirection.Upload : TransferDirection.Download,
			(upload ? LocalFiles : RemoteFiles).SelectedItems.Cast<FileRow>().Select(row => row.Name).ToArray(),
			null, null, null, _settings.PreviewBeforeTransfer);
		if (!_settings.PreviewBeforeTransfer && !_closing) await EnqueuePreviewAsync(true);
	}

	/// <summary>
	/// The context-menu path ignores the preview setting. Downloads are queued directly, and
	/// uploads get a preview that is not shown and is then enqueued.
	/// </summary>
	private async Task TransferContextAsync(bool upload, FileRow[] selected)
	{
		if (_operation is not null || _remote is null || _closing || selected.Length == 0) return;
		if (!upload)
		{
			await QueueDownloadSelectionAsync(selected.Select(row => row.Name).ToArray(), null, true);
			return;
		}
		await PreviewAsync(upload ? TransferDirection.Upload : TransferDirection.Download,
			selected.Select(row => row.Name).ToArray(), null, null, null, false);
		if (!_closing) await EnqueuePreviewAsync(true);
	}

	private async void PreferencesClick(object sender, RoutedEventArgs e)
	{
		if (_operation is not null) return;
		var dialog = new Window { Title = "参数设置", Width = 440, Height = 375, Owner = this, ResizeMode = ResizeMode.NoResize };
		var panel = DialogUi.Panel(dialog);
		var language = new ComboBox { ItemsSource = new[] { "简体中文", "English", "日本語" },
			SelectedIndex = _settings.Language switch { "en-US" => 1, "ja-JP" => 2, _ => 0 } };
		DialogUi.Add(panel, "界面语言", language);
		var preview = new CheckBox { Content = "点击上传或下载时先预览", IsChecked = _settings.PreviewBeforeTransfer, Margin = new Thickness(0, 16, 0, 0) };
		panel.Children.Add(preview);
		var verify = new CheckBox { Content = "严格校验文件内容（较慢）", IsChecked = _settings.VerifyContent, Margin = new Thickness(0, 10, 0, 0) };
		panel.Children.Add(verify);
		DialogUi.Hint(panel, "语言保存后立即生效；传输规则在“规则”中设置。操作日志暂保留中文。");
		DialogUi.Buttons(panel, dialog, "取消修改").Click += (_, _) => dialog.DialogResult = true;
		if (dialog.ShowDialog() != true) return;
		await RunOperationAsync("保存参数", async token =>
		{
			var selectedLanguage = language.SelectedIndex switch { 1 => "en-US", 2 => "ja-JP", _ => "zh-CN" };
			// The chosen language is compared against the one in effect before the save, so the
			// log line appears only when it really changed.
			var changed = selectedLanguage != _settings.Language;
			await SaveDialogSettingsAsync(language, preview, verify, token);
			if (changed) Log("语言设置已保存并立即生效");
		});
	}

	private void AboutClick(object sender, RoutedEventArgs e)
	{
		var dialog = new Window { Title = UiLanguage.Text("关于我们"), Width = 380, SizeToContent = SizeToContent.Height, Owner = this, Icon = Icon, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
		var panel = DialogUi.Panel(dialog);
		panel.Children.Add(new TextBlock { Text = "RalteLio", FontSize = 20, FontWeight = FontWeights.SemiBold });
		panel.Children.Add(new TextBlock { Text = $"{ProductVersion}", Margin = new(0, 8, 0, 0) });
		DialogUi.Add(panel, "联系邮箱", new TextBox { Text = "support@ftpapp.example", IsReadOnly = true, BorderThickness = new(0), Background = System.Windows.Media.Brushes.Transparent });
		var close = new Button { Content = "关闭", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 20, 0, 0) };
		close.Click += (_, _) => dialog.Close();
		panel.Children.Add(close);
		dialog.ShowDialog();
	}

	/// <summary>
	/// The informational version is cut at '+', so "1.2.0+abc123" shows as "1.2.0". Single throws
	/// if the attribute is absent or repeated.
	/// </summary>
	private static string ProductVersion => typeof(MainWindow).Assembly
		.GetCustomAttributes<AssemblyInformationalVersionAttribute>().Single().InformationalVersion
		.Split('+')[0];

	private void CheckUpdateClick(object sender, RoutedEventArgs e) =>
		new UpdateDialog { Owner = this, Icon = Icon }.ShowDialog();

	private void FeedbackClick(object sender, RoutedEventArgs e)
	{
		var dialog = new Window { Title = UiLanguage.Text("问题反馈"), Owner = this, Icon = Icon,
			Width = 500, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
		var panel = DialogUi.Panel(dialog);
		panel.Children.Add(new TextBox { Text = "support@ftpapp.example", IsReadOnly = true });
		DialogUi.Hint(panel, "请描述操作步骤、预期结果和实际情况。请勿填写 FTP 密码。");
		var content = new TextBox
		{
			AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 180,
			MaxLength = 2000,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		panel.Children.Add(content);
		var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
		panel.Children.Add(status);
		var open = new Button { Content = UiLanguage.Text("打开邮件草稿"), Margin = new(0, 12, 0, 0) };
		panel.Children.Add(open);
		open.Click += (_, _) =>
		{
			var body = $"RalteLio {ProductVersion}\r\n\r\n{content.Text}";
			// Subject and body are escaped with EscapeDataString, so line breaks and symbols in
			// the user's text survive inside the mailto URI.
			var uri = $"mailto:support@ftpapp.example?subject={Uri.EscapeDataString("RalteLio " + ProductVersion + " feedback")}&body={Uri.EscapeDataString(body)}";
			// Shell execution passes the mailto URI to the default handler. If that fails, a
			// status hint replaces a crash.
			try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose(); }
			catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
			{ status.Text = UiLanguage.Text("无法打开邮件应用，请复制内容后发送到上方邮箱。"); }
		};
		var copy = new Button { Content = UiLanguage.Text("复制反馈内容"), Margin = new(0, 8, 0, 0) };
		panel.Children.Add(copy);
		copy.Click += (_, _) =>
		{
			// The clipboard can fail with ExternalException when another process holds it, so the
			// user is told to retry.
			try { Clipboard.SetText($"RalteLio {ProductVersion}\r\n\r\n{content.Text}"); status.Text = UiLanguage.Text("已复制。"); }
			catch (ExternalException) { status.Text = UiLanguage.Text("复制失败，请重试。"); }
		};
		dialog.ShowDialog();
	}

	/// <summary>
	/// A completed phase takes priority over direction. A null direction gives the generic
	/// transferring label.
	/// </summary>
	private static string TaskProgressLabel(TransferDirection? direction, TransferPhase? phase = null) =>
		UiLanguage.Text(phase == TransferPhase.Completed ? "完成" : direction == TransferDirection.Upload ? "正在上传"
			: direction == TransferDirection.Download ? "正在下载" : "正在传输");

	/// <summary>
	/// The queue clock is updated before the item switch. Timing is reset only when the item id
	/// changes, so calling again with a new phase for the same item keeps its elapsed time and
	/// baseline.
	/// </summary>
	private void BeginFileProgress(TransferItem item, TransferPhase? phase = null)
	{
		UpdateQueueProgressClock();
		_queueProgress?.BeginItem(item.Id, false);
		if (_progressItemId != item.Id)
		{
			_progressItemId = item.Id;
			_progressStarted = DateTime.UtcNow;
			// The baseline keeps the progress object present when the item began, so
			// ObserveFileProgress can ignore a progress object left over from the previous file.
			_progressBaseline = _transferControl?.Progress;
			_visibleProgress = null;
		}
		_progressDirection = item.Direction;
		_progressFile = item.RelativePath;
		_progressPhase = phase;
		// A size is expected only for a non-ASCII, unplanned file with a non-negative size.
		// Otherwise it is null, which hides the bar until real progress arrives.
		_progressExpectedBytes = !item.NeedsPlanning && !item.Ascii && item.Source.Kind == EntryKind.File &&
			item.Source.Size is >= 0 ? item.Source.Size : null;
	}

	private TransferProgress? ObserveFileProgress(TransferProgress? progress)
	{
		// New progress is adopted only during StageIntent and only when it is not the baseline. In
		// other cases the last visible value is returned, which is null right after a new item
		// starts.
		if (_progressPhase == TransferPhase.StageIntent && progress is not null && !ReferenceEquals(progress, _progressBaseline))
			_visibleProgress = progress;
		return _visibleProgress;
	}

	private void RenderTransferProgress(TransferProgress? progress, double rate, TimeSpan waiting, bool paused)
	{
		var total = progress is null ? _progressExpectedBytes : progress.Length;
		var position = progress?.Position ?? 0L;
		var completed = progress is not null && total is { } length && length >= 0 && position >= length;
		// For example, 524288 of 2097152 bytes gives 25%. A zero or unknown total shows 100 only
		// when completed.
		double percent = total is > 0 ? Math.Clamp(100.0 * position / total.Value, 0, 100) : completed ? 100 : 0;
		TransferProgressBar.IsIndeterminate = false;
		// Hidden rather than Collapsed keeps the bar's layout space while the total is unknown.
		TransferProgressBar.Visibility = total is null ? Visibility.Hidden : Visibility.Visible;
		TransferProgressBar.Value = percent;
		AutomationProperties.SetName(TransferProgressBar, UiLanguage.Text("当前文件进度"));
		var state = paused ? UiLanguage.Text("暂停请求中 / 已暂停") : TaskProgressLabel(_progressDirection, _progressPhase);
		if (!paused && waiting >= TimeSpan.FromSeconds(15))
			state += " · " + string.Format(UiLanguage.Text("已等待 {0} 秒，可停止后重试"), (int)waiting.TotalSeconds);
		var elapsed = $"{UiLanguage.Text("已用")} {DateTime.UtcNow - _progressStarted:hh\\:mm\\:ss}";
		TransferStatsLabel.Text = elapsed;
		if (progress is not null || total is not null)
		{
			var speed = paused ? 0 : Math.Max(0, rate);
			var size = total is { } bytes ? ProgressSize(bytes) : UiLanguage.Text("未知");
			var percentage = total is not null ? $"{percent:F0}%" : "—";
			TransferStatsLabel.Text = $"{ProgressSize(position)} / {size} · {ProgressSize((long)speed)}/s · {percentage} · {elapsed}";
			// The remaining time appears only during StageIntent with a positive speed and is
			// capped at 99 days. For example, 10485760 bytes left at 1048576 B/s gives 00:00:10.
			if (!completed && progress is not null && _progressPhase == TransferPhase.StageIntent && speed > 0 && total is { } left && left > position)
				TransferStatsLabel.Text += " · " + UiLanguage.Text("剩余") + " " +
					TimeSpan.FromSeconds(Math.Min(TimeSpan.FromDays(99).TotalSeconds, (left - position) / speed)).ToString(@"hh\:mm\:ss");
		}
		// The label shows only the last '/' segment of the path. The tooltip carries the full
		// relative path.
		TransferProgressLabel.Text = _progressFile.Length > 0 ? $"{_progressFile.Split('/')[^1]} · {state}" : state;
		TransferProgressLabel.ToolTip = _progressFile.Length == 0 ? state : $"{_progressFile} · {state}";
		TransferStatsLabel.ToolTip = $"{TransferStatsLabel.Text}\n{UiLanguage.Text("速度为最近 3 秒平均值。")}";
		RenderQueueProgress(progress, rate, paused, waiting >= TimeSpan.FromSeconds(15), TransferStatsLabel.Text);
	}

	/// <summary>
	/// Binary units are used: 1536 gives "1.5 KiB", and 3145728 gives "3.0 MiB".
	/// </summary>
	private static string ProgressSize(long bytes) => bytes switch
	{ >= 1024L * 1024 => $"{bytes / 1048576.0:N1} MiB", >= 1024 => $"{bytes / 1024.0:N1} KiB", _ => $"{bytes:N0} B" };

	private void PauseQueueClick(object sender, RoutedEventArgs e)
	{
		if (_transferControl is null) return;
		// The queue clock is brought up to date both before and after the toggle, so it accounts
		// time on each side of the pause or resume.
		UpdateQueueProgressClock();
		if (_transferControl.IsPaused) _transferControl.Resume(); else _transferControl.Pause();
		UpdateQueueProgressClock();
		UpdatePauseAction();
	}

	private void UpdatePauseAction()
	{
		// A null control counts as not paused, so the button offers pausing by default.
		var text = UiLanguage.Text(_transferControl?.IsPaused == true ? "继续传输" : "暂停传输");
		PauseQueueButton.Content = _transferControl?.IsPaused == true ? "▶" : "Ⅱ";
		PauseQueueButton.ToolTip = text;
		AutomationProperties.SetName(PauseQueueButton, text);
		PauseTransferMenu.Header = text;
	}
}
