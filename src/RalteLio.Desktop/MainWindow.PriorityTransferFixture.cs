/*
 * Runs an end-to-end check, against a loopback server, that the queue's prioritize action reorders
 * pending entries during a live, throttled transfer without stopping the running stream or
 * clearing the paused state. For each direction it creates source files (also staging them on the
 * server for downloads), queues two batches, starts the first, pauses it, prioritizes the folder
 * entries of the second batch, then resumes. It then checks completion-log order, file contents,
 * behaviour when idle, and localized menu text. Results go to the check callback, and screenshots
 * go through capture. Shared window state (_rateLimit, _transferControl, _operation, the journal
 * and the UI language) is changed during the run and reset in finally blocks.
 */
using System.IO;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RalteLio.Core;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    private async Task RunPriorityTransferFixtureAsync(string directory, Action<bool, string> check, Func<string, Task> capture)
    {
        // Throws before touching any state unless a remote session exists and the active site's
        // host is 127.0.0.1.
        if (_remote == null || _activeSite?.Host != "127.0.0.1")
        {
            throw new InvalidOperationException("Priority fixture requires loopback.");
        }
        // Chinese is forced because the log parsing further down matches the Chinese completion
        // phrases; the outer finally puts the original language back.
        var originalLanguage = UiLanguage.Language;
        UiLanguage.Language = "zh-CN";
        UiLanguage.Apply(this);
        try
        {
        foreach (var direction in new[] { TransferDirection.Upload, TransferDirection.Download })
        {
            var root = Path.Combine(directory, "priority-" + direction);
            Directory.CreateDirectory(root);
            var sources = Path.Combine(directory, "priority-sources-" + direction);
            Directory.CreateDirectory(Path.Combine(sources, "folder"));
            var remote = _remotePath.TrimEnd('/') + "/priority-" + direction;
            await _remote.CreateDirectoryAsync(remote);
            var contents = new Dictionary<string, byte[]>();
            // At the 64 KiB/s limit set below, this 1 MiB file takes about 1048576 / 65536 = 16
            // seconds, which keeps it running long enough to pause and reprioritize.
            contents["a-active.bin"] = RandomNumberGenerator.GetBytes(1024 * 1024);
            contents["b-normal.txt"] = "normal file"u8.ToArray();
            contents["folder/c-first.txt"] = "first priority file"u8.ToArray();
            contents["folder/d-second.txt"] = "second priority file"u8.ToArray();
            // This file shares a batch with the folder but is never selected, so it shows whether
            // prioritizing pulls in unselected siblings.
            contents["e-unselected.txt"] = "must stay pending"u8.ToArray();
            foreach (var (path, bytes) in contents)
            {
                await File.WriteAllBytesAsync(Path.Combine(sources, path), bytes);
            }

            if (direction == TransferDirection.Download)
            {
                // Downloads need the files on the server first; the folder must exist before the
                // "folder/..." uploads.
                await _remote.CreateDirectoryAsync(remote + "/folder");
                foreach (var path in contents.Keys)
                {
                    await _remote.UploadAsync(Path.Combine(sources, path), remote + "/" + path, TransferWriteMode.Overwrite);
                }
            }

            // Copies the active site; the local side is the sources for uploads and the empty root
            // for downloads.
            var endpoint = _activeSite with
            {
                Name = "优先传输测试",
                LocalDirectory = direction == TransferDirection.Upload ? sources : root,
                RemoteDirectory = remote,
                FileMode = FileTransferMode.Binary,
            };
            var policy = TransferPolicySnapshot.Create(direction, new TransferPolicyLayer { Conflict = ConflictPolicy.Overwrite });
            Task<QueueBatch> job(string[] names) => BuildQueueBatchAsync(direction, endpoint, sources, policy, remote, names);
            var first = await job(new[] { "a-active.bin", "b-normal.txt" });
            var second = await job(new[] { "folder", "e-unselected.txt" });
            await _journal.AddAsync(first);
            await _journal.AddAsync(second);
            BottomTabs.SelectedItem = QueueTab;
            RefreshQueue();
            // Single throws if the path is missing or appears twice in the batch.
            var activeId = first.Entries.Single(entry => entry.Item.RelativePath == "a-active.bin").Item.Id;
            var unselectedId = second.Entries.Single(entry => entry.Item.RelativePath == "e-unselected.txt").Item.Id;
            // The chosen set holds the folder entry itself plus every entry beneath it.
            var chosenIds = second.Entries.Where(entry => entry.Item.RelativePath == "folder" || entry.Item.RelativePath.StartsWith("folder/")).Select(entry => entry.Item.Id).ToHashSet();
            // Remembers the log length so later parsing sees only this run's lines.
            var logStart = _logEntries.Count;
            _rateLimit = 64 * 1024;
            // Not awaited, so the fixture can act while the queue runs, starting from the first
            // batch.
            var transfer = RunQueueAsync(null, first.Id);
            Exception? failure = null;
            try
            {
                var deadline = DateTime.UtcNow.AddSeconds(20);
                // Polls every 20 ms until the active entry is Running and real bytes have moved,
                // or the transfer ends, with a 20-second limit.
                while (!transfer.IsCompleted && (_journal.Document.Batches.Single(batch => batch.Id == first.Id).Entries
                    .Single(entry => entry.Item.Id == activeId).Status != QueueStatus.Running || _transferControl?.Progress?.BytesProcessed is not > 0))
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("No real stream progress.");
                    await Task.Delay(20);
                }
                check(!transfer.IsCompleted && _transferControl != null, "priority-real-stream-started-" + direction);
                PauseQueueButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Gives the pause a moment to take effect before rows are selected.
                await Task.Delay(100);
                SelectQueueRows(chosenIds);
                // A descending path sort alone would place "folder/d-second.txt" before "folder";
                // the later check still expects the active row first and "folder" second.
                QueueRows.Items.SortDescriptions.Add(new SortDescription(nameof(QueueRow.Path), ListSortDirection.Descending));
                PopulateQueueMenu();
                var priority = QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(menu => menu.Tag is "prioritize");
                check(priority.IsEnabled && !QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(menu => menu.Tag is "clear-selected").IsEnabled, "priority-allowed-during-transfer-with-cleanup-disabled-" + direction);
                priority.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await _queueMenuAction!;
                // Reads the persisted queue from the store, so the check covers the saved document
                // and not only memory.
                var live = await _store.LoadAsync<QueueDocument>("queue");
                check(live.Batches.Single(batch => batch.Id == first.Id).Entries.Single(entry => entry.Item.Id == activeId).Status == QueueStatus.Running
                    && live.Batches.SelectMany(batch => batch.Entries).Where(entry => chosenIds.Contains(entry.Item.Id)).All(entry => entry.Status == QueueStatus.Pending && entry.Priority > 0)
                    && (_transferControl?.IsPaused ?? false), "priority-keeps-current-stream-and-paused-state-" + direction);
                check(QueueRows.Items.Cast<QueueRow>().First().ItemId == activeId
                    && QueueRows.SelectedItems.Cast<QueueRow>().Select(row => row.ItemId).ToHashSet().SetEquals(chosenIds)
                    && QueueRows.Items.Cast<QueueRow>().Skip(1).First().Path == "folder", "priority-visible-order-keeps-parent-first-" + direction);
                await capture("queue-priority-" + direction + ".png");
                // Clears both the window limit and the live control's rate, and the second pause
                // click resumes, so the remaining files finish quickly.
                _rateLimit = 0;
                _transferControl!.BytesPerSecond = 0;
                PauseQueueButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await transfer.WaitAsync(TimeSpan.FromSeconds(45));
                // Splits each new log line on " · ". For example, a line whose first part ends in
                // "上传已完成" followed by "folder/c-first.txt" yields "folder/c-first.txt".
                var entryOrder = _logEntries.Skip(logStart).Select(line => line.Text.Split(" · "))
                        .Where(parts => parts.Length > 1 && new[] { "上传已完成", "下载已完成" }.Any(parts[0].EndsWith))
                        .Select(parts => parts[1]).ToArray();
                // Expected order: the running file finishes, the prioritized folder files jump
                // ahead, then the rest of the first batch; e-unselected never appears.
                check(entryOrder.SequenceEqual(new[] { "a-active.bin", "folder/c-first.txt", "folder/d-second.txt", "b-normal.txt" }),
                    "priority-real-transfer-order-across-batches-" + direction);
                check(_journal.Document.Batches.Single(batch => batch.Id == second.Id).Entries.Single(entry => entry.Item.Id == unselectedId).Status == QueueStatus.Pending,
                    "priority-does-not-start-unselected-batch-sibling-" + direction);
                foreach (var relative in entryOrder)
                {
                    // Upload results are fetched back flattened, so "folder/c-first.txt" becomes
                    // "folder-c-first.txt" under root; download results are read where they were
                    // written.
                    var output = direction == TransferDirection.Upload ? Path.Combine(root, relative.Replace('/', '-')) : Path.Combine(root, relative);
                    if (direction == TransferDirection.Upload)
                    {
                        await _remote.DownloadAsync(remote + "/" + relative, output, TransferWriteMode.Overwrite);
                    }
                    check((await File.ReadAllBytesAsync(output)).SequenceEqual(contents[relative]), "priority-real-content-" + direction + "-" + relative);
                }
                // Prioritizing again with nothing running must only reorder; the check expects
                // _operation to stay null and the entry to stay Pending.
                SelectQueueRows(new HashSet<Guid> { unselectedId });
                PopulateQueueMenu();
                QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(menu => menu.Tag is "prioritize").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await _queueMenuAction!;
                check(_operation == null && _journal.Document.Batches.Single(batch => batch.Id == second.Id).Entries.Single(entry => entry.Item.Id == unselectedId).Status == QueueStatus.Pending,
                    "priority-idle-only-reorders-without-autostart-" + direction);
                foreach (var language in new[] { "zh-CN", "en-US", "ja-JP" })
                {
                    UiLanguage.Language = language;
                    PopulateQueueMenu();
                    // The header must equal the translation of the Chinese key for each language
                    // in turn.
                    check((string)QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(menu => menu.Tag is "prioritize").Header == UiLanguage.Text("优先传输"), "priority-menu-language-" + direction + "-" + language);
                }
                UiLanguage.Language = "zh-CN";
                BottomTabs.SelectedItem = CompletedTab;
                PopulateQueueMenu();
                // The completed tab must not offer the prioritize item.
                check(!QueueRows.ContextMenu.Items.OfType<MenuItem>().Any(menu => menu.Tag is "prioritize"), "priority-absent-on-completed-" + direction);
            }
            catch (Exception caughtFailure)
            {
                // Held instead of thrown so cleanup and journal removal run first.
                failure = caughtFailure;
            }
            finally
            {
                _rateLimit = 0;
                if (!transfer.IsCompleted)
                {
                    // Cancels the unfinished transfer and resumes it out of the paused state
                    // before the await below.
                    _operation?.Cancel();
                    _transferControl?.Resume();
                }
            }
            await transfer;
            // Deletes every entry of both fixture batches so later runs start from an empty queue.
            await _journal.RemoveAsync(_journal.Document.Batches.Where(batch => batch.Id == first.Id || batch.Id == second.Id).SelectMany(batch => batch.Entries).Select(entry => entry.Item.Id).ToHashSet());
            BottomTabs.SelectedItem = QueueTab;
            RefreshQueue();
            // Rethrows with the original stack trace only after cleanup, which ends the direction
            // loop.
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        }
        finally
        {
            UiLanguage.Language = originalLanguage;
            UiLanguage.Apply(this);
        }
    }
}
