/*
 * Runs a self-test of the window's transfer-progress display over an idle loopback connection and
 * reports each expectation through check with a named label. It switches the UI to Chinese, opens
 * a transfer-control scope and starts progress for the entry in the journal's last batch. It then
 * makes real downloads and feeds chosen phases, rates, waits, pause flags, languages and lengths
 * into RenderTransferProgress, reading back the label, stats text and bar. It also tests
 * TransferRateMeter on its own. The caller's language is restored even on failure, and the idle
 * status must return once the control scope is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    private async Task RunFileProgressSelfTestAsync(Action<bool, string> check, string testDirectory, Func<string, Task> capture)
    {
        if (_remote is null || _activeSite?.Host != "127.0.0.1" || _transferControl is not null)
            throw new InvalidOperationException("Progress fixture requires an idle loopback connection.");
        var originalLanguage = UiLanguage.Language;
        // Single throws unless the last batch holds exactly one entry; this item is the template
        // for the other simulated files below.
        var item = _journal.Document.Batches.Last().Entries.Single().Item;
        try
        {
            UiLanguage.Language = "zh-CN"; UiLanguage.Apply(this);
            using (var control = BeginTransferControl())
            {
                BeginFileProgress(item, TransferPhase.Prepared);
                // Calling BeginFileProgress again with a later phase for the same item must keep
                // this start time, so elapsed time includes planning.
                var planningStarted = _progressStarted;
                BeginFileProgress(item, TransferPhase.StageIntent);
                check(_progressStarted == planningStarted, "desktop-progress-elapsed-includes-planning");
                await _remote.DownloadAsync(item.RemotePath, Path.Combine(testDirectory, "status-first.txt"), TransferWriteMode.CreateNew, CancellationToken.None);
                // This snapshot of a finished stream has Position equal to Length and is reused
                // below as a completed file.
                var first = ObserveFileProgress(_transferControl.Progress);
                check(first is { Position: > 0 } && first.Position == first.Length, "desktop-progress-observes-real-loopback-stream");
                foreach (var phase in new[] { TransferPhase.Prepared, TransferPhase.StageIntent, TransferPhase.Staged, TransferPhase.CleanupIntent, TransferPhase.Completed })
                {
                    // Phase is set directly and no snapshot is passed, so the bar must stay at 100
                    // with no remaining-time text in every phase.
                    _progressPhase = phase;
                    RenderTransferProgress(ObserveFileProgress(null), 0, TimeSpan.Zero, false);
                    check(TransferProgressLabel.Text.EndsWith(phase == TransferPhase.Completed ? "完成" : "正在下载") && TransferProgressBar.Value == 100 && !TransferProgressBar.IsIndeterminate && TransferStatsLabel.Text.Contains("100%") && !TransferStatsLabel.Text.Contains("剩余"), $"desktop-progress-stable-through-{phase}");
                }
                await capture("status-finish-stable.png");
                // A rolling rate of 2048 bytes per second is expected to render as 2048 / 1024 =
                // 2.0 KiB/s, still without a remaining-time estimate.
                RenderTransferProgress(first, 2048, TimeSpan.Zero, false);
                check(TransferStatsLabel.Text.Contains("2.0 KiB/s") && !TransferStatsLabel.Text.Contains("剩余"), "desktop-progress-finish-retains-measured-rolling-rate");
                RenderTransferProgress(first, 0, TimeSpan.FromSeconds(20), false);
                check(TransferProgressLabel.Text.Contains("已等待 20 秒"), "desktop-progress-long-wait-remains-visible");
                // The same 20-second wait with the paused flag set must show paused instead of the
                // waiting text.
                RenderTransferProgress(first, 0, TimeSpan.FromSeconds(20), true);
                check(TransferProgressLabel.Text.Contains("暂停") && !TransferProgressLabel.Text.Contains("已等待"), "desktop-progress-paused-is-not-stalled");
                // A new Id and path stand for the next file; its bar must start at 0 and not carry
                // over the previous stream's 100%.
                BeginFileProgress(item with { Id = Guid.NewGuid(), RelativePath = "next-file.txt" }, TransferPhase.StageIntent);
                RenderTransferProgress(ObserveFileProgress(_transferControl.Progress), 0, TimeSpan.Zero, false);
                check(TransferProgressBar.Value == 0 && !TransferStatsLabel.Text.Contains("100%"), "desktop-progress-next-file-does-not-inherit-last-stream");
                await _remote.DownloadAsync(item.RemotePath, Path.Combine(testDirectory, "status-second.txt"), TransferWriteMode.CreateNew, CancellationToken.None);
                check(ObserveFileProgress(_transferControl.Progress) is { Position: > 0 }, "desktop-progress-next-file-accepts-new-stream");

                // Position 512 of Length 1024 is expected to give a bar value of 50.
                var sample = new TransferProgress("Download", 512, 1024, 512, TimeSpan.FromSeconds(1));
                foreach (var language in new[] { "zh-CN", "en-US", "ja-JP" })
                {
                    UiLanguage.Language = language;
                    foreach (var value in new[] { TransferDirection.Upload, TransferDirection.Download })
                    {
                        // The language is changed without calling Apply, so the label text must
                        // follow UiLanguage.Language on each render.
                        _progressDirection = value; RenderTransferProgress(sample, 512, TimeSpan.Zero, false);
                        var expected = language switch { "en-US" => value == TransferDirection.Upload ? "Uploading" : "Downloading", "ja-JP" => value == TransferDirection.Upload ? "アップロード中" : "ダウンロード中", _ => value == TransferDirection.Upload ? "正在上传" : "正在下载" };
                        check(TransferProgressLabel.Text.EndsWith(expected) && TransferProgressBar.Value == 50 && !TransferProgressBar.IsIndeterminate, $"desktop-progress-direction-{language}-{value}");
                    }
                }
                UiLanguage.Language = "zh-CN";
                // With no length, the bar is hidden instead of animated, and no percentage is
                // shown.
                RenderTransferProgress(sample with { Length = null }, 512, TimeSpan.Zero, false);
                check(!TransferProgressBar.IsIndeterminate && TransferProgressBar.Visibility == Visibility.Hidden && !TransferStatsLabel.Text.Contains("50%"), "desktop-progress-unknown-length-hides-bar-without-animation");
                // Without any stream snapshot, the metadata size of 42 must give a determinate bar
                // at 0 and "0 B / 42 B". The label shows only the file name, and the tooltip holds
                // the full path.
                BeginFileProgress(item with { Id = Guid.NewGuid(), RelativePath = "deep/path/small.txt", Source = new EntryMetadata(EntryKind.File, 42, null, null, true, null) }, TransferPhase.Prepared);
                RenderTransferProgress(null, 0, TimeSpan.Zero, false);
                check(!TransferProgressBar.IsIndeterminate && TransferProgressBar.Visibility == Visibility.Visible && TransferProgressBar.Value == 0 && TransferStatsLabel.Text.Contains("0 B / 42 B"), "desktop-progress-known-size-starts-at-real-zero");
                check(TransferProgressLabel.Text.StartsWith("small.txt") && ((string?)TransferProgressLabel.ToolTip)!.StartsWith("deep/path/"), "desktop-progress-short-name-full-path-tooltip");
                await capture("status-before-bytes.png");
                // Trace: 1024 bytes arrive by 1 s. With no more bytes, the 2 s sample is expected
                // to give 1024 / 2 = 512.
                var meter = new TransferRateMeter(); meter.Sample(TimeSpan.Zero, 0); meter.Sample(TimeSpan.FromSeconds(1), 1024);
                check(meter.Sample(TimeSpan.FromSeconds(2), 1024) == 512, "desktop-progress-rate-smooths-between-chunks");
                meter.Sample(TimeSpan.FromSeconds(3), 1024);
                // After two seconds with no new bytes, the rate must drop to 0.
                check(meter.Sample(TimeSpan.FromSeconds(5), 1024) == 0, "desktop-progress-rate-becomes-zero-when-no-data");
                // A lower cumulative count (1024 down to 0) must give 0, never a negative rate.
                check(meter.Sample(TimeSpan.FromSeconds(6), 0) == 0, "desktop-progress-rate-reset-never-negative");
                // A zero-length file counts as complete, so the bar is 100 and determinate.
                RenderTransferProgress(sample with { Position = 0, Length = 0 }, 0, TimeSpan.Zero, false);
                check(!TransferProgressBar.IsIndeterminate && TransferProgressBar.Value == 100, "desktop-progress-zero-byte-file-is-determinate");
            }
            // Runs after the using block has disposed the control, which must hide the transfer
            // status and reset the bar.
            check(TransferStatus.Visibility == Visibility.Collapsed && IdleStatus.Visibility == Visibility.Visible && TransferProgressBar.Value == 0, "desktop-progress-finish-restores-idle");
        }
        finally { UiLanguage.Language = originalLanguage; UiLanguage.Apply(this); }
    }
}
