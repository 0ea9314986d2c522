/*
 * Runs a loopback-only UI scenario that checks the transfer queue shows and acts on only the work
 * of the connected site profile and account. It seeds a remote download file and three one-item
 * batches in the journal for profiles that differ by Id or user name. Then it drives the real
 * window (tabs, selection, context menu, connect and disconnect) and reports each outcome through
 * the caller's check callback with a named label. Whatever happens, it removes the seeded batches,
 * restores settings, language, connection and cached passwords, and only then rethrows any
 * captured failure.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Path = System.IO.Path;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    private async Task RunQueueSiteScopeFixtureAsync(string directory, Action<bool, string> check)
    {
        // Guards the fixture so it only writes remote folders and journal entries on a local test
        // server, not a real host.
        if (_remote is null || _activeSite?.Host != "127.0.0.1") throw new InvalidOperationException("Loopback required.");
        var site = _activeSite;
        var settings = _settings;
        var language = UiLanguage.Language;
        // Reuses the active site's stored password for every later connect, so the scenario never
        // prompts; without one it stops before seeding anything.
        string? password = await ReusablePasswordAsync(site, CancellationToken.None);
        if (password is null) throw new InvalidOperationException("Missing fixture credential.");
        string remote = _remotePath.TrimEnd('/') + "/queue-site-scope";
        await _remote.CreateDirectoryAsync(remote);
        string scratch = Path.Combine(directory, "queue-site-scope");
        Directory.CreateDirectory(scratch);
        string source = Path.Combine(scratch, "source.txt");
        await File.WriteAllTextAsync(source, "site B download content 日本語");
        await _remote.UploadAsync(source, remote + "/download.txt", TransferWriteMode.Overwrite);
        // siteA keeps the active site's Id, so its queue is what the window shows first; siteB
        // gets a new Id, otherUser shares siteB's Id but changes only the user name, and siteC has
        // a new Id with no batches at all.
        var siteA = site with { LocalDirectory = scratch, RemoteDirectory = remote };
        var siteB = siteA with { Id = Guid.NewGuid() };
        var otherUser = siteB with { UserName = "other-synthetic-user" };
        var siteC = siteA with { Id = Guid.NewGuid() };
        var policy = PolicyNames.ToLayer(TransferPolicySnapshot.Create(TransferDirection.Download, new() { Conflict = ConflictPolicy.Overwrite }));
        // Each batch wraps one remote item with a fixed size and timestamp and an
        // overwrite-on-conflict download policy, so results do not depend on the clock.
        QueueBatch Batch(SiteProfile owner, string name) => QueueItemFactory.CreateBatch(owner, new[] { QueueItemFactory.FromRemote(owner, name, 27, new DateTimeOffset(2026, 5, 26, 11, 40, 0, TimeSpan.Zero)) }, policy);
        var batchA = Batch(siteA, "leave-A-waiting.txt");
        var batchB = Batch(siteB, "download.txt");
        var batchC = Batch(otherUser, "leave-other-user-waiting.txt");
        var batchIds = new HashSet<Guid> { batchA.Id, batchB.Id, batchC.Id };
        foreach (var batch in new[] { batchA, batchB, batchC }) await _journal.AddAsync(batch);
        // JSON snapshots taken before any UI action let later checks prove batches A and C were
        // not changed in any field.
        string batchAText = JsonSerializer.Serialize(batchA), batchCText = JsonSerializer.Serialize(batchC);
        // The failure is held rather than thrown at once so the cleanup after the try block still
        // runs.
        Exception? failure = null;
        try
        {
            // Switching to zh-CN makes the summary and menu-header comparisons below match the
            // localized strings exactly.
            UiLanguage.Language = "zh-CN";
            UiLanguage.Apply(this);
            ShowBottomTab(QueueTab);
            check(QueueRowIds().SetEquals(batchA.Entries.Take(2).Select(entry => entry.Item.Id)), "queue-site-initial-view-is-current-site");
            ShowBottomTab(FailedTab);
            // A selected row and open details pane are set up first so the next check can see that
            // connecting clears both.
            QueueRows.SelectedIndex = 0; QueueDetailsExpander.IsExpanded = true;
            await ConnectProfileAsync(siteB, password, CancellationToken.None);
            check(QueueRowIds().SetEquals(new QueueEntry[] { batchB.Entries[4] }.Select(entry => entry.Item.Id)) && QueueRows.SelectedItems.Count == 0 &&
                !QueueDetails.Text.Contains("leave-A", StringComparison.Ordinal), "queue-site-connect-refreshes-view-and-selection");
            foreach (var tab in new[] { (QueueTab, new[] { 0, 1 }), (CompletedTab, new[] { 2, 3 }), (FailedTab, new[] { 4 }) })
            { ShowBottomTab(tab.Item1); check(QueueRowIds().SetEquals(tab.Item2.Select(index => batchB.Entries[index].Item.Id)), "queue-site-filters-" + tab.Item1.Name); }
            ShowBottomTab(QueueTab);
            check(QueueSummary.Text == "执行中 0 · 等待 1 · 已停止 1", "queue-site-summary-counts-visible-work-only");
            // Selecting the original profile in the site list must not change the queue, which
            // stays scoped to the connected siteB.
            RefreshSites(site.Id);
            check(QueueRowIds().SetEquals(batchB.Entries.Take(2).Select(entry => entry.Item.Id)), "queue-site-selecting-profile-does-not-switch-connected-view");
            var original = _remote;
            // An empty password is expected to fail with MissingConnectionPasswordException; the
            // check then confirms the old client, site and rows survive.
            try { await ConnectProfileAsync(siteC, string.Empty, CancellationToken.None); } catch (MissingConnectionPasswordException) { }
            check(ReferenceEquals(original, _remote) && _activeSite == siteB && QueueRowIds().SetEquals(batchB.Entries.Take(2).Select(entry => entry.Item.Id)), "queue-site-failed-connection-keeps-old-view");
            await ConnectProfileAsync(siteC, password, CancellationToken.None);
            ShowBottomTab(QueueTab);
            PopulateQueueMenu();
            check(QueueRows.Items.Count == 0 && QueueSummary.Text == "队列为空" && !StartQueueButton.IsEnabled &&
                !QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => (string)item.Header == "开始传输").IsEnabled, "queue-site-empty-site-cannot-start-hidden-work");
            foreach (TabItem tab in new[] { CompletedTab, FailedTab })
            {
                ShowBottomTab(tab); check(QueueRows.Items.Count == 0, "queue-site-empty-" + tab.Name);
            }
            ShowBottomTab(QueueTab);
            // Awaiting the completion source makes sure the disconnect has finished before the
            // queue is refreshed and inspected.
            DisconnectClick(this, new RoutedEventArgs()); await _operationCompleted.Task;
            RefreshQueue(); check(_activeSite is null && QueueRows.Items.Count == 0 && !StartQueueButton.IsEnabled,
                "queue-site-disconnect-keeps-last-scope");
            await ConnectProfileAsync(siteB, password, CancellationToken.None);
            ShowBottomTab(QueueTab);
            PopulateQueueMenu();
            // Raising Click on the localized start item runs the real menu handler, which stores
            // its task in _queueMenuAction for the await below.
            QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => (string)item.Header == "开始传输").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _queueMenuAction!;
            check(await File.ReadAllTextAsync(Path.Combine(scratch, "download.txt")) == await File.ReadAllTextAsync(source) && _journal.Document.Batches.Single(batch => batch.Id == batchB.Id).Entries[0].Status == QueueStatus.Completed,
                "queue-site-start-downloads-current-site-content");
            check(JsonSerializer.Serialize(_journal.Document.Batches.Single(batch => batch.Id == batchA.Id)) == batchAText &&
                JsonSerializer.Serialize(_journal.Document.Batches.Single(batch => batch.Id == batchC.Id)) == batchCText &&
                !File.Exists(Path.Combine(scratch, "leave-A-waiting.txt")), "queue-site-start-leaves-other-sites-and-accounts-untouched");

            ShowBottomTab(CompletedTab);
            PopulateQueueMenu();
            // Items are found by Tag here instead of header text, so these lookups do not depend
            // on the UI language.
            QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => (string)item.Tag == "clear-all").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _queueMenuAction!;
            check(QueueRows.Items.Count == 0 && JsonSerializer.Serialize(_journal.Document.Batches.Single(batch => batch.Id == batchA.Id)) == batchAText &&
                JsonSerializer.Serialize(_journal.Document.Batches.Single(batch => batch.Id == batchC.Id)) == batchCText, "queue-site-clear-completed-preserves-hidden-history");

            ShowBottomTab(FailedTab);
            QueueRows.SelectedIndex = 0; PopulateQueueMenu();
            QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item => (string)item.Tag == "clear-selected").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _queueMenuAction!;
            check(QueueRows.Items.Count == 0 && _journal.Document.Batches.Single(batch => batch.Id == batchA.Id).Entries[4].Status == QueueStatus.Failed, "queue-site-clear-failed-preserves-hidden-failures");

            // Reloading the journal before reconnecting shows that the scope survives a fresh read
            // of the queue and a change of profile name with the same Id.
            await _journal.InitializeAsync();
            await ConnectProfileAsync(siteA with { Name = "Renamed site A" }, password, CancellationToken.None);
            ShowBottomTab(QueueTab);
            check(QueueRowIds().SetEquals(batchA.Entries.Take(2).Select(entry => entry.Item.Id)), "queue-site-reconnect-restores-original-queue-after-reload-and-rename");
            ShowBottomTab(CompletedTab);
            check(QueueRowIds().SetEquals(batchA.Entries.Skip(2).Take(2).Select(entry => entry.Item.Id)), "queue-site-reconnect-restores-original-history");
        }
        catch (Exception caught) { failure = caught; }
        // Removes every entry of the three seeded batches by item Id, whether the scenario passed
        // or failed.
        await _journal.RemoveAsync(_journal.Document.Batches.Where(batch => batchIds.Contains(batch.Id)).SelectMany(batch => batch.Entries).Select(entry => entry.Item.Id).ToHashSet());
        _settings = settings; RefreshSites(settings.LastSiteId);
        await ConnectProfileAsync(site, password, CancellationToken.None);
        // Drops passwords cached for the synthetic endpoints so they do not remain after the
        // fixture.
        _passwords.Remove(EndpointIdentity(siteB)); _passwords.Remove(EndpointIdentity(siteC));
        UiLanguage.Language = language; UiLanguage.Apply(this); ShowBottomTab(QueueTab);
        // Rethrows through ExceptionDispatchInfo so the original stack trace is kept after
        // cleanup.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
