/*
 * Runs a QueueJournal kept in a StateStore under a temp folder against a fresh folder on the
 * loopback SFTP server. Local writes source files, Remote reads a remote file back by downloading
 * it, Enqueue turns a preview into a batch, and Run drives the journal while recording each
 * reported QueueRunStep in _steps. Tests check those stages and their order, and some build a
 * second QueueJournal on the same or a copied store to see what survives a reload. InitializeAsync
 * sets the site, store and journal, so it must finish before any helper runs.
 */
using RalteLio.Core;
using RalteLio.Desktop;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Tests;

/// <summary>The desktop's queue journal (linked source) against the loopback SFTP server.</summary>
public sealed class QueueJournalTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the local sources under "src", the store under "state" and downloaded copies;
    /// DisposeAsync deletes all of it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raltelio-queue-").FullName;
    /// <summary>
    /// Every step the journal reported to Run, in order; Ran filters it, and one test clears it so
    /// only its second run is counted.
    /// </summary>
    private readonly List<QueueRunStep> _steps = [];
    private IRemoteFileSystem _remote = null!;
    private SiteProfile _site = null!;
    private string _password = "";
    private StateStore _store = null!;
    private QueueJournal _journal = null!;

    public async Task InitializeAsync()
    {
        var servers = TestServers.Current;
        (_remote, var folder) = await servers.ConnectAsync(RemoteProtocol.Sftp);
        _password = servers.Password;
        _site = new SiteProfile
        {
            Name = "Queue test", Protocol = RemoteProtocol.Sftp, Host = servers.Host, Port = servers.SftpPort, UserName = servers.UserName,
            ExpectedSshHostKeySha256 = servers.SftpHostKeySha256, LocalDirectory = Path.Combine(_dir, "src"), RemoteDirectory = folder
        };
        // The source folder must exist before Local writes into it or a planner reads it.
        Directory.CreateDirectory(_site.LocalDirectory);
        _store = new StateStore(Path.Combine(_dir, "state"));
        _journal = new QueueJournal(_store);
        // Must finish before any enqueue, save or run on this journal.
        await _journal.InitializeAsync();
    }

    /// <summary>
    /// The store sits in _dir's "state" folder, so it is disposed before the recursive delete.
    /// </summary>
    public async Task DisposeAsync() { await _remote.DisposeAsync(); _store.Dispose(); Directory.Delete(_dir, true); }

    private void Local(string relative, string text)
    {
        var path = Path.Combine(_site.LocalDirectory, relative);
        // A relative path such as "dir/b.txt" needs its parent folder created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private async Task<string> Remote(string relative)
    {
        // A new random name each call keeps CreateNew from meeting an earlier copy.
        var copy = Path.Combine(_dir, Guid.NewGuid().ToString("N"));
        await _remote.DownloadAsync(_site.RemoteDirectory + "/" + relative, copy, TransferWriteMode.CreateNew);
        return File.ReadAllText(copy);
    }

    private async Task<QueueBatch> Enqueue(ConflictPolicy conflict, params string[] names)
    {
        var policy = TransferPolicySnapshot.Create(TransferDirection.Upload, new() { Conflict = conflict });
        // Names are relative to the local folder; a folder name such as "dir" also brings its
        // contents, which is why the first test sees three statuses for two names.
        var plan = new UploadPlanner().Build([new UploadSource(_site.LocalDirectory, "", names)], policy);
        // The preview looks at the remote targets, so an Ask policy is decided against what
        // already exists there.
        var preview = await new TransferPlanner().PreviewUploadAsync(_remote, plan, _site.RemoteDirectory);
        // When the password callback yields null, EnqueueAsync must return null; only the second
        // call, given the real password, returns the batch the tests use.
        Assert.Null(await _journal.EnqueueAsync(_site, policy, preview, (_, _) => Task.FromResult<string?>(null), default));
        return (await _journal.EnqueueAsync(_site, policy, preview, (_, _) => Task.FromResult<string?>(_password), default))!;
    }

    /// <summary>
    /// The password callback always gives the real password, the step callback records the step and
    /// returns the optional answer (null when no func is given), and the connect delegate only
    /// connects; batchId and retryId are passed through to limit the run.
    /// </summary>
    private Task<QueueRunResult> Run(Func<QueueRunStep, ConflictAction?>? step = null, CancellationToken token = default, Guid? batchId = null, Guid? retryId = null) =>
        _journal.RunAsync(_ => Task.FromResult<string?>(_password), value => { _steps.Add(value); return Task.FromResult(step?.Invoke(value)); },
            (session, _, _, connectToken) => session.ConnectAsync(connectToken), token, null, batchId, retryId);

    /// <summary>
    /// Searches all batches; Single throws when the path is missing or appears twice.
    /// </summary>
    private QueueEntry Entry(string relative) => _journal.Document.Batches.SelectMany(batch => batch.Entries).Single(entry => entry.Item.RelativePath == relative);

    /// <summary>
    /// The paths in the order their Running stage was reported.
    /// </summary>
    private IEnumerable<string> Ran() => _steps.Where(step => step.Stage == QueueRunStage.Running).Select(step => step.Entry!.Item.RelativePath);

    [Fact]
    public async Task EnqueuedUploadRunsThroughTheExecutorAndSurvivesReload()
    {
        Local("a.txt", "alpha"); Local("dir/b.txt", "beta");
        await Enqueue(ConflictPolicy.Overwrite, "a.txt", "dir");
        var result = await Run();
        // "a.txt" and "dir" give three entries: the file, the folder and dir/b.txt.
        Assert.Equal([QueueStatus.Completed, QueueStatus.Completed, QueueStatus.Completed], result.Statuses);
        Assert.Equal("beta", await Remote("dir/b.txt"));
        Assert.Equal(QueueRunStage.Started, _steps[0].Stage);
        Assert.Contains(_steps, step => step is { Stage: QueueRunStage.Checkpoint, Entry.Checkpoint.Phase: TransferPhase.Staged });
        // A second journal on the same store must read back the statuses and checkpoints the run
        // saved.
        var reloaded = new QueueJournal(_store);
        await reloaded.InitializeAsync();
        Assert.All(reloaded.Document.Batches.Single().Entries, entry => Assert.Equal((QueueStatus.Completed, TransferPhase.Completed), (entry.Status, entry.Checkpoint!.Phase)));
    }

    [Fact]
    public async Task QueueLogsInThroughTheHandedInConnectSoARejectedPasswordIsSeen()
    {
        Local("a.txt", "alpha");
        await Enqueue(ConflictPolicy.Overwrite, "a.txt");
        var rejected = new List<string>();
        // The connect delegate records the password it was handed before rethrowing, which shows
        // the journal passes its callback's password into that delegate.
        await Assert.ThrowsAsync<Renci.SshNet.Common.SshAuthenticationException>(() => _journal.RunAsync(_ => Task.FromResult<string?>("wrong"), _ => Task.FromResult<ConflictAction?>(null),
            async (session, _, password, token) => { try { await session.ConnectAsync(token); } catch { rejected.Add(password); throw; } }, default));
        Assert.Equal(["wrong"], rejected);
        // The failed login leaves the entry runnable, and a run with the right password completes
        // it.
        Assert.Equal([QueueStatus.Completed], (await Run()).Statuses);
    }

    [Fact]
    public async Task DownloadSelectionIsPlannedAndExpandedWhenItsTurnComes()
    {
        Local("up/x.txt", "x"); Local("top.txt", "top");
        await _remote.CreateDirectoryAsync(_site.RemoteDirectory + "/folder");
        await _remote.UploadAsync(Path.Combine(_site.LocalDirectory, "up/x.txt"), _site.RemoteDirectory + "/folder/x.txt", TransferWriteMode.CreateNew);
        await _remote.UploadAsync(Path.Combine(_site.LocalDirectory, "top.txt"), _site.RemoteDirectory + "/top.txt", TransferWriteMode.CreateNew);
        // A copy of the site whose local folder is "down", so downloads do not land in the upload
        // sources.
        var site = _site with { LocalDirectory = Directory.CreateDirectory(Path.Combine(_dir, "down")).FullName };
        // Saves selections instead of a preview; each entry needs planning until its turn comes in
        // a run.
        var batch = await _journal.SaveAsync(site, [QueueJournal.DownloadSelection(site, "folder"), QueueJournal.DownloadSelection(site, "top.txt")], default);
        Assert.All(batch.Entries, entry => Assert.True(entry.Item.NeedsPlanning));
        await Run();
        Assert.Equal("x", File.ReadAllText(Path.Combine(site.LocalDirectory, "folder", "x.txt")));
        Assert.Equal("top", File.ReadAllText(Path.Combine(site.LocalDirectory, "top.txt")));
        // The run expanded "folder" into its file and cleared NeedsPlanning on every entry.
        Assert.All(_journal.Document.Batches.Single().Entries, entry => Assert.Equal((QueueStatus.Completed, false), (entry.Status, entry.Item.NeedsPlanning)));
        Assert.Contains(_steps, step => step.Stage == QueueRunStage.Planning);
    }

    [Fact]
    public async Task SameNameConflictAsksAndAFailedAnswerCanBeRetried()
    {
        Local("same.txt", "local"); Local("put.txt", "remote");
        // Puts the text "remote" under the name same.txt, so the local and remote same.txt differ.
        await _remote.UploadAsync(Path.Combine(_site.LocalDirectory, "put.txt"), _site.RemoteDirectory + "/same.txt", TransferWriteMode.CreateNew);
        await Enqueue(ConflictPolicy.Ask, "same.txt");
        // No answer is given at the Conflict stage, so the entry needs attention and the remote
        // file is untouched.
        await Run();
        var same = Entry("same.txt");
        Assert.Equal(QueueStatus.NeedsAttention, same.Status);
        Assert.Contains(_steps, step => step.Stage == QueueRunStage.Conflict);
        Assert.True(QueueJournal.CanRetry(same));
        Assert.Equal("remote", await Remote("same.txt"));
        // retryId limits this run to the conflicting item, and the callback answers Transfer at
        // its Conflict stage.
        await Run(step => step.Stage == QueueRunStage.Conflict ? ConflictAction.Transfer : null, retryId: same.Item.Id);
        Assert.Equal((QueueStatus.Completed, ConflictAction.Transfer), (Entry("same.txt").Status, Entry("same.txt").ApprovedAction));
        Assert.Equal("local", await Remote("same.txt"));
        // A completed entry can no longer be retried.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _journal.RetryAsync(_journal.Document.Batches.Single().Id, same.Item.Id));
    }

    [Fact]
    public async Task StoppedTransferContinuesFromItsCheckpoint()
    {
        // A 200,000-character file, large enough to stop partway.
        Local("big.bin", new string('b', 200_000));
        var batch = await Enqueue(ConflictPolicy.Overwrite, "big.bin");
        using var stop = new CancellationTokenSource();
        // Cancels once a step reports the StageIntent checkpoint.
        await Run(step => { if (step.Entry?.Checkpoint?.Phase == TransferPhase.StageIntent) stop.Cancel(); return null; }, stop.Token);
        var stopped = Entry("big.bin");
        Assert.Equal((QueueStatus.Canceled, TransferPhase.Canceled), (stopped.Status, stopped.Checkpoint!.Phase));
        // A canceled entry is not retryable; it comes back only through ContinueAsync.
        Assert.False(QueueJournal.CanRetry(stopped));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _journal.RetryAsync(batch.Id, stopped.Item.Id));
        // ContinueAsync returns the ids it accepted and sets them to ResumePending.
        Assert.Equal([stopped.Item.Id], await _journal.ContinueAsync(new HashSet<Guid> { stopped.Item.Id }));
        Assert.Equal(QueueStatus.ResumePending, Entry("big.bin").Status);
        // Cleared so Single below sees only the second run's Running step.
        _steps.Clear();
        await Run();
        Assert.Equal(QueueStatus.Completed, Entry("big.bin").Status);
        Assert.True(_steps.Single(step => step.Stage == QueueRunStage.Running).Resumed);
        // The resumed upload wrote the whole file.
        Assert.Equal(200_000, (await Remote("big.bin")).Length);
    }

    [Fact]
    public async Task PriorityRunsPromotedWorkAndItsFolderFirst()
    {
        Local("y.txt", "y"); Local("z.txt", "z"); Local("dir/x.txt", "x");
        await Enqueue(ConflictPolicy.Overwrite, "y.txt", "z.txt", "dir");
        var promoted = await _journal.PrioritizeAsync(new HashSet<Guid> { Entry("z.txt").Item.Id, Entry("dir/x.txt").Item.Id });
        // Promoting dir/x.txt also promotes its folder "dir", so three ids come back for two
        // asked.
        Assert.Equal(new HashSet<Guid> { Entry("z.txt").Item.Id, Entry("dir/x.txt").Item.Id, Entry("dir").Item.Id }, promoted.ToHashSet());
        Assert.Equal(1, Entry("dir").Priority);
        await Run();
        // y.txt was not promoted, so it runs last.
        Assert.Equal("y.txt", Ran().Last());
        // The promoted folder still runs before the file inside it.
        Assert.True(Ran().ToList().IndexOf("dir") < Ran().ToList().IndexOf("dir/x.txt"));
    }

    [Fact]
    public async Task RemoveAndClearCompletedKeepUnfinishedWork()
    {
        Local("a.txt", "a"); Local("b.txt", "b"); Local("c.txt", "c");
        var done = await Enqueue(ConflictPolicy.Overwrite, "a.txt");
        // A second batch, so b.txt and c.txt stay pending while only the first batch runs.
        await Enqueue(ConflictPolicy.Overwrite, "b.txt", "c.txt");
        Exception? refused = null;
        await Run(step =>
        {
            if (step.Stage == QueueRunStage.Running)
                refused = Record.ExceptionAsync(() => _journal.RemoveAsync(new HashSet<Guid> { step.Entry!.Item.Id })).Result;
            return null;
        }, batchId: done.Id);
        Assert.IsType<InvalidOperationException>(refused);
        await _journal.ClearCompletedAsync();
        // ClearCompletedAsync dropped the finished first batch and kept the pending one.
        Assert.Equal(["b.txt", "c.txt"], _journal.Document.Batches.Single().Entries.Select(entry => entry.Item.RelativePath));
        await _journal.RemoveAsync(new HashSet<Guid> { Entry("b.txt").Item.Id });
        // The reload shows that the removal of b.txt was saved.
        var reloaded = new QueueJournal(_store);
        await reloaded.InitializeAsync();
        Assert.Equal((QueueStatus.Pending, "c.txt"), (reloaded.Document.Batches.Single().Entries.Single().Status, reloaded.Document.Batches.Single().Entries.Single().Item.RelativePath));
    }

    [Fact]
    public async Task ReloadAfterAnInterruptedRunNeedsAttentionAndKeepsTheCheckpoint()
    {
        Local("a.txt", "new");
        await Enqueue(ConflictPolicy.Overwrite, "a.txt");
        var crashed = Directory.CreateDirectory(Path.Combine(_dir, "crashed")).FullName;
        await Assert.ThrowsAsync<TransferCheckpointException>(() => Run(step =>
        {
            // Acts only on the step reporting a PublishIntent checkpoint and binds that
            // checkpoint.
            if (step is not { Stage: QueueRunStage.Checkpoint, Entry.Checkpoint: { Phase: TransferPhase.PublishIntent } checkpoint }) return null;
            // Copies queue.json as it stands at that moment, giving a store that looks like one
            // left by a crash at PublishIntent.
            File.Copy(Path.Combine(_store.DirectoryPath, "queue.json"), Path.Combine(crashed, "queue.json"));
            // The exception thrown from the step callback comes out of Run.
            throw new TransferCheckpointException(checkpoint);
        }));
        Assert.Equal(QueueStatus.NeedsAttention, Entry("a.txt").Status);
        using var store = new StateStore(crashed);
        var reloaded = new QueueJournal(store);
        await reloaded.InitializeAsync();
        var entry = reloaded.Document.Batches.Single().Entries.Single();
        // The copied journal still holds the PublishIntent checkpoint, and on reload the entry
        // needs attention.
        Assert.Equal((QueueStatus.NeedsAttention, TransferPhase.PublishIntent), (entry.Status, entry.Checkpoint!.Phase));
        Assert.False(QueueJournal.CanContinue(entry));
        // Such an entry cannot be continued, so ContinueAsync accepts no ids.
        Assert.Empty(await reloaded.ContinueAsync(new HashSet<Guid> { entry.Item.Id }));
    }
}
