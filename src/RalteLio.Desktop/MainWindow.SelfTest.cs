using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

/// <summary>The command-line test runs (see App) and the helpers the self-test fixtures share.</summary>
public partial class MainWindow
{
    // Fixture hooks, set by a fixture's arrange step and consumed when the site manager it opens is checked.
    string? _suppliedFailureForTest;
    Guid? _siteManagerSelectedIdForTest;
    bool _selfTestRunning;

    /// <summary>One stage of the recovery acceptance run as a process exit code: stage 1 passes when it stops at the commit checkpoint.</summary>
    internal async Task<int> RunRecoveryAcceptanceStageAsync(string directory, string statePath, string protocolName, bool stage)
    {
        try
        {
            await RunRecoveryAcceptanceAsync(directory, statePath, protocolName, stage);
            // With stage set, reaching this line means the commit checkpoint was never hit, so the
            // stage fails with 1. A full run without stage passes with 0. Any other exception
            // fails either stage.
            return stage ? 1 : 0;
        }
        catch (TransferCheckpointException) when (stage) { return 0; }
        catch (Exception) { return 1; }
    }

    /// <summary>
    /// Self-test run: saves and connects the loopback site described by the test servers' state JSON, runs every
    /// fixture in an order that meets its preconditions, writes self-test-report.json and returns the exit code.
    /// </summary>
    internal async Task<int> RunSelfTestAsync(string directory, string statePath, string protocolName)
    {
        _selfTestRunning = true;
        var checks = new List<object>();
        var failures = new List<string>();
        // check records every named result for the report and collects only the failing names. The
        // exit code depends only on failures.
        void check(bool passed, string name)
        {
            checks.Add(new { Name = name, Passed = passed });
            if (!passed) failures.Add(name);
        }
        // Wraps the synchronous screenshot so fixtures can await it like any other step.
        Task capture(string name)
        {
            SaveWindowScreenshot(this, directory, name);
            return Task.CompletedTask;
        }
        try
        {
            using var state = JsonDocument.Parse(await File.ReadAllTextAsync(statePath));
            var root = state.RootElement;
            // Only a loopback server is accepted. The exception lands in failures, so no fixture
            // runs against another host.
            if (root.GetProperty("host").GetString() != "127.0.0.1") throw new IOException("Loopback required.");
            var protocol = Enum.Parse<RemoteProtocol>(protocolName);
            var password = root.GetProperty("password").GetString()!;
            var local = Path.Combine(directory, "local"); Directory.CreateDirectory(local);
            // The port key follows the protocol, and any protocol other than Ftp, Sftp and
            // FtpsImplicit reads ftpsExplicitPort. Each fingerprint is filled only for the
            // protocols that check it.
            var site = new SiteProfile
            {
                Name = "Self-test", Protocol = protocol, Host = "127.0.0.1",
                Port = root.GetProperty(protocol switch { RemoteProtocol.Ftp => "ftpPort", RemoteProtocol.Sftp => "sftpPort", RemoteProtocol.FtpsImplicit => "ftpsImplicitPort", _ => "ftpsExplicitPort" }).GetInt32(),
                UserName = root.GetProperty("username").GetString()!,
                LocalDirectory = local,
                ExpectedTlsCertificateSha256 = protocol is RemoteProtocol.FtpsExplicit or RemoteProtocol.FtpsImplicit ? root.GetProperty("ftpsCertificateSha256").GetString() : null,
                ExpectedSshHostKeySha256 = protocol == RemoteProtocol.Sftp ? root.GetProperty("sftpHostKeySha256").GetString() : null,
            };
            // This connection only creates the per-run remote folder. It is disposed before the
            // window connects with the saved profile.
            await using (var setup = RemoteFileSystemFactory.Create(site.ToConnectionOptions(password)))
            {
                await setup.ConnectAsync();
                // For example, "/home/" becomes "/home/desktop-self-test-" plus 32 hex digits, and
                // "/" becomes "/desktop-self-test-…". Trimming avoids a double slash, and the
                // fresh GUID keeps runs apart.
                site = site with { RemoteDirectory = (await setup.GetWorkingDirectoryAsync()).TrimEnd('/') + "/desktop-self-test-" + Guid.NewGuid().ToString("N") };
                await setup.CreateDirectoryAsync(site.RemoteDirectory);
            }
            // Settings are replaced with this single site. The password goes into the vault before
            // the site list refresh and the connect that read it.
            await SaveSettingsAsync(_settings with { Sites = [site], LastSiteId = site.Id });
            await _vault.SetAsync(site.Id, password);
            RefreshSites(site.Id);
            await ConnectProfileAsync(site, password, CancellationToken.None);
        }
        catch (Exception error) { failures.Add("connect: " + error.GetType().Name + ": " + error.Message); }
        // Fixtures run only after a clean connect. A connect failure still produces a report
        // holding that one failure.
        if (failures.Count == 0)
        {
            // The file progress fixture reads the single download entry VerifyToolbarAsync leaves last in the queue.
            var fixtures = new (string Name, Func<Task> Run)[]
            {
                ("site-stars", () => VerifySiteStarsAsync(check, EnumerateDescendants)),
                ("toolbar", () => VerifyToolbarAsync(directory, check, capture)),
                ("file-progress", () => RunFileProgressSelfTestAsync(check, directory, capture)),
                ("transfer-tabs", () => VerifyTransferTabsAsync(directory, check, capture)),
                ("queue-site-scope", () => RunQueueSiteScopeFixtureAsync(directory, check)),
                ("queue-deletion", () => VerifyQueueDeletionAndParentNavigationAsync(directory, check)),
                ("queue-overview", () => OverviewFixtureAsync(directory, check, capture)),
                ("priority-transfer", () => RunPriorityTransferFixtureAsync(directory, check, capture)),
                ("continue-transfer", () => RunContinueTransferFixtureAsync(directory, check, capture)),
                ("site-transfer", () => RunDisposableSiteManagerCrossSurfaceFixtureAsync(directory, check)),
                ("site-manager", () => VerifySiteManagerAsync(directory, check)),
            };
            // Fixtures run in list order because later ones use state left by earlier ones. A
            // throwing fixture is recorded under its name, and the rest still run.
            foreach (var (name, run) in fixtures)
            {
                try { await run(); }
                catch (Exception error) { failures.Add(name + ": " + error.GetType().Name + ": " + error.Message); }
            }
        }
        // The report is written on every path, including a failed connect.
        await File.WriteAllTextAsync(Path.Combine(directory, "self-test-report.json"), JsonSerializer.Serialize(new
            { Status = failures.Count == 0 ? "Passed" : "Failed", Protocol = protocolName, Checks = checks, Failures = failures }));
        return failures.Count == 0 ? 0 : 1;
    }

    async Task WaitUntilAsync(Func<bool> condition, string step)
    {
        // Polls every 20 ms for up to 20 seconds. A condition that is already true returns without
        // any delay.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + step + ".");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Compares SiteIdentity.Key values, not Ids or references.
    /// </summary>
    static bool SameSiteKey(SiteProfile first, SiteProfile second) => SiteIdentity.Key(first) == SiteIdentity.Key(second);

    /// <summary>
    /// Opens the site manager through the given menu entry, requires it to select the expected saved site (and to
    /// reject a supplied site-form failure inline), then closes it without saving. Throws naming the check on failure.
    /// </summary>
    async Task OpenAndCancelSiteManagerAsync(MenuItem entry, Func<SiteProfile, bool> expectSelected, string check)
    {
        // The manager is closed without saving, so _settings must still be this same instance
        // afterwards.
        var settings = _settings;
        // The checker starts before the click because the click handler blocks in ShowDialog. The
        // checker's force close is what lets the click return.
        var answered = CheckAndCancelAsync();
        entry.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await answered;
        if (!ReferenceEquals(settings, _settings)) throw new InvalidOperationException("Check failed: " + check);

        async Task CheckAndCancelAsync()
        {
            await WaitUntilAsync(() => _siteManager is { IsLoaded: true, IsBusy: false }, check);
            var manager = _siteManager!;
            try
            {
                // Single throws when a named element is missing or duplicated, and that also fails
                // the check.
                T Named<T>(string name) where T : FrameworkElement => EnumerateDescendants(manager).OfType<T>().Single(element => element.Name == name);
                var list = Named<ListBox>("SiteList");
                // The hooked Id must match exactly one saved entry.
                if (_siteManagerSelectedIdForTest is Guid id)
                    list.SelectedItem = list.Items.Cast<SiteManagerEntry>().Single(item => item.Saved?.Id == id);
                // A selection change can start manager work, so the selection is read only once
                // that work ends.
                await WaitUntilAsync(() => !manager.IsBusy, check);
                var passed = list.SelectedItem is SiteManagerEntry { Saved: { } selected } && expectSelected(selected);
                // With the site-form hook, an empty host must show ServerHostError inline and keep
                // the window open.
                if (_suppliedFailureForTest == "site-form")
                {
                    Named<TextBox>("ServerHost").Text = "";
                    Named<Button>("SaveSite").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    await WaitUntilAsync(() => !manager.IsBusy, check);
                    passed &= Named<TextBlock>("ServerHostError").IsVisible && manager.IsVisible;
                }
                if (!passed) throw new InvalidOperationException("Check failed: " + check);
            }
            finally
            {
                // Both hooks are cleared and the window is force-closed even on failure, so
                // nothing carries into the next opening.
                _suppliedFailureForTest = null; _siteManagerSelectedIdForTest = null;
                manager.ForceCloseForTest();
            }
        }
    }

    /// <summary>Runs <paramref name="arrange"/> (a fixture hook) and then opens and cancels the site manager from the menu.</summary>
    Task OpenAndCancelSiteManagerAsync(Action arrange, Func<SiteProfile, bool> expectSelected, string check)
    {
        // Hooks must be set before the click so the checker sees them.
        arrange();
        return OpenAndCancelSiteManagerAsync(ManageSitesMenu, expectSelected, check);
    }

    /// <summary>Runs the queue's restore command for the selected entry and confirms or cancels its confirmation dialog.</summary>
    async Task RestartQueueRecoveryAsync(bool confirm)
    {
        PopulateQueueMenu();
        // The restore item is found by its localized header, so the current UI language must
        // already be applied.
        var restore = QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => (string)item.Header == UiLanguage.Text("恢复原文件…"));
        // The answerer starts before the click, since the confirmation dialog can hold the click
        // handler until it closes.
        var answered = AnswerAsync();
        restore.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await answered;
        // The click handler must have set _queueMenuAction. Its completion and the end of the
        // operation are both awaited.
        await _queueMenuAction!;
        await WaitUntilAsync(() => _operation is null, "recovery");

        async Task AnswerAsync()
        {
            await WaitUntilAsync(() => Application.Current.Windows.OfType<RecoveryConfirmDialog>().Any(dialog => dialog.IsLoaded), "recovery-confirmation");
            var dialog = Application.Current.Windows.OfType<RecoveryConfirmDialog>().Single();
            try
            {
                // Without confirm the dialog is only closed, which is the cancel path.
                if (confirm) Walk(dialog).OfType<Button>().Single(button => button.Name == "ConfirmRecovery").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            finally { if (dialog.IsVisible) dialog.Close(); }
        }
    }

    /// <summary>Queue content for fixtures: each remote file once in every transfer-list state.</summary>
    static class QueueItemFactory
    {
        /// <summary>The entry first (waiting), then copies that are stopped, completed, skipped and failed.</summary>
        internal static QueueBatch CreateBatch(SiteProfile owner, QueueEntry[] entries, TransferPolicyLayer policy)
            => new(Guid.NewGuid(), DateTimeOffset.UtcNow, owner, policy, entries.SelectMany(entry => new[] { entry }.Concat(
                new[] { QueueStatus.Canceled, QueueStatus.Completed, QueueStatus.Skipped, QueueStatus.Failed }
                    .Select(status => entry with { Item = entry.Item with { Id = Guid.NewGuid() }, Status = status }))).ToArray());

        /// <summary>
        /// For example, RemoteDirectory "/r/" and name "a.bin" give "/r/a.bin".
        /// </summary>
        internal static QueueEntry FromRemote(SiteProfile owner, string name, long size, DateTimeOffset modified)
            => DownloadSelection(owner, name, new RemoteEntry(name, owner.RemoteDirectory.TrimEnd('/') + "/" + name, RemoteEntryKind.File, size, modified));
    }
}
