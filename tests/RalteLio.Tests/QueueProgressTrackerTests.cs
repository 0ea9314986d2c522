/*
 * Feeds QueueProgressTracker a list of QueueEntry values through UpdateWork, steps it with
 * BeginItem, Advance, ObservePhase and FinishItem, and reads file counts, percent and time left
 * from View. Sizes are in bytes and time is supplied by the test through Advance.
 */
using RalteLio.Core;
using RalteLio.Desktop;
using RalteLio.Transfers;

namespace RalteLio.Tests;

/// <summary>The desktop's queue progress and time-left rules (linked source).</summary>
public sealed class QueueProgressTrackerTests
{
    /// <summary>
    /// A single upload file entry with fixed paths; a null size means the size is unknown.
    /// </summary>
    private static QueueEntry File(long? size, QueueStatus status, bool ascii = false) => new(new TransferItem(Guid.NewGuid(), TransferDirection.Upload, "a.bin", "/l", "/r", "/l/a.bin", "/r/a.bin",
        new EntryMetadata(EntryKind.File, size), TargetObservation.Unknown, ConflictDecision.PlanningRequired()) { Ascii = ascii }, status);

    [Fact]
    public void PercentAndTimeLeftComeFromMeasuredFiles()
    {
        var first = File(1000, QueueStatus.Running);
        var second = File(3000, QueueStatus.Pending);
        var tracker = new QueueProgressTracker();
        // The total work is 1000 + 3000 = 4000 bytes.
        tracker.UpdateWork([first, second]);
        tracker.BeginItem(first.Item.Id);
        tracker.Advance(TimeSpan.FromSeconds(1), false);
        tracker.ObservePhase(TransferPhase.StageIntent);
        tracker.Advance(TimeSpan.FromSeconds(3), false);
        // 500 bytes of the current item out of 4000 give 12.5 percent.
        Assert.Equal(12.5, tracker.View(first.Item.Id, 500, false, false).Percent);
        tracker.ObservePhase(TransferPhase.PublishIntent);
        tracker.FinishItem(first.Item, QueueStatus.Completed, false);
        tracker.UpdateWork([first with { Status = QueueStatus.Completed }, second]);
        var view = tracker.View(null, 0, false, false);
        // The finished first file counts 1000 of the 4000 bytes: 25 percent.
        Assert.Equal((2, 1, 25.0), (view.Files, view.FinishedFiles, view.Percent));
        Assert.Equal(7, view.RemainingSeconds); // 3000 bytes at 1000 bytes per 2 s of data time, plus 1 s per-file overhead
        // With the third flag set, the view gives no time left.
        Assert.Null(tracker.View(null, 0, true, false).RemainingSeconds);
    }

    [Fact]
    public void UnknownSizesCountFilesAndGiveNoEstimate()
    {
        var tracker = new QueueProgressTracker();
        tracker.UpdateWork([File(10, QueueStatus.Completed), File(null, QueueStatus.Pending), File(5, QueueStatus.Pending, ascii: true)]);
        tracker.Advance(TimeSpan.FromSeconds(10), false);
        var view = tracker.View(null, 0, false, false);
        Assert.True(view.UnknownSizes);
        // With one size unknown, percent counts files instead: one finished of three is 33.3.
        Assert.Equal(100.0 / 3, view.Percent!.Value, 3);
        Assert.Null(view.RemainingSeconds);
    }
}
