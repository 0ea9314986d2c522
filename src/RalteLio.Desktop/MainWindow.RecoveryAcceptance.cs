/*
 * Runs a two-run acceptance check of transfer recovery against a loopback server, driven by a JSON
 * state file that supplies host, credentials, ports and expected key fingerprints. The stage run
 * saves a site profile and vault password, uploads an original file, then starts a replacement
 * upload that journals each checkpoint and aborts at PublishIntent. The following run reads that
 * journal entry, reconnects with the stored password, and drives the queue's recovery menu to
 * cancel and then confirm a restore. It then checks the journal, the remote listing and the file's
 * SHA-256; FTP runs also render the confirm dialog per language and DPI. Either way a
 * recovery-report.json listing the checks reached is written.
 */
using System.IO;
using System.Media;
using System.Net.Sockets;
using System.Text;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Recovery acceptance run against a loopback server. The first stage uploads a replacement and is
    /// expected to end at the commit checkpoint; the next stage reconnects, cancels and then confirms the
    /// restore, verifies the restored content and writes a report into the given directory.
    /// </summary>
    private async Task RunRecoveryAcceptanceAsync(string directory, string statePath, string protocolName, bool stage)
    {
        var checks = new List<string>();

        // The name is recorded before the test, so a failing check is the last entry in the
        // report's list; its IOException goes to the catch below.
        void Check(bool passed, string name)
        {
            checks.Add(name);
            if (!passed) throw new IOException(name);
        }

        try
        {
            // Any parse error, missing property or unknown protocol name (Enum.Parse throws) also
            // ends in the failed report.
            using var state = JsonDocument.Parse(await File.ReadAllTextAsync(statePath));
            var root = state.RootElement;
            if (root.GetProperty("host").GetString() != "127.0.0.1") throw new IOException("Loopback required.");
            var protocol = Enum.Parse<RemoteProtocol>(protocolName);
            var password = root.GetProperty("password").GetString()!;
            if (stage)
            {
                // Stage run: the file under local is the replacement, while original.txt stays in
                // the directory so the next run can hash it.
                var local = Path.Combine(directory, "local"); Directory.CreateDirectory(local);
                var name = "中文_日本語.txt";
                var source = Path.Combine(local, name); await File.WriteAllTextAsync(source, "new-upload-content");
                var replace = Path.Combine(directory, "original.txt"); await File.WriteAllTextAsync(replace, "原文件_日本語_original");
                var remote = "/desktop-recovery-" + Guid.NewGuid().ToString("N");
                var profile = new SiteProfile
                {
                    Name = "Recovery test", Protocol = protocol, Host = "127.0.0.1",
                    Port = root.GetProperty(protocol == RemoteProtocol.Ftp ? "ftpPort" : protocol == RemoteProtocol.Sftp ? "sftpPort" : "ftpsExplicitPort").GetInt32(),
                    UserName = root.GetProperty("username").GetString()!,
                    LocalDirectory = local, RemoteDirectory = remote,
                    ExpectedTlsCertificateSha256 = protocol == RemoteProtocol.FtpsExplicit ? root.GetProperty("ftpsCertificateSha256").GetString() : null,
                    ExpectedSshHostKeySha256 = protocol == RemoteProtocol.Sftp ? root.GetProperty("sftpHostKeySha256").GetString() : null,
                };
                // Settings and the vault secret are stored under the profile id, which the next
                // run reads back through the journal's endpoint.
                await SaveSettingsAsync(new AppSettings { Sites = [profile], LastSiteId = profile.Id });
                await _vault.SetAsync(profile.Id, password);
                await using (var upload = RemoteFileSystemFactory.Create(profile.ToConnectionOptions(password)))
                {
                    await upload.ConnectAsync();
                    // Makes the remote directory absolute, e.g. working directory "/home/u/" plus
                    // "/desktop-recovery-ab12" gives "/home/u/desktop-recovery-ab12", and saves
                    // settings again with that path.
                    remote = (await upload.GetWorkingDirectoryAsync()).TrimEnd('/') + remote; profile = profile with { RemoteDirectory = remote }; await SaveSettingsAsync(new AppSettings { Sites = [profile], LastSiteId = profile.Id });
                    await upload.CreateDirectoryAsync(remote);
                    // Puts the original content at the final path first, so the later upload has a
                    // file to replace and recovery has one to restore.
                    await upload.UploadAsync(replace, remote + "/" + name, TransferWriteMode.Overwrite);
                    var policy = TransferPolicySnapshot.Create(TransferDirection.Upload, new() { Conflict = ConflictPolicy.Overwrite }, null, null);
                    var plan = new UploadPlanner(null).Build([new(source, "", null)], policy, true);
                    var preview = await new TransferPlanner().PreviewUploadAsync(upload, plan, remote);
                    var item = preview.Items.Single();
                    // The entry is journaled as Running before execution, which is the state the
                    // next run expects to find changed.
                    var batch = new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, profile, PolicyNames.ToLayer(policy), [new(item, QueueStatus.Running, null, null, null, 0)]);
                    await _journal.AddAsync(batch);
                    // Each checkpoint is written to the journal before its phase is tested, so the
                    // PublishIntent checkpoint is persisted when the thrown
                    // TransferCheckpointException ends the stage run through the catch.
                    await new TransferExecutor().ExecuteAsync(upload, item, policy, null, async checkpoint => { await _journal.UpdateAsync(batch.Id, item.Id, entry => entry with { Checkpoint = checkpoint }); if (checkpoint.Phase == TransferPhase.PublishIntent) throw new TransferCheckpointException(checkpoint); });
                    throw new IOException("Expected checkpoint exit.");
                }
            }
            // Single requires exactly the one batch and entry left by the stage run; anything else
            // throws.
            var interruptedBatch = _journal.Document.Batches.Single();
            var saved = interruptedBatch.Entries.Single();
            // The entry written as Running must now read NeedsAttention while keeping its
            // PublishIntent checkpoint.
            Check(saved.Status == QueueStatus.NeedsAttention && saved.Checkpoint?.Phase == TransferPhase.PublishIntent, "startup-converts-interrupted-running");
            var secret = await _vault.GetAsync(interruptedBatch.Endpoint.Id);
            await ConnectProfileAsync(interruptedBatch.Endpoint, secret!, CancellationToken.None);
            Check(await _remote.StatAsync(saved.Item.RemotePath) is null, "final-missing-before-recovery");
            // Selecting the failed tab, refreshing and selecting the only row before
            // PopulateQueueMenu makes the menu reflect that entry.
            BottomTabs.SelectedItem = FailedTab;
            RefreshQueue();
            QueueRows.SelectedItem = QueueRows.Items.Cast<QueueRow>().Single();
            PopulateQueueMenu();
            var recoveryMenu = QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => (string)item.Header == "恢复原文件…");
            Check(recoveryMenu.IsEnabled, "restart-recovery-menu-enabled");
            // false cancels the confirmation; the following check requires the remote path to
            // still be missing and the checkpoint unchanged.
            await RestartQueueRecoveryAsync(false);
            Check(await _remote.StatAsync(saved.Item.RemotePath) is null &&
                _journal.Document.Batches.Single().Entries.Single().Checkpoint!.Phase == TransferPhase.PublishIntent, "cancel-confirmation-no-mutation");
            // true confirms; the entry must move to RolledBack yet stay NeedsAttention, and the
            // remote listing must show the file again.
            await RestartQueueRecoveryAsync(true);
            var restarted = _journal.Document.Batches.Single().Entries.Single();
            Check(restarted.Checkpoint!.Phase == TransferPhase.RolledBack && restarted.Status == QueueStatus.NeedsAttention, "confirmed-recovery-journal-persisted");
            Check(RemoteFiles.Items.Cast<FileRow>().Any(row => row.Name == Path.GetFileName(saved.Item.RemotePath)), "restored-directory-refreshed");
            var localRecovered = Path.Combine(directory, "readback.txt");
            await _remote.DownloadAsync(saved.Item.RemotePath, localRecovered, TransferWriteMode.Overwrite);
            // Downloaded bytes are compared by SHA-256 with the original.txt written in the stage
            // run.
            var restoredHash = SHA256.HashData(await File.ReadAllBytesAsync(localRecovered));
            var originalHash = SHA256.HashData(await File.ReadAllBytesAsync(Path.Combine(directory, "original.txt")));
            Check(restoredHash.SequenceEqual(originalHash), "restored-sha256-matches-original");
            // Uses the staging path from the checkpoint read before recovery; it must still exist
            // after the restore.
            Check(await _remote.StatAsync(saved.Checkpoint!.StagingPath!) is not null, "staging-retained");
            PopulateQueueMenu();
            Check(!QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => (string)item.Header == "恢复原文件…").IsEnabled, "completed-restore-disabled");
            // Loads the persisted queue document again; a read failure goes to the failed report.
            await _store.LoadAsync<QueueDocument>("queue");
            // Dialog layout and rendering checks run only in the FTP run.
            if (protocol == RemoteProtocol.Ftp)
            {
                foreach (var language in new[] { "zh-CN", "en-US", "ja-JP" })
                {
                    UiLanguage.Language = language;
                    var dialog = new RecoveryConfirmDialog("127.0.0.1", saved.Item.RemotePath) { Owner = this, Icon = Icon };
                    try
                    {
                        dialog.Show();
                        dialog.UpdateLayout();
                        var surface = (FrameworkElement)dialog.Content!;
                        // Only the content surface is rendered below, so the dialog's background
                        // is copied onto the scroll viewer to appear in the images.
                        if (surface is ScrollViewer scroll) scroll.Background = dialog.Background;
                        var buttons = Walk(dialog).OfType<Button>().ToArray();
                        // Requires exactly two buttons, each with nonzero width and its bottom
                        // edge within the surface plus one pixel, e.g. a 200-high surface accepts
                        // a bottom at 200.6.
                        Check(buttons.Length == 2 && buttons.All(button => button.ActualWidth > 0 &&
                            button.TransformToAncestor(surface).Transform(new Point(0, button.ActualHeight)).Y <= surface.ActualHeight + 1), "recovery-buttons-fit-" + language);
                        Check(dialog.Title == UiLanguage.Text("恢复原文件"), "recovery-title-localized-" + language);
                        foreach (var dpi in new[] { 96d, 144, 192 })
                        {
                            // Pixel size scales with DPI and rounds up: a 301-unit-wide surface at
                            // 144 DPI gives ceil(451.5) = 452 pixels.
                            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(surface.ActualWidth * dpi / 96), (int)Math.Ceiling(surface.ActualHeight * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
                            bitmap.Render(surface);
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap));
                            using var file = File.Create(Path.Combine(directory, "recovery-" + language + "-" + dpi + ".png"));
                            encoder.Save(file);
                        }
                    }
                    finally { dialog.Close(); }
                }
                // Restores the language after all three were cycled.
                UiLanguage.Language = "zh-CN";
            }
            await File.WriteAllTextAsync(Path.Combine(directory, "recovery-report.json"), JsonSerializer.Serialize(new { Status = "Passed", Protocol = protocolName, Checks = checks }));
        }
        catch (Exception exception)
        {
            // Records the exception type and the checks reached, then rethrows so the caller still
            // sees the failure.
            await File.WriteAllTextAsync(Path.Combine(directory, "recovery-report.json"), JsonSerializer.Serialize(new { Status = "Failed", Exception = exception.GetType().Name, Checks = checks }));
            throw;
        }
    }
}
