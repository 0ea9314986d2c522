/*
 * Computes queue progress and a time-remaining estimate. UpdateWork rebuilds the totals from a
 * snapshot of entries. Advance accumulates unpaused clock time. BeginItem, ObservePhase and
 * FinishItem time each file and keep recent samples of data and overhead seconds. View combines
 * all of this into a percentage and an estimate. The estimate is withheld whenever the inputs
 * would make it unreliable.
 */
using RalteLio.Core;
using RalteLio.Transfers;
namespace RalteLio.Desktop;
public sealed record QueueProgressView(int Files,int FinishedFiles,int SkippedFiles,bool Scanning,bool UnknownSizes,double?Percent,double?RemainingSeconds);
public sealed class QueueProgressTracker
{
    Dictionary<Guid,QueueEntry> _entries=[];
    /// <summary>
    /// Holds up to 24 samples from recently completed files. Each sample has the byte count, the
    /// seconds spent moving data, and the remaining per-file seconds.
    /// </summary>
    readonly Queue<(double Bytes,double DataSeconds,double OtherSeconds)> _samples=new();
    int _files,_finished,_skipped;double _totalBytes,_finishedBytes;bool _scanning,_unknownSizes,_allDone,_mixedEndpoints,_pendingResume,_resuming;
    TimeSpan _lastClock,_activeTime,_itemStarted,_lastEstimateTime=TimeSpan.FromSeconds(-1);bool _paused;Guid? _itemId;TimeSpan? _dataStarted,_dataEnded;double? _lastEstimate;
    public void UpdateWork(IEnumerable<QueueEntry> entries,bool mixedEndpoints=false)
    {
        // Every call fully recomputes the counters from the given entries. ToDictionary throws if
        // two entries share an item id.
        _entries=entries.ToDictionary(entry=>entry.Item.Id);_files=_finished=_skipped=0;_totalBytes=_finishedBytes=0;_scanning=_unknownSizes=_pendingResume=false;_allDone=true;_mixedEndpoints=mixedEndpoints;
        foreach(var entry in _entries.Values)
        {
            var done=entry.Status is QueueStatus.Completed or QueueStatus.Skipped;_allDone&=done;_pendingResume|=entry.Status==QueueStatus.ResumePending;
            // An unfinished non-file entry that still needs planning means the file list is
            // incomplete, so the percentage is suppressed.
            if(entry.Item.NeedsPlanning&&entry.Item.Source.Kind!=EntryKind.File&&!done)_scanning=true;
            if(entry.Item.Source.Kind!=EntryKind.File)continue;
            _files++;if(done)_finished++;if(entry.Status==QueueStatus.Skipped)_skipped++;
            // An ASCII item or a file with no known size makes the byte totals unusable, so
            // progress falls back to counting files.
            if(entry.Item.Ascii||entry.Item.Source.Size is not long bytes){_unknownSizes=true;continue;}
            _totalBytes+=bytes;if(done)_finishedBytes+=bytes;
        }
        // A time of -1 s forces View to compute a fresh estimate on its next call.
        _lastEstimateTime=TimeSpan.FromSeconds(-1);
    }
    /// <summary>
    /// Time counts only when both the previous and the current state are unpaused and the clock has
    /// moved forward. A clock that goes backwards adds nothing but becomes the new baseline.
    /// </summary>
    public void Advance(TimeSpan clock,bool paused){if(clock>_lastClock&&!_paused&&!paused)_activeTime+=clock-_lastClock;_lastClock=clock;_paused=paused;}
    public void BeginItem(Guid id,bool resumed=false)
    {
        // A repeated call for the same item keeps its timing and only adds the resumed flag.
        if(_itemId==id){_resuming|=resumed;return;}
        _itemId=id;_resuming=resumed;_itemStarted=_activeTime;_dataStarted=_dataEnded=null;
    }
    /// <summary>
    /// The data window runs from the first StageIntent to the latest PublishIntent.
    /// </summary>
    public void ObservePhase(TransferPhase phase){if(phase==TransferPhase.StageIntent)_dataStarted??=_activeTime;if(phase==TransferPhase.PublishIntent)_dataEnded=_activeTime;}
    public void FinishItem(TransferItem item,QueueStatus status,bool resumed)
    {
        // Only fresh, completed files with a known size produce samples. Resumed items are
        // excluded because their timing covers only part of the work.
        if(_itemId!=item.Id||status!=QueueStatus.Completed||item.Source.Kind!=EntryKind.File||item.Ascii||resumed||item.Source.Size is not long size)return;
        double seconds=Math.Max(0,(_activeTime-_itemStarted).TotalSeconds);
        // Example: an item took 10 s in total and its data window lasted 7 s, so the sample stores
        // 7 data seconds and 3 other seconds.
        double data=size>0&&_dataStarted is {} started&&_dataEnded is {} ended?Math.Max(0,(ended-started).TotalSeconds):0;
        _samples.Enqueue((size,data,Math.Max(0,seconds-data)));while(_samples.Count>24)_samples.Dequeue();_lastEstimateTime=TimeSpan.FromSeconds(-1);
    }
    public QueueProgressView View(Guid? activeId,long position,bool paused,bool stalled)
    {
        _entries.TryGetValue(activeId??Guid.Empty,out var active);
        // The active file's position counts only while it is running, and it is clamped to the
        // file's size.
        var activeBytes=active?.Status==QueueStatus.Running&&active.Item.Source.Kind==EntryKind.File&&!active.Item.Ascii&&active.Item.Source.Size is long size?Math.Clamp(position,0,size):0;
        // Example: 600 of 1000 bytes finished and 150 bytes in progress gives 75%. With unknown
        // sizes, 3 of 4 files finished also gives 75%.
        double? percent=_scanning?null:_unknownSizes||_totalBytes==0?_files>0?100.0*_finished/_files:_allDone?100:0:100.0*(_finishedBytes+activeBytes)/_totalBytes;
        // The percentage stays at or below 99 until every entry is done.
        if(percent is not null)percent=Math.Clamp(percent.Value,0,_allDone?100:99);
        double? seconds=null;var remaining=_files-_finished;
        if(!paused&&!stalled&&!_scanning&&!_unknownSizes&&!_mixedEndpoints&&!_pendingResume&&!_resuming&&!_allDone&&remaining>0&&_activeTime>=TimeSpan.FromSeconds(2))
        {
            // The estimate is recomputed at most once per second of active time. Otherwise the
            // previous value is reused.
            if(_activeTime-_lastEstimateTime>=TimeSpan.FromSeconds(1))
            {
                var measured=_samples.Sum(sample=>sample.Bytes);var dataTime=_samples.Sum(sample=>sample.DataSeconds);
                if(active?.Status==QueueStatus.Running&&_dataStarted is {} started)
                {
                    if(activeBytes>0){measured+=activeBytes;dataTime+=Math.Max(0,((_dataEnded??_activeTime)-started).TotalSeconds);}
                }
                var bytes=Math.Max(0,_totalBytes-_finishedBytes-activeBytes);var fixedTime=_samples.Count>0?_samples.Average(sample=>sample.OtherSeconds):0;
                // Example: 200 bytes took 4 data seconds, 400 bytes remain, 2 files remain and the
                // average overhead is 1 s, giving 400×4/200 + 2×1 = 10 s. The result is clamped
                // between 1 s and one year.
                _lastEstimate=bytes==0&&_samples.Count>0?Math.Max(1,remaining*fixedTime):measured<=0||dataTime<.5?null:Math.Clamp(bytes*dataTime/measured+remaining*fixedTime,1,31_536_000);
                _lastEstimateTime=_activeTime;
            }
            seconds=_lastEstimate;
        }
        return new(_files,_finished,_skipped,_scanning,_unknownSizes,percent,seconds);
    }
}
