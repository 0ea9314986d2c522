/*
 * Exercises the queue overview end to end against a loopback server. It uploads eight small files
 * and two larger binaries, then journals a selected download batch next to an unselected one. It
 * runs the selected batch under a rate limit and reports results through the check callback: the
 * live progress view, the localized status bar, the pause and stall display, checkpoint counts,
 * the copied bytes and the final idle state. Screenshots go through capture, and metrics are
 * written as JSON into the given directory. The finally block cancels or resumes an unfinished
 * run, awaits it, removes both batches from the journal and restores the UI language.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    private async Task OverviewFixtureAsync(string directory, Action<bool, string> check, Func<string, Task> capture)
    {
        // Nothing is created or uploaded unless a remote session exists and the active site's host
        // is exactly 127.0.0.1.
        if (_remote is null || _activeSite?.Host != "127.0.0.1")
        {
            throw new InvalidOperationException("Overview fixture requires loopback.");
        }
        // Saved so the finally block can restore the user's language after the locale loop changes
        // it.
        var language = UiLanguage.Language;
        var remote = _remotePath.TrimEnd('/') + "/overview";
        var sink = Path.Combine(directory, "overview-download"); Directory.CreateDirectory(sink);
        var sources = Path.Combine(directory, "overview-sources"); Directory.CreateDirectory(sources);
        await _remote.CreateDirectoryAsync(remote);
        await _remote.CreateDirectoryAsync(remote + "/small");
        // Keys "small/0.txt" to "small/7.txt", plus large.bin (1 MiB) and later.bin (128 KiB),
        // make ten files; the later checks for 10 files and "8/10" depend on this count.
        var content = Enumerable.Range(0, 8)
            .ToDictionary(index => "small/" + index + ".txt", index => Encoding.UTF8.GetBytes("small file " + index));
        content["large.bin"] = RandomNumberGenerator.GetBytes(1024 * 1024);
        content["later.bin"] = RandomNumberGenerator.GetBytes(128 * 1024);
        foreach (var (relative, value) in content)
        {
            // Local copies keep only the file name, so all ten sit flat in sources, while the
            // remote path keeps the small/ folder.
            var local = Path.Combine(sources, Path.GetFileName(relative));
            await File.WriteAllBytesAsync(local, value);
            await _remote.UploadAsync(local, remote + "/" + relative, TransferWriteMode.Overwrite);
        }

        var site = _activeSite with
        {
            Name = "队列进度测试",
            LocalDirectory = sink,
            RemoteDirectory = remote,
            FileMode = FileTransferMode.Binary
        };
        // For each transfer mode, a one-batch queue document holds a 10-byte hint.txt file entry.
        // That file is never uploaded. Validate must leave the entry still needing planning and
        // still a file.
        foreach (var mode in new[]
        {
            FileTransferMode.Binary, FileTransferMode.Ascii, FileTransferMode.Auto
        })
        {
            var modeSite = site with { FileMode = mode };
            var hint = DownloadSelection(
                modeSite,
                "hint.txt",
                new RemoteEntry("hint.txt", remote + "/hint.txt", RemoteEntryKind.File, 10, null));
            new QueueDocument(1, new[]
            {
                new QueueBatch(
                    Guid.NewGuid(),
                    DateTimeOffset.UtcNow,
                    modeSite,
                    PolicyNames.ToLayer(TransferPolicySnapshot.Create(TransferDirection.Download)),
                    new[] { hint })
            }).Validate();
            check(
                hint.Item.NeedsPlanning && hint.Item.Source.Kind == EntryKind.File,
                "overview-file-hints-preserve-required-planning-" + mode);
        }

        var listed = await _remote.ListAsync(remote);
        // The listed size of large.bin is overwritten with 1, so the journal starts with a stale
        // hint; a later check expects the real 1048576 bytes once planning has run.
        var entries = new[]
        {
            DownloadSelection(site, "small", listed.Single(entry => entry.Name == "small")),
            DownloadSelection(
                site,
                "large.bin",
                listed.Single(entry => entry.Name == "large.bin") with { Size = 1 }),
            DownloadSelection(site, "later.bin", listed.Single(entry => entry.Name == "later.bin"))
        };
        var policy = TransferPolicySnapshot.Create(
            TransferDirection.Download,
            new() { Conflict = ConflictPolicy.Overwrite });
        var batch = new QueueBatch(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            site,
            PolicyNames.ToLayer(policy),
            entries);
        // This batch shares the policy but is never passed to RunQueueAsync, so it must stay
        // Pending and stay out of the totals.
        var other = new QueueBatch(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            site,
            batch.Policy,
            [DownloadSelection(site, "unselected.txt", null)]);
        await _journal.AddAsync(batch);
        await _journal.AddAsync(other);
        BottomTabs.SelectedItem = QueueTab;
        RefreshQueue();
        // Baselines, so the later differences count only the checkpoints and table rebuilds of
        // this run.
        var beforeRows = _queueTableRefreshCount;
        var beforeCheckpoints = _queueCheckpointCount;
        var stopwatch = Stopwatch.StartNew();
        // At 64 KiB per second, large.bin takes about 16 seconds, which leaves time to sample the
        // state mid-transfer.
        _rateLimit = 64 * 1024;
        var runner = RunQueueAsync(null, batch.Id);
        try
        {
            // Polls every 25 ms until the runner is in the StageIntent phase of large.bin with a
            // positive position and at least 3 seconds have passed. It throws after 25 seconds. If
            // the runner finishes early, the loop exits and the next check fails.
            while (!runner.IsCompleted &&
                (_progressItemId != entries[1].Item.Id ||
                    _progressPhase != TransferPhase.StageIntent ||
                    ObserveFileProgress(_transferControl?.Progress)?.Position is not > 0 ||
                    stopwatch.Elapsed.TotalSeconds < 3))
            {
                if (stopwatch.Elapsed.TotalSeconds > 25)
                {
                    throw new TimeoutException("Overview stream did not start.");
                }
                await Task.Delay(25);
            }
            check(!runner.IsCompleted && _queueProgress is not null,
                "overview-real-run-with-small-files-before-large-file");
            var plannedEntry = _journal.Document.Batches
                .Single(value => value.Id == batch.Id).Entries
                .Single(value => value.Item.Id == entries[1].Item.Id);
            check(!plannedEntry.Item.NeedsPlanning &&
                plannedEntry.Item.Source.Size == content["large.bin"].Length,
                "overview-listing-hints-are-rechecked-before-execution");
            var progress = ObserveFileProgress(_transferControl!.Progress);
            // The clock is advanced before View, so the remaining-time estimate uses the current
            // time.
            UpdateQueueProgressClock();
            var view = _queueProgress!.View(_progressItemId, progress.Position, false, false);
            var deadline = stopwatch.Elapsed + TimeSpan.FromSeconds(3);
            // Waits up to three more seconds, in 100 ms steps, for the estimate to produce a
            // remaining time.
            while (view.RemainingSeconds is null && !runner.IsCompleted && stopwatch.Elapsed < deadline)
            {
                await Task.Delay(100);
                UpdateQueueProgressClock();
                progress = ObserveFileProgress(_transferControl.Progress);
                view = _queueProgress.View(_progressItemId, progress.Position, false, false);
            }
            await File.WriteAllTextAsync(
                Path.Combine(directory, "queue-overview-live.json"),
                JsonSerializer.Serialize(view));
            // Ten files means only the selected batch is counted. Eight finished means the small
            // files completed before large.bin. The percent must lie strictly between 0 and 100.
            check(
                !view.Scanning && view.Files == 10 && view.FinishedFiles == 8 &&
                    view.Percent is > 0 and < 100 && view.RemainingSeconds > 0,
                "overview-real-eta-and-totals-exclude-unselected-batch");
            foreach (var locale in new[] { "zh-CN", "en-US", "ja-JP" })
            {
                UiLanguage.Language = locale;
                UiLanguage.Apply(this);
                RefreshQueue();
                // The rate is the average bytes per second; the floor of 0.1 seconds avoids
                // dividing by a zero elapsed time.
                RenderTransferProgress(
                    progress,
                    progress.BytesProcessed / Math.Max(.1, progress.Elapsed.TotalSeconds),
                    TimeSpan.Zero,
                    false);
                UpdateLayout();
                // The right edge of the stats label is mapped into TransferStatus coordinates so
                // that the check can confirm the text is not cut off in any locale.
                var statsEnd = TransferStatsLabel.TransformToAncestor(TransferStatus).Transform(
                    new Point(TransferStatsLabel.ActualWidth, 0));
                check(
                    TransferStatsLabel.Text.Contains("8/10", StringComparison.Ordinal) &&
                        statsEnd.X < TransferStatus.ActualWidth &&
                        TransferProgressLabel.ActualWidth >= 80 &&
                        !TransferProgressBar.IsIndeterminate &&
                        AutomationProperties.GetName(TransferProgressBar) == UiLanguage.Text("队列总体进度"),
                    "overview-status-fits-and-labels-total-" + locale);
                await capture("queue-overview-" + locale + ".png");
            }
            UiLanguage.Language = "zh-CN";
            UiLanguage.Apply(this);
            // The click pauses the queue, and the render is passed paused as true; the countdown
            // must then show a dash.
            PauseQueueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            RenderTransferProgress(progress, 0, TimeSpan.Zero, true);
            check(TransferStatsLabel.Text.EndsWith("预计剩余 —"),
                "overview-pause-hides-countdown");
            // A 20-second stall while not paused must also replace the countdown with a dash.
            RenderTransferProgress(progress, 0, TimeSpan.FromSeconds(20), false);
            check(TransferStatsLabel.Text.EndsWith("预计剩余 —"),
                "overview-stall-hides-countdown");
            // Both limits are cleared before the resume click, so the remaining transfers can
            // finish within the 35-second wait.
            _rateLimit = 0;
            _transferControl.BytesPerSecond = 0;
            PauseQueueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await runner.WaitAsync(TimeSpan.FromSeconds(35));
            var refreshes = _queueTableRefreshCount - beforeRows;
            var checkpoints = _queueCheckpointCount - beforeCheckpoints;
            // At least seven checkpoints per file (70 for ten files) are required, with fewer
            // table rebuilds than checkpoints.
            check(checkpoints >= 7 * content.Count && refreshes < checkpoints,
                "overview-small-files-keep-durable-checkpoints-with-fewer-table-rebuilds");
            foreach (var (relative, originalBytes) in content)
            {
                // Downloads keep the remote layout, so the small files are read from the small
                // folder under sink.
                var copied = await File.ReadAllBytesAsync(Path.Combine(sink, relative));
                check(copied.AsSpan().SequenceEqual(originalBytes), "overview-content-" + relative);
            }
            check(_journal.Document.Batches.Single(value => value.Id == other.Id).Entries.Single().Status ==
                QueueStatus.Pending, "overview-unselected-work-stays-pending");
            check(TransferStatus.Visibility == Visibility.Collapsed &&
                IdleStatus.Visibility == Visibility.Visible && _queueProgress is null,
                "overview-finish-clears-estimate-and-restores-idle");
            // totalRows records the checkpoint count.
            await File.WriteAllTextAsync(Path.Combine(directory, "queue-overview-metrics.json"),
                JsonSerializer.Serialize(new
                {
                    files = content.Count,
                    checkpoints,
                    refreshes,
                    totalRows = checkpoints,
                    seconds = stopwatch.Elapsed.TotalSeconds,
                    coalesced = true,
                    finalRefresh = false
                }));
        }
        finally
        {
            // If the run is still going, it is cancelled and resumed, so a paused transfer cannot
            // keep the await below waiting forever.
            _rateLimit = 0;
            if (!runner.IsCompleted)
            {
                _operation?.Cancel();
                _transferControl?.Resume();
            }
            await runner;
            // Entries of both batches are removed by item id, including the unselected batch that
            // never ran.
            await _journal.RemoveAsync(_journal.Document.Batches.Where(
                value => value.Id == batch.Id || value.Id == other.Id)
                .SelectMany(value => value.Entries).Select(entry => entry.Item.Id).ToHashSet());
            BottomTabs.SelectedItem = QueueTab;
            RefreshQueue();
            UiLanguage.Language = language;
            UiLanguage.Apply(this);
        }
    }
}
