/*
 * Runs UploadPlanner, TransferPlanner, TransferExecutor and BackupRecovery against a fresh folder
 * on a loopback server (SFTP, with FTP in one theory) and a temp local folder. Execute records
 * each TransferCheckpoint the executor reports in _journal and then hands it to an optional stop
 * callback, so a test can throw at a chosen phase or start again from a given checkpoint.
 * Assertions check preview decisions and notices, the order of phases, staging and backup paths,
 * and contents read back.
 */
using System.Security.Cryptography;
using RalteLio.Core;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Tests;

/// <summary>Transfers against the loopback servers: previews, the executor's phases, resume and backup recovery.</summary>
public sealed class TransfersTests : IAsyncLifetime
{
    /// <summary>
    /// Holds upload sources under "src", PutRemote's files under "put", download targets under
    /// "down" and "other", and the read-back copies.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("raltelio-transfers-").FullName;
    /// <summary>
    /// Every checkpoint reported by any execute or restore in one test, in order.
    /// </summary>
    private readonly List<TransferCheckpoint> _journal = [];
    private IRemoteFileSystem _remote = null!;
    private string _root = "";

    public Task InitializeAsync() => Connect(RemoteProtocol.Sftp);
    public async Task DisposeAsync() { await _remote.DisposeAsync(); Directory.Delete(_local, true); }

    private async Task Connect(RemoteProtocol protocol)
    {
        // A theory calls Connect again after InitializeAsync, so the earlier session is disposed
        // first.
        if (_remote is not null) await _remote.DisposeAsync();
        (_remote, _root) = await TestServers.Current.ConnectAsync(protocol);
    }

    /// <summary>
    /// Always creates the parent folder; with no text nothing is written, so "down/" just yields a
    /// download folder path.
    /// </summary>
    private string Local(string relative, string? text = null)
    {
        var path = Path.Combine(_local, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (text is not null) File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Uploads with Overwrite so a name can be put again; for a path such as "folder/a.txt" the
    /// tests create the remote folder first.
    /// </summary>
    private async Task PutRemote(string name, string text) => await _remote.UploadAsync(Local("put/" + name, text), _root + "/" + name, TransferWriteMode.Overwrite);

    private async Task<string> ReadRemote(string path)
    {
        var copy = Path.Combine(_local, Guid.NewGuid().ToString("N"));
        await _remote.DownloadAsync(path, copy, TransferWriteMode.CreateNew);
        return File.ReadAllText(copy);
    }

    private static TransferPolicySnapshot Policy(TransferDirection direction, ConflictPolicy conflict = ConflictPolicy.Overwrite, params ExclusionRule[] rules) =>
        TransferPolicySnapshot.Create(direction, new() { Conflict = conflict, Exclusions = rules });

    private async Task<TransferPreview> PreviewUpload(TransferPolicySnapshot policy, params string[] files)
    {
        // Each file holds "local " plus its name, which the read-backs compare against.
        foreach (var file in files) Local("src/" + file, "local " + file);
        // The whole src folder is the source, so anything already written there, such as
        // src/folder/inner.txt, is planned too.
        var plan = new UploadPlanner().Build([new UploadSource(Path.Combine(_local, "src"))], policy);
        return await new TransferPlanner().PreviewUploadAsync(_remote, plan, _root);
    }

    private Task<TransferResult> Execute(TransferItem item, TransferPolicySnapshot policy, Func<TransferCheckpoint, Task>? stop = null, TransferCheckpoint? checkpoint = null) =>
        new TransferExecutor().ExecuteAsync(_remote, item, policy, null, async point => { _journal.Add(point); if (stop is not null) await stop(point); }, default, checkpoint);

    [Fact]
    public async Task UploadPreviewSortsNewExistingExcludedAndConflictingEntries()
    {
        await PutRemote("same.txt", "remote");
        await _remote.CreateDirectoryAsync(_root + "/clash");
        var policy = Policy(TransferDirection.Upload, ConflictPolicy.Ask, new ExclusionRule("logs", ExclusionKind.FileName, "*.log"));
        // "clash" becomes a local file while the remote side already has a folder of that name.
        var preview = await PreviewUpload(policy, "new.txt", "same.txt", "debug.log", "clash");
        var decisions = preview.Items.ToDictionary(item => item.RelativePath, item => item.Decision.Action);
        Assert.Equal(ConflictAction.Transfer, decisions["new.txt"]);
        Assert.Equal(ConflictAction.Ask, decisions["same.txt"]);
        // The existing remote target carries a SHA256 hash.
        Assert.Equal("SHA256", preview.Items.Single(item => item.RelativePath == "same.txt").Target.Metadata!.Hash!.Algorithm);
        Assert.Contains(preview.Notices, notice => notice is { Path: "debug.log", Code: "excluded-by-rule", IsError: false });
        Assert.Contains(preview.Notices, notice => notice is { Path: "clash", Code: "type-conflict", IsError: true });
        // The type conflict is an error notice, so the preview cannot be queued.
        Assert.False(preview.CanQueue);
    }

    [Fact]
    public async Task DownloadPreviewAppliesExclusionRulesAndObservesLocalTargets()
    {
        await _remote.CreateDirectoryAsync(_root + "/folder");
        await PutRemote("folder/a.txt", "aaa");
        await PutRemote("folder/b.log", "bbb");
        await PutRemote("same.txt", "remote");
        Local("down/same.txt", "local!");
        var policy = Policy(TransferDirection.Download, ConflictPolicy.Ask, new ExclusionRule("logs", ExclusionKind.FileName, "*.log"));
        var preview = await new TransferPlanner().PreviewDownloadAsync(_remote, _root, Path.Combine(_local, "down"), ["folder", "same.txt"], policy);
        // folder/b.log matches the "*.log" rule and is left out of the items.
        Assert.Equal(["folder", "folder/a.txt", "same.txt"], preview.Items.Select(item => item.RelativePath));
        Assert.Contains(preview.Notices, notice => notice is { Path: "folder/b.log", Code: "excluded-by-rule" });
        var same = preview.Items.Single(item => item.RelativePath == "same.txt");
        Assert.Equal((TargetPresence.Present, ConflictAction.Ask), (same.Target.Presence, same.Decision.Action));
        Assert.Null(same.Source.Hash);
        // The exclusion notice is not an error, so this preview can be queued.
        Assert.True(preview.CanQueue);
    }

    [Theory]
    [InlineData(RemoteProtocol.Sftp)]
    [InlineData(RemoteProtocol.Ftp)]
    public async Task UploadsAndDownloadsNewFilesThroughStagingWithSha256(RemoteProtocol protocol)
    {
        await Connect(protocol);
        var upload = Policy(TransferDirection.Upload);
        var item = (await PreviewUpload(upload, "new.txt")).Items.Single();
        var result = await Execute(item, upload);
        Assert.Equal((TransferOutcome.Completed, "Transferred and verified with SHA-256."), (result.Outcome, result.Detail));
        // A new file goes through every phase except the backup ones, since there is no previous
        // target.
        Assert.Equal([TransferPhase.Prepared, TransferPhase.StageIntent, TransferPhase.Staged, TransferPhase.Verified, TransferPhase.PublishIntent,
            TransferPhase.Published, TransferPhase.CleanupIntent, TransferPhase.Completed], _journal.Select(point => point.Phase));
        // Staging sits next to the target, named from the item id.
        Assert.Equal(_root + "/.raltelio-" + item.Id.ToString("N") + ".partial", _journal[0].StagingPath);
        Assert.Equal("local new.txt", await ReadRemote(item.RemotePath));
        // The staging file is gone once the transfer has completed.
        Assert.Null(await _remote.StatAsync(_journal[0].StagingPath!));

        var download = Policy(TransferDirection.Download);
        var back = (await new TransferPlanner().PreviewDownloadAsync(_remote, _root, Local("down/"), ["new.txt"], download)).Items.Single();
        Assert.Equal(TransferOutcome.Completed, (await Execute(back, download)).Outcome);
        Assert.Equal("local new.txt", File.ReadAllText(back.LocalPath));
        // Only the downloaded file is left in "down".
        Assert.Equal(["new.txt"], Directory.GetFiles(Path.Combine(_local, "down")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task OverwriteBacksUpThePreviousTargetThenPublishesAndCreatesFolders()
    {
        await PutRemote("same.txt", "remote original");
        var policy = Policy(TransferDirection.Upload);
        // Written before the preview so the planner also finds "folder".
        Local("src/folder/inner.txt", "x");
        var preview = await PreviewUpload(policy, "same.txt");
        // Only same.txt and the folder are executed; folder/inner.txt is not.
        foreach (var item in preview.Items.Where(item => item.RelativePath is "same.txt" or "folder"))
            Assert.Equal(TransferOutcome.Completed, (await Execute(item, policy)).Outcome);
        var backup = _journal.First(point => point.BackupPath is not null).BackupPath!;
        Assert.Equal("local same.txt", await ReadRemote(_root + "/same.txt"));
        Assert.Equal(RemoteEntryKind.Directory, (await _remote.StatAsync(_root + "/folder"))!.Kind);
        var phases = _journal.Select(point => point.Phase).ToList();
        // The old target is backed up before publishing begins.
        Assert.True(phases.IndexOf(TransferPhase.BackupIntent) < phases.IndexOf(TransferPhase.BackedUp) && phases.IndexOf(TransferPhase.BackedUp) < phases.IndexOf(TransferPhase.PublishIntent));
        // The backup is removed after the transfer completes.
        Assert.Null(await _remote.StatAsync(backup));
        Assert.Contains(_journal, point => point is { Phase: TransferPhase.Completed, Detail: "Directory is ready.", StagingPath: null });
    }

    [Fact]
    public async Task AnAskDecisionRunsOnlyWithAnExplicitApproval()
    {
        await PutRemote("same.txt", "remote original");
        var policy = Policy(TransferDirection.Upload, ConflictPolicy.Ask);
        var item = (await PreviewUpload(policy, "same.txt")).Items.Single();
        var executor = new TransferExecutor();
        Task<TransferResult> Run(ConflictAction? approval) => executor.ExecuteAsync(_remote, item, policy, approval, point => { _journal.Add(point); return Task.CompletedTask; });
        // With no approval, an Ask item is refused.
        Assert.Contains("explicit overwrite or skip", (await Run(null)).Detail);
        var skipped = await Run(ConflictAction.Skip);
        Assert.Equal((TransferOutcome.Skipped, "Skipped by the per-item choice."), (skipped.Outcome, skipped.Detail));
        // A skip reports no checkpoints.
        Assert.Empty(_journal);
        Assert.Equal(TransferOutcome.Completed, (await Run(ConflictAction.Transfer)).Outcome);
        Assert.Equal("local same.txt", await ReadRemote(item.RemotePath));
    }

    [Fact]
    public async Task ResumeContinuesAVerifiedPartialAndRefusesADifferentOne()
    {
        // 10 characters repeated 5000 times: 50,000 characters.
        var text = string.Concat(Enumerable.Repeat("0123456789", 5000));
        await PutRemote("big.txt", text);
        var policy = Policy(TransferDirection.Download);
        var preview = await new TransferPlanner().PreviewDownloadAsync(_remote, _root, Local("down/"), ["big.txt"], policy);
        var item = preview.Items.Single();
        var staging = Path.Combine(_local, "down", ".raltelio-" + item.Id.ToString("N") + ".partial");
        // Backup path is the staging path with its extension changed to ".backup".
        var stopped = new TransferCheckpoint(item.Id, TransferPhase.StageIntent, staging, Path.ChangeExtension(staging, ".backup"), "stopped");
        Assert.True(TransferExecutor.CanResume(item, stopped));
        // Resuming is allowed at StageIntent but not once the phase is BackedUp.
        Assert.False(TransferExecutor.CanResume(item, stopped with { Phase = TransferPhase.BackedUp }));

        // The staging file holds the first 12,345 characters, so the run goes on from there and
        // the result matches the full text.
        File.WriteAllText(staging, text[..12345]);
        Assert.Equal(TransferOutcome.Completed, (await Execute(item, policy, checkpoint: stopped)).Outcome);
        Assert.Equal(text, File.ReadAllText(item.LocalPath));

        var again = (await new TransferPlanner().PreviewDownloadAsync(_remote, _root, Local("other/"), ["big.txt"], policy)).Items.Single();
        var partial = Path.Combine(_local, "other", ".raltelio-" + again.Id.ToString("N") + ".partial");
        // This partial is not a prefix of the remote content, so the resume is refused.
        File.WriteAllText(partial, "not the prefix");
        var refused = await Execute(again, policy, checkpoint: stopped with { ItemId = again.Id, StagingPath = partial, BackupPath = Path.ChangeExtension(partial, ".backup") });
        Assert.Equal(TransferOutcome.Failed, refused.Outcome);
        Assert.Contains("Partial content differs", refused.Detail);
        Assert.Equal((TransferPhase.NeedsAttention, partial), (_journal[^1].Phase, refused.StagingPath));
        // The refused partial is kept and no target is written.
        Assert.True(File.Exists(partial) && !File.Exists(again.LocalPath));
    }

    [Fact]
    public async Task AFolderWhoseTargetFolderNowExistsCompletesAlsoWhenResumed()
    {
        await _remote.CreateDirectoryAsync(_root + "/folder");
        var policy = Policy(TransferDirection.Download);
        var folder = (await new TransferPlanner().PreviewDownloadAsync(_remote, _root, Local("down/"), ["folder"], policy)).Items.Single();
        Directory.CreateDirectory(folder.LocalPath);
        Assert.Equal(TransferOutcome.Completed, (await Execute(folder, policy)).Outcome);
        // A folder that already exists completes both on a fresh run and from a Staged checkpoint.
        Assert.Equal(TransferOutcome.Completed, (await Execute(folder, policy, checkpoint: new(folder.Id, TransferPhase.Staged, null, null, "stopped"))).Outcome);
    }

    [Fact]
    public async Task StopAtPublishThroughTheJournalThenRestoreTheBackup()
    {
        await PutRemote("same.txt", "remote original");
        var policy = Policy(TransferDirection.Upload);
        var item = (await PreviewUpload(policy, "same.txt")).Items.Single();
        var stop = await Assert.ThrowsAsync<TransferCheckpointException>(() => Execute(item, policy,
            point => point.Phase == TransferPhase.PublishIntent ? throw new TransferCheckpointException(point) : Task.CompletedTask));
        // Only the backup holds the original content at this point.
        Assert.Null(await _remote.StatAsync(item.RemotePath));
        Assert.Equal("remote original", await ReadRemote(stop.Checkpoint.BackupPath!));
        Assert.True(BackupRecovery.CanInspect(item, stop.Checkpoint));
        // A checkpoint at this phase allows inspecting the backup but not resuming.
        Assert.False(TransferExecutor.CanResume(item, stop.Checkpoint));

        // Restoring puts the original back and reports RollbackIntent then RolledBack.
        await BackupRecovery.RestoreAsync(_remote, item, policy, stop.Checkpoint, point => { _journal.Add(point); return Task.CompletedTask; });
        Assert.Equal("remote original", await ReadRemote(item.RemotePath));
        Assert.Equal([TransferPhase.RollbackIntent, TransferPhase.RolledBack], _journal.TakeLast(2).Select(point => point.Phase));
        // The staging file is still present after the rollback.
        Assert.NotNull(await _remote.StatAsync(stop.Checkpoint.StagingPath!));
    }
}
