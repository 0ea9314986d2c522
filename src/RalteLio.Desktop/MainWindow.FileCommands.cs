/*
 * Implements the main window's file-list context-menu commands and a few helpers around them.
 * AddFileMenuItem wires each menu entry to a Task-returning action, keeps the running action in
 * _fileMenuAction, and logs a failure instead of letting it escape. Some commands act at once
 * (clipboard, Explorer, select all), while directory loads go through RunOperationAsync with a
 * label and a cancellation token. Other helpers save dialog settings and reapply the UI language,
 * resume journal queue items while the queue is flagged busy, build a queue batch, and drive a
 * password retry dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>向文件列表右键菜单添加一项，并附带图标与快捷键提示。</summary>
    private void AddFileMenuItem(ContextMenu menu, bool local, string title, string id, bool enabled, Func<Task> action)
    {
        // Transfer entries show the upload icon in the local list and the download icon in the
        // remote list. Every other id doubles as its icon name.
        var item = new MenuItem
        {
            Header = UiLanguage.Text(title),
            Tag = id,
            IsEnabled = enabled,
            Icon = ActionIcon(id == "transfer" ? local ? "upload" : "download" : id),
        };
        // Unknown ids get an empty gesture text, so no shortcut hint is shown. The text is only a
        // hint and binds no key.
        item.InputGestureText = id switch
        {
            "transfer" => "Ctrl+T",
            "rename" => "F2",
            "mkdir" => "Insert",
            "delete" => "Delete",
            "refresh" => "F5",
            "select-all" => "Ctrl+A",
            _ => "",
        };
        item.Click += async (_, _) =>
        {
            // 复制路径为只读操作，其余操作在已有任务运行时跳过。
            if (!enabled || _closing || id != "copy" && _operation is not null) return;
            try
            {
                _fileMenuAction = action();
                await _fileMenuAction;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged. Catching here keeps a failed action from
                // escaping the async event handler.
                Log("右键操作失败（" + exception.GetType().Name + "），请刷新后重试。");
            }
        };
        menu.Items.Add(item);
    }

    private Task CopySelectedPathsAsync(FileRow[] selected)
    {
        try
        {
            // Writes one full path per line, joined with the environment newline.
            Clipboard.SetText(string.Join(Environment.NewLine, selected.Select(row => row.FullPath)));
        }
        catch (COMException)
        {
            // The copy is dropped and only logged; nothing retries it.
            Log("剪贴板暂时被占用，请重试。");
        }
        return Task.CompletedTask;
    }

    private static Task RevealInExplorerAsync(FileRow[] selected)
    {
        // Only the first selected row is revealed, and /select highlights it inside its parent
        // folder. An empty selection throws here, and the click handler logs it.
        var startInfo = new ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = true,
            Arguments = "/select,\"" + selected[0].FullPath + "\"",
        };
        Process.Start(startInfo)?.Dispose();
        return Task.CompletedTask;
    }

    private static Task SelectAllFilesAsync(DataGrid grid)
    {
        grid.SelectAll();
        return Task.CompletedTask;
    }

    private Task DeleteSelectedFilesAsync(bool local, FileRow[] selected)
        => local ? DeleteLocalFilesAsync(selected) : DeleteRemoteFilesAsync(selected);

    private Task RefreshFilesAsync(bool local)
        => RunOperationAsync("刷新目录",
            token => local ? LoadLocalAsync(_localPath, token) : LoadRemoteAsync(_remotePath, token));

    private Task OpenParentFolderAsync(bool local)
    {
        // The remote parent is computed even for the local list but is used only when local is
        // false. For example, "/home/user/" trims to "/home/user", where separator is 5, giving
        // "/home". For "/home" the separator is 0, so the parent is "/".
        var trimmed = _remotePath.TrimEnd('/');
        var separator = trimmed.LastIndexOf('/');
        var parent = local ? LocalParentPath(_localPath) : separator <= 0 ? "/" : trimmed.Substring(0, separator);
        // A null local parent means there is nothing to open, so no operation starts.
        if (parent is null)
            return Task.CompletedTask;
        return RunOperationAsync("读取上级目录",
            token => local ? LoadLocalAsync(parent, token) : LoadRemoteAsync(parent, token));
    }

    /// <summary>切换到指定目录；远程会话已更换时忽略旧菜单项。</summary>
    private async Task OpenPathAsync(string path, IRemoteFileSystem? session, bool local)
        {
            if (!local && !ReferenceEquals(session, _remote)) return;
            await RunOperationAsync("切换目录",
                token => local ? LoadLocalAsync(path, token) : LoadRemoteAsync(path, token));
        }

    private async Task SaveDialogSettingsAsync(ComboBox language, CheckBox preview, CheckBox verify, CancellationToken token)
    {
        // SelectedIndex 1 and 2 map to en-US and ja-JP. Any other index, including -1 with nothing
        // selected, falls back to zh-CN. Unchecked or indeterminate boxes save false.
        await SaveSettingsAsync(_settings with
        {
            Language = language.SelectedIndex switch
            {
                1 => "en-US",
                2 => "ja-JP",
                _ => "zh-CN",
            },
            PreviewBeforeTransfer = preview.IsChecked.GetValueOrDefault(),
            VerifyContent = verify.IsChecked.GetValueOrDefault(),
        });
        // The language is applied after saving. The queue and file summaries are then redrawn so
        // their texts follow it, and the remote summary only while a session exists.
        UiLanguage.Language = _settings.Language;
        UiLanguage.Apply(this);
        RefreshQueue();
        UpdateFileSummary(LocalFiles); if (_remote is not null) UpdateFileSummary(RemoteFiles);
    }

    private async Task<IReadOnlySet<Guid>> ContinueQueueItemsAsync(IReadOnlySet<Guid> ids)
    {
        // The busy flag covers the whole call and is cleared in finally, even on failure.
        _queuePriorityBusy = true;
        try
        {
            var resumed = await _journal.ContinueAsync(ids);
            // Resumed ids join the current execution selection only when one exists.
            _queueExecutionSelection?.UnionWith(resumed);
            RefreshQueue();
            if (resumed.Count > 0)
                AddLogEntry(string.Format(UiLanguage.Text("已将 {0} 项加入等待队列"), resumed.Count), "信息");
            return resumed;
        }
        catch (Exception)
        {
            AddLogEntry(UiLanguage.Text("恢复传输失败，请重试。"), "错误");
            // On failure callers get an empty set, which reads as nothing resumed.
            return new HashSet<Guid>();
        }
        finally
        {
            _queuePriorityBusy = false;
        }
    }

    private async Task<QueueBatch> BuildQueueBatchAsync(TransferDirection direction, SiteProfile endpoint,
        string sources, TransferPolicySnapshot policy, string root, params string[] names)
    {
        // A download gets one entry per name. An upload is planned from the sources folder and
        // previewed against root, and each planned item becomes a Pending entry with zero
        // progress. The default tokens leave both steps uncancellable.
        QueueEntry[] entries = direction == TransferDirection.Download
            ? names.Select(name => DownloadSelection(endpoint, name, null)).ToArray()
            : (await new TransferPlanner().PreviewUploadAsync(_remote,
                    new UploadPlanner(null).Build([new UploadSource(sources, "", names)], policy, true, default),
                    root, default)).Items
                .Select(item => new QueueEntry(item, QueueStatus.Pending, null, null, null, 0L))
                .ToArray();
        return new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, endpoint, PolicyNames.ToLayer(policy), entries);
    }

    /// <summary>检查重试提示说明了拒绝原因，再填入密码并触发默认按钮。</summary>
    private static Exception? FillRetryPrompt(PasswordDialog dialog, RemoteProtocol protocol, string password,
        Action<bool, string> check, Func<DependencyObject, IEnumerable<DependencyObject>> descendants)
    {
        try
        {
            // check receives whether any text mentions the previous login, under a label that
            // includes the protocol.
            check(descendants(dialog).OfType<TextBlock>().Any(text => text.Text.Contains("上次登录")),
                "auth-retry-prompt-explains-rejection-" + protocol);
            // Single throws when there are zero or several password boxes or default buttons, and
            // the catch below handles that.
            descendants(dialog).OfType<PasswordBox>().Single().Password = password;
            descendants(dialog).OfType<Button>().Single(button => button.IsDefault)
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            return null;
        }
        catch (Exception exception)
        {
            // On any failure the dialog is closed and the exception is returned rather than
            // thrown. A null result means the default button was clicked.
            dialog.Close();
            return exception;
        }
    }
}
