/*
 * Exercises the queue's Continue action end to end against a loopback server. It uploads three
 * files, journals a stopped batch whose entries sit at different checkpoint phases, and runs a
 * second, throttled batch so a real download is in flight. With that stream paused, it
 * multi-selects the stopped rows and clicks Continue through the context menu. It then checks that
 * the live stream and its checkpoint are untouched and that the saved waiting entries keep their
 * checkpoints. Finally it unthrottles, lets the queue drain and compares every downloaded file
 * byte for byte. Results and screenshots are reported through the check and capture callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalteLio.Core;
using RalteLio.Protocols;
using RalteLio.Transfers;
using RalteLio.Persistence;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows.Threading;
namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    private async Task RunContinueTransferFixtureAsync(string directory, Action<bool, string> check, Func<string, Task> capture)
    {
        if (_remote is null || _activeSite?.Host != "127.0.0.1") throw new InvalidOperationException("Continue fixture requires loopback.");
        // Restored in the finally block, since the fixture switches the UI language several times.
        string savedLanguage = UiLanguage.Language;
        string download = Path.Combine(directory, "continue-download"), sources = Path.Combine(directory, "continue-sources"); Directory.CreateDirectory(download); Directory.CreateDirectory(sources);
        // Upload the fixture through the connected loopback client. This keeps the UI on a real
        // active session instead of changing SiteProfile, credentials, protocol, or TLS settings.
        string remote = _remotePath.TrimEnd('/') + "/continue-download";
        await _remote.CreateDirectoryAsync(remote);
        await _remote.CreateDirectoryAsync(remote + "/folder");
        var contents = new Dictionary<string, byte[]>
        {
            ["active.bin"] = RandomNumberGenerator.GetBytes(1024 * 1024),
            ["folder/Filesystem.php"] = "stopped before data stream 日本語"u8.ToArray(),
            ["partial.jpg"] = RandomNumberGenerator.GetBytes(8192)
        };
        foreach (var (name, bytes) in contents)
        {
            // Local source copies use only the file name, so folder/Filesystem.php is staged as
            // sources/Filesystem.php while the remote path keeps the subfolder.
            string source = Path.Combine(sources, Path.GetFileName(name)); await File.WriteAllBytesAsync(source, bytes);
            await _remote.UploadAsync(source, remote + "/" + name, TransferWriteMode.Overwrite);
        }
        // The with-expression copies the live site and changes only the name, directories and
        // transfer mode, so connection settings stay as they are.
        var site = _activeSite! with { Name = "继续传输测试", LocalDirectory = download, RemoteDirectory = remote, FileMode = FileTransferMode.Binary };
        var policy = TransferPolicySnapshot.Create(TransferDirection.Download, new() { Conflict = ConflictPolicy.Overwrite });
        // Only "folder" and "partial.jpg" are selected, and the check expects three items: the
        // folder, the file inside it and partial.jpg. active.bin is left for the separate active
        // batch.
        var preview = await new TransferPlanner().PreviewDownloadAsync(_remote, remote, download, ["folder", "partial.jpg"], policy, default);
        check(preview.CanQueue && preview.Items.Count == 3 && preview.Items.All(item => item.Source.Hash is null), "continue-three-real-stopped-shapes-without-hashes");
        var entries = preview.Items.Select(item =>
        {
            // The sidecar sits beside the target file and is named from the item id in "N" format,
            // which is 32 hex digits without hyphens.
            string sidecar = Path.Combine(Path.GetDirectoryName(item.LocalPath)!, ".raltelio-" + item.Id.ToString("N"));
            bool folder = item.Source.Kind == EntryKind.Directory;
            // Every entry starts Canceled. partial.jpg is set to StageIntent and the others to
            // Staged, and the directory entry gets no staging or backup paths.
            return new QueueEntry(item, QueueStatus.Canceled, null, new(item.Id, item.RelativePath == "partial.jpg" ? TransferPhase.StageIntent : TransferPhase.Staged, folder ? null : sidecar + ".partial", folder ? null : sidecar + ".backup", "Stopped"));
        }).ToArray();
        Directory.CreateDirectory(Path.Combine(download, "folder"));
        var partialEntry = entries.Single(entry => entry.Item.RelativePath == "partial.jpg");
        // Seeds the staging file with the first 1024 of the 8192 bytes, so partial.jpg resumes
        // from a real partial download.
        await File.WriteAllBytesAsync(partialEntry.Checkpoint.StagingPath!, contents["partial.jpg"][..1024]);
        // A stopped entry that is never selected; it must still be Canceled at the end.
        var unselected = DownloadSelection(site, "unselected.txt", null) with { Status = QueueStatus.Canceled };
        var stoppedBatch = new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, site, PolicyNames.ToLayer(policy), [.. entries, unselected]);
        var activeItem = DownloadSelection(site, "active.bin", null);
        var activeBatch = new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, site, PolicyNames.ToLayer(policy), [activeItem]);
        await _journal.AddAsync(stoppedBatch); await _journal.AddAsync(activeBatch);
        BottomTabs.SelectedItem = QueueTab; RefreshQueue();
        // At 64 KiB/s the 1 MiB active.bin needs about 16 seconds, which leaves time to pause it
        // mid-stream.
        _rateLimit = 64 * 1024;
        Task queueTask = RunQueueAsync(null, activeBatch.Id);
        try
        {
            UiLanguage.Language = "zh-CN"; UiLanguage.Apply(this);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // Polls every 20 ms until bytes have moved or the run ends, giving up after 20
            // seconds.
            while (!queueTask.IsCompleted && _transferControl?.Progress?.BytesProcessed is not > 0)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Continue fixture stream did not start.");
                await Task.Delay(20);
            }
            check(!queueTask.IsCompleted, "continue-real-download-running");
            PauseQueueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Gives the pause time to take effect before the control, checkpoint and byte count
            // are captured for later comparison.
            await Task.Delay(150);
            TransferControl? pausedControl = _transferControl;
            TransferCheckpoint pausedCheckpoint = FindQueueEntry(activeItem.Item.Id).Checkpoint;
            long? pausedBytes = pausedControl?.Progress?.BytesProcessed;
            var selectedIds = entries.Select(entry => entry.Item.Id).ToHashSet();
            QueueRows.UnselectAll();
            // Selects only the three stopped entries from the preview, leaving the unselected one
            // out.
            foreach (var row in QueueRows.Items.Cast<QueueRow>().Where(row => selectedIds.Contains(row.ItemId))) QueueRows.SelectedItems.Add(row);
            foreach (var language in new[] { "zh-CN", "en-US", "ja-JP" })
            {
                UiLanguage.Language = language; PopulateQueueMenu();
                var resumeItem = QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => item.Tag as string == "resume");
                // The header is compared with the translation of the Chinese key, so each language
                // must show its own text for the same menu item.
                check(resumeItem.IsEnabled && (string)resumeItem.Header! == UiLanguage.Text("继续传输"), "continue-multiselect-available-during-download-" + language);
            }
            UiLanguage.Language = "zh-CN"; PopulateQueueMenu(); QueueRows.ContextMenu!.IsOpen = true;
            await capture("continue-stopped-menu.png"); QueueRows.ContextMenu!.IsOpen = false;
            // Execute the actual Continue action through the menu click path. Its async
            // side effects must be awaited by the same operation to avoid a fire-and-forget
            // race where the verifier immediately reads stale Window state.
            QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => item.Tag as string == "resume").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Waits for the click handler's asynchronous work, so the checks below read the
            // updated window state.
            await _queueMenuAction;
            // Continue must not replace or resume the paused control, move its byte count or
            // checkpoint, or change the active entry from Running.
            check(ReferenceEquals(pausedControl, _transferControl) && pausedControl?.IsPaused == true
                && pausedControl.Progress?.BytesProcessed == pausedBytes
                && FindQueueEntry(activeItem.Item.Id).Checkpoint == pausedCheckpoint
                && FindQueueEntry(activeItem.Item.Id).Status == QueueStatus.Running,
                "continue-keeps-current-stream-checkpoint-and-pause-state");
            // Reads the persisted queue rather than window state. Take(3) works because the
            // unselected entry was appended last.
            QueueDocument savedBeforeResume = await _store.LoadAsync<QueueDocument>("queue");
            QueueBatch actualStoppedBatch = savedBeforeResume.Batches.Single(batch => batch.Id == stoppedBatch.Id);
            IReadOnlyList<QueueEntry> actualEntries = actualStoppedBatch.Entries;
            check(actualEntries.Take(3).All(entry => entry.Status == QueueStatus.ResumePending)
                && actualEntries.Take(3).Select(entry => entry.Checkpoint).SequenceEqual(entries.Select(entry => entry.Checkpoint)), "continue-saved-waiting-tasks-retain-checkpoints");
            check(QueueRows.Items.Cast<QueueRow>().Where(row => selectedIds.Contains(row.ItemId)).All(row => row.Status == "等待") && QueueSummary.Text.Contains("等待 3", StringComparison.Ordinal),
                "continue-waiting-count-and-row-labels");
            PopulateQueueMenu();
            // Once the entries are waiting, neither resume nor retry may be offered, so Continue
            // cannot be requested twice.
            check(!QueueRows.ContextMenu.Items.OfType<MenuItem>().Any(item => item.Tag as string is "resume" or "retry"), "continue-no-duplicate-request");
            await capture("continue-stopped-waiting.png");
            // Clears both the stored limit and the live control's limit, then clicks the pause
            // button a second time before waiting up to 45 seconds for the run.
            _rateLimit = 0; _transferControl!.BytesPerSecond = 0;
            PauseQueueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await queueTask.WaitAsync(TimeSpan.FromSeconds(45));
            check(entries.All(entry => FindQueueEntry(entry.Item.Id).Status == QueueStatus.Completed) && FindQueueEntry(activeItem.Item.Id).Status == QueueStatus.Completed,
                "continue-stopped-directory-prestream-and-partial-all-complete");
            check(FindQueueEntry(unselected.Item.Id).Status == QueueStatus.Canceled, "continue-does-not-start-unselected-stopped-task");
            foreach (var (name, bytes) in contents)
            {
                // Keys in contents are relative paths, so folder/Filesystem.php is read from
                // inside the download folder.
                byte[] actual = await File.ReadAllBytesAsync(Path.Combine(download, name));
                check(actual.AsSpan().SequenceEqual(bytes), "continue-content-" + name);
            }
            // After success, the seeded staging file and its backup path must both be gone.
            check(!File.Exists(partialEntry.Checkpoint.StagingPath) && !File.Exists(partialEntry.Checkpoint.BackupPath), "continue-success-finalizes-own-partial");
            BottomTabs.SelectedItem = CompletedTab; RefreshQueue();
            check(entries.All(entry => QueueRows.Items.Cast<QueueRow>().Any(row => row.ItemId == entry.Item.Id)), "continue-moves-finished-work-to-completed-tab");
        }
        finally
        {
            _rateLimit = 0;
            // If the run is still going after a failed check or an exception, it is cancelled and
            // the control resumed, so the await below can finish.
            if (!queueTask.IsCompleted) { _operation?.Cancel(); _transferControl?.Resume(); }
            await queueTask;
            // Collects item ids from both fixture batches in the current journal document and
            // removes those entries.
            await _journal.RemoveAsync(_journal.Document.Batches.Where(batch => batch.Id == stoppedBatch.Id || batch.Id == activeBatch.Id).SelectMany(batch => batch.Entries).Select(entry => entry.Item.Id).ToHashSet());
            // Returns to the queue tab and restores the saved UI language.
            BottomTabs.SelectedItem = QueueTab; RefreshQueue(); UiLanguage.Language = savedLanguage; UiLanguage.Apply(this);
        }
    }
}
