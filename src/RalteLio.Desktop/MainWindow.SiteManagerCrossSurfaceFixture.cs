/*
 * Runs a loopback-only fixture that queues three download batches and lets them run while the site
 * manager is opened and cancelled in several languages and one of the batch sites is deleted. It
 * then checks that every entry completes, that the bytes and target folder are unchanged, that the
 * browser connection and active site stay the same, and that the saved settings match. Each
 * outcome goes to the check callback. The cleanup after the try block runs whether a step threw or
 * not, and it restores settings, credentials, the journal, the active site and the language before
 * rethrowing any captured failure.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;
public partial class MainWindow : Window
{
    private async Task RunDisposableSiteManagerCrossSurfaceFixtureAsync(string directory, Action<bool, string> check)
    {
        if (_remote is null || _activeSite?.Host is not "127.0.0.1") throw new InvalidOperationException("Site editing fixture requires loopback.");
        // These captured values are the originals that the cleanup puts back after the try block.
        var settings = _settings; var activeSite = _activeSite; var browser = _remote;
        var language = UiLanguage.Language;
        // The vault may hold no password for the active site; in that case the cleanup deletes the
        // entry instead of setting it.
        var activePassword = await _vault.GetAsync(activeSite.Id);
        var password = await ReusablePasswordAsync(activeSite, CancellationToken.None) ?? throw new InvalidOperationException("Missing fixture credential.");
        Task? run = null; Exception? failure = null; HashSet<Guid> createdIds = [];
        var downloadDirectory = Path.Combine(directory, "site-transfer-download");
        Directory.CreateDirectory(downloadDirectory);
        var sourcePath = Path.Combine(directory, "site-transfer-source.bin");
        var remoteParent = $"{_remotePath.TrimEnd('/')}/site-transfer";
        await browser.CreateDirectoryAsync(remoteParent);
        // active.bin gets the full 1 MiB of random data, while next.bin and deleted-site.bin get
        // only its first 8192 bytes.
        var content = RandomNumberGenerator.GetBytes(1024 * 1024);
        await File.WriteAllBytesAsync(sourcePath, content);
        await browser.UploadAsync(sourcePath, remoteParent + "/active.bin", TransferWriteMode.Overwrite);
        await File.WriteAllBytesAsync(sourcePath, content[..8192]);
        await browser.UploadAsync(sourcePath, remoteParent + "/next.bin", TransferWriteMode.Overwrite);
        await browser.UploadAsync(sourcePath, remoteParent + "/deleted-site.bin", TransferWriteMode.Overwrite);
        // The endpoint keeps the active site's Id, so saving it below replaces the active site's
        // settings entry instead of adding a new one.
        var endpoint = activeSite with { Name = "下载中编辑站点", LocalDirectory = downloadDirectory, RemoteDirectory = remoteParent, FileMode = FileTransferMode.Auto };
        // The alias gets a fresh Id, so it is recorded in createdIds for the vault cleanup.
        var alias = endpoint with { Id = Guid.NewGuid(), Name = "后续批次站点" };
        var policy = PolicyNames.ToLayer(TransferPolicySnapshot.Create(TransferDirection.Download, new() { Conflict = ConflictPolicy.Overwrite }, default, default));
        var batches = new[]
        {
            new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, endpoint, policy, [DownloadSelection(endpoint, "active.bin")]),
            new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, endpoint, policy, [DownloadSelection(endpoint, "next.bin")]),
            new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, alias, policy, [DownloadSelection(alias, "deleted-site.bin")])
        };
        // These item ids limit the queue run, the completion check and the journal removal to this
        // fixture's entries.
        var entryIds = batches.SelectMany(batch => batch.Entries).Select(entry => entry.Item.Id).ToHashSet();
        createdIds.Add(alias.Id);
        // Setting run here lets the cleanup await it safely even if a step throws before the queue
        // starts.
        run = Task.CompletedTask;
        try
        {
            await SaveSettingsAsync(_settings with
            {
                Sites = [.. _settings.Sites.Where(site => site.Id != activeSite.Id), endpoint, alias],
                LastSiteId = endpoint.Id
            });
            await _vault.SetAsync(endpoint.Id, password);
            await _vault.SetAsync(alias.Id, password);
            RefreshSites(endpoint.Id);
            foreach (var batch in batches) await _journal.AddAsync(batch);
            var expectedPolicies = _journal.Document.Batches.Where(batch => entryIds.Contains(batch.Entries[0].Item.Id))
                .ToDictionary(batch => batch.Id, batch => JsonSerializer.Serialize(new { batch.Endpoint, batch.Policy }));
            // At 65536 bytes per second the 1 MiB file needs about 16 seconds, which keeps the
            // transfer in progress during the site-manager steps below.
            _rateLimit = 64L * 1024;
            run = RunQueueAsync(onlyItemIds: entryIds);
            // The checks that follow need a transfer that is already streaming, so this waits for
            // the first processed bytes.
            await WaitUntilAsync(() => _transferControl?.Progress?.BytesProcessed > 0, "stream-start");
            check(!run.IsCompleted && ManageSitesButton.IsEnabled && ManageSitesMenu.IsEnabled && EditSiteMenu.IsEnabled && !ConnectButton.IsEnabled, "site-transfer-manager-entry-points-enabled-connection-stays-disabled");
            var control = _transferControl;
            var before = control.Progress.BytesProcessed;
            UiLanguage.Language = "zh-CN";
            UiLanguage.Apply(this);
            await OpenAndCancelSiteManagerAsync(ManageSitesMenu, site => SameSiteKey(site, endpoint), "site-transfer-manager-menu-path");
            foreach (var locale in new[] { "en-US", "ja-JP" })
            {
                UiLanguage.Language = locale;
                await SaveSettingsAsync(_settings with { LastSiteId = endpoint.Id });
                // For each locale, the action arms the site-form failure hook before the manager
                // opens, and the manager is then cancelled.
                await OpenAndCancelSiteManagerAsync(() => _suppliedFailureForTest = "site-form", site => SameSiteKey(site, endpoint), $"site-transfer-manager-{locale}-failure-and-cancel");
            }
            UiLanguage.Language = "zh-CN";
            // Preselects the alias in the manager, to edit and cancel a site other than the one
            // being downloaded.
            await OpenAndCancelSiteManagerAsync(() => _siteManagerSelectedIdForTest = alias.Id, site => SameSiteKey(site, alias), "site-transfer-secondary-edit-and-cancel");
            // The endpoint is deleted while its batches are still running, and the run is then
            // awaited so the checks below see the final state.
            await DeleteSitesAsync([endpoint]); await run;
            check(_journal.Document.Batches.Where(batch => entryIds.Contains(batch.Entries[0].Item.Id)).SelectMany(batch => batch.Entries).All(entry => entry.Status == QueueStatus.Completed), "site-transfer-three-batches-complete-after-edits-and-deletion");
            check(
                (await File.ReadAllBytesAsync(Path.Combine(downloadDirectory, "active.bin"))).AsSpan().SequenceEqual(content)
                && (await File.ReadAllBytesAsync(Path.Combine(downloadDirectory, "next.bin"))).AsSpan().SequenceEqual(content[..8192])
                && (await File.ReadAllBytesAsync(Path.Combine(downloadDirectory, "deleted-site.bin"))).AsSpan().SequenceEqual(content[..8192]),
                "site-transfer-original-targets-and-binary-content-preserved");
            // The future-folder check, together with the browser and active-site identity checks,
            // shows that the edits did not redirect the downloads or reconnect the browser.
            check(!Directory.Exists(Path.Combine(downloadDirectory, "future-folder")) && ReferenceEquals(browser, _remote) && _activeSite == activeSite, "site-transfer-no-redirection-or-browser-reconnect");
            var persisted = await _store.LoadAsync<AppSettings>("settings");
            check(persisted.Sites.Any(site => SameSiteKey(site, alias)) && !persisted.Sites.Any(site => site.Id == endpoint.Id), "site-transfer-final-settings-persisted");
        }
        catch (Exception exception) { failure = exception; }
        // The manager is closed and the throttle removed before the run is awaited, so the run
        // does not keep going at 64 KiB/s.
        _siteManager?.ForceCloseForTest(); _rateLimit = 0;
        // If the run is still going, cancelling the operation and resuming the transfer control
        // lets the await below finish.
        if (!run.IsCompleted) { _operation?.Cancel(); _transferControl?.Resume(); }
        await run;
        await _journal.RemoveAsync(entryIds);
        foreach (var id in createdIds) await _vault.DeleteAsync(id);
        // Cached passwords for the endpoint's Id, which is also the active site's Id, and for the
        // alias are dropped; the next steps re-cache the active one.
        foreach (var key in _passwords.Keys.Where(key => key.Id == endpoint.Id || createdIds.Contains(key.Id)).ToArray()) _passwords.Remove(key);
        if (activePassword is null) await _vault.DeleteAsync(activeSite.Id); else await _vault.SetAsync(activeSite.Id, activePassword);
        CachePassword(activeSite, password);
        await SaveSettingsAsync(settings); _activeSite = activeSite; browser.SetFileTransferMode(activeSite.FileMode);
        RefreshSites(settings.LastSiteId); RefreshRules(); RefreshQueue(); UiLanguage.Language = language; UiLanguage.Apply(this);
        // Rethrows the captured exception with its original stack trace, only after the cleanup
        // has finished.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

}
