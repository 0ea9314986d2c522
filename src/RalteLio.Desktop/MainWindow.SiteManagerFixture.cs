/*
 * Runs a UI fixture that opens the site manager beside a live loopback connection, drives its
 * controls, and reports each named expectation through a callback. The outer method snapshots the
 * settings, remote and active site, then runs a nested smoke routine. That routine catches any
 * exception into a shared variable instead of letting it escape. Whatever happens, the finally
 * block closes the window, removes vault secrets for sites the run added, and saves the snapshot
 * back. The captured exception is rethrown last, so cleanup always finishes before a failure
 * surfaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>Site manager fixture: opens the manager beside the live loopback connection, runs the smoke checks and restores the saved sites.</summary>
    private async Task VerifySiteManagerAsync(string output, Action<bool, string> check)
    {
        // The fixture edits saved sites and checks that the live connection is untouched, so it
        // refuses to run unless that connection exists and points at loopback.
        if (_remote is null || _activeSite?.Host != "127.0.0.1") throw new InvalidOperationException("Site manager fixture requires loopback.");
        // This instance is the baseline that the finally block diffs against and saves back, and
        // it is restored even if checks fail midway.
        AppSettings settings = _settings;
        int initialCount = settings.Sites.Count;
        IRemoteFileSystem? remoteBefore = _remote;
        SiteProfile endpointBefore = _activeSite;
        Exception? failure = null;
        SiteManagerWindow manager = new(this) { Owner = this };
        IEnumerable<DependencyObject> Descendants(DependencyObject root) => EnumerateDescendants(root);
        // Single throws when no element, or more than one element, of type T has the name, so a
        // renamed or duplicated control fails the run.
        T Child<T>(string name) where T : FrameworkElement => Descendants(manager).OfType<T>().Single(element => element.Name == name);
        void Check(bool passed, string name) => check(passed, name);
        void Shot(string name) => SaveWindowScreenshot(manager, output, name);
        Task Button(string name) => ClickSiteManagerButtonAsync(Descendants, manager, name);
        Task IdleAsync() => WaitForSiteManagerIdleAsync(manager);
        // Drives a confirmation prompt. The answer watcher starts before the action raises the
        // prompt, so the click is already pending even if the action does not return until the
        // prompt closes.
        async Task RunPrompt(string answer, Action action)
        {
            var answered = AnswerAsync();
            action();
            await answered;
            await IdleAsync();
            async Task AnswerAsync()
            {
                await WaitUntilAsync(() => manager.OwnedWindows.OfType<Window>().Any(prompt => prompt.IsLoaded), "site-manager-prompt");
                // Exactly one owned window is expected; Single throws otherwise.
                var prompt = manager.OwnedWindows.OfType<Window>().Single();
                // The button is matched by its localized caption. The finally closes the prompt if
                // it is still open, including when no button matched.
                try { Walk(prompt).OfType<Button>().Single(choice => (string)choice.Content == UiLanguage.Text(answer)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }
                finally { if (prompt.IsVisible) prompt.Close(); }
            }
        }
        // The smoke routine reports errors through failure rather than throwing, so the finally
        // block below runs before the rethrow.
        try
        {
            manager.Show();
            await VerifySiteManagerSmokeAsync();
        }
        finally
        {
            if (manager.IsVisible) manager.ForceCloseForTest();
            // Any site whose Id is missing from the snapshot was added during the run, and its
            // vault secret is deleted. ToArray fixes the list before the awaits.
            foreach (var added in _settings.Sites.Where(site => settings.Sites.All(saved => saved.Id != site.Id)).ToArray())
                await _vault.DeleteAsync(added.Id);
            await SaveSettingsAsync(settings);
            RefreshSites(settings.LastSiteId);
        }
        // ExceptionDispatchInfo rethrows the captured exception with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();

    async Task VerifySiteManagerSmokeAsync()
    {
        // Any exception is stored in the outer failure variable and the window is force-closed.
        try
        {
            await IdleAsync();
            manager.Activate();
            ListBox list = Child<ListBox>("SiteList");
            TabControl tabs = Child<TabControl>("ConnectionTabs");
            SiteManagerEntry savedEntry = (SiteManagerEntry)list.SelectedItem;
            Check(savedEntry.Saved is not null &&
                Child<TextBox>("ServerHost").Text == savedEntry.Saved.Host,
                "manager-loads-selected-site");
            Check(Child<Button>("SaveSite").IsEnabled == false, "manager-clean-save-disabled");
            Check(Child<TextBox>("SiteName").BorderBrush is not null &&
                Child<TextBox>("ServerPort").BorderBrush is not null,
                "manager-valid-fields-keep-visible-borders");

            // Dirty tracking compares fields with saved values, so putting the original name back
            // returns Save to disabled without a prompt.
            string originalName = Child<TextBox>("SiteName").Text;
            Child<TextBox>("SiteName").Text = originalName + " edited";
            Check(Child<Button>("SaveSite").IsEnabled, "manager-change-enables-save");
            Child<TextBox>("SiteName").Text = originalName;
            Check(Child<Button>("SaveSite").IsEnabled == false,
                "manager-undo-no-unsaved-prompt");
            TextBox mainImport = Child<TextBox>("ConnectionImport");
            // UpdateLayout is needed after each tab change so IsVisible reflects the newly
            // selected tab.
            tabs.SelectedIndex = 1;
            manager.UpdateLayout();
            Check(mainImport.IsVisible == false, "manager-import-hidden-advanced");
            tabs.SelectedIndex = 2;
            manager.UpdateLayout();
            Check(mainImport.IsVisible == false, "manager-import-hidden-transfer");
            Shot("site-manager-transfer.png");
            tabs.SelectedIndex = 0;
            Check(Descendants(manager).OfType<Expander>().Single().IsExpanded == false,
                "manager-saved-import-collapsed");

            // Raising Click directly reveals the password into the plain TextBox, whose edits must
            // count as dirty just like the name field.
            Child<Button>("TogglePassword").RaiseEvent(
                new RoutedEventArgs(ButtonBase.ClickEvent));
            string revealedPassword = Child<TextBox>("VisiblePassword").Text;
            Child<TextBox>("VisiblePassword").Text = revealedPassword + "-edited";
            Check(Child<Button>("SaveSite").IsEnabled,
                "manager-visible-password-edit-is-dirty");
            Child<TextBox>("VisiblePassword").Text = revealedPassword;
            Check(Child<Button>("SaveSite").IsEnabled == false,
                "manager-visible-password-undo-is-clean");
            // NewSite adds an unsaved draft to the list and selects it. The draft has no saved
            // profile, an empty host, a hidden password and an expanded import section.
            await Button("NewSite");
            SiteManagerEntry draft = (SiteManagerEntry)list.SelectedItem;
            Check(draft.Saved is null && Child<TextBox>("ServerHost").Text == "",
                "manager-new-in-place");
            Check(Child<TextBox>("VisiblePassword").Visibility == Visibility.Collapsed &&
                Child<TextBox>("VisiblePassword").Text == "",
                "manager-new-hides-password");
            Check(Descendants(manager).OfType<Expander>().Single().IsExpanded,
                "manager-new-import-expanded");
            // Connecting with an empty host must fail validation and re-enable the controls it
            // disabled while trying.
            await Button("ConnectSite");
            Check(Child<TextBlock>("ServerHostError").IsVisible &&
                Child<Button>("ConnectSite").IsEnabled &&
                list.IsEnabled && Child<TextBox>("ServerHost").IsEnabled,
                "manager-invalid-connect-restores-controls");
            Check(Keyboard.FocusedElement == Child<TextBox>("ServerHost"),
                "manager-invalid-connect-focuses-field");
            Shot("site-manager-errors.png");

            Child<TextBox>("ServerHost").Text = "draft.example.invalid";
            // With the draft dirty, choosing another site triggers the prompt. Cancel keeps the
            // draft selected with its edit; discard then switches and hides the secret again.
            await RunPrompt("取消", () => list.SelectedItem = savedEntry);
            Check(list.SelectedItem == draft &&
                Child<TextBox>("ServerHost").Text == "draft.example.invalid",
                "manager-cancel-keeps-draft");
            await RunPrompt("不保存", () => list.SelectedItem = savedEntry);
            Check(list.SelectedItem == savedEntry &&
                Child<TextBox>("VisiblePassword").Visibility == Visibility.Collapsed,
                "manager-discard-switches-and-hides-secret");

            // Clearing the host of the saved site makes a save impossible. Answering save on
            // switch must fail validation and leave the original selection.
            Child<TextBox>("ServerHost").Text = "";
            await RunPrompt("保存", () => list.SelectedItem = draft);
            Check(list.SelectedItem == savedEntry &&
                Child<TextBlock>("ServerHostError").IsVisible,
                "manager-invalid-save-keeps-original-selection");
            await RunPrompt("不保存", () => list.SelectedItem = draft);
            // Documentation-range host plus the output folder as local start directory, so the
            // draft can be saved without connecting.
            Child<TextBox>("ServerHost").Text = "192.0.2.30";
            Child<TextBox>("ServerUserName").Text = "synthetic";
            Child<TextBox>("SiteName").Text = "合成管理站点";
            Child<TextBox>("LocalStartDirectory").Text = output;
            await Button("SaveSite");
            Check(_settings.Sites.Count == initialCount + 1 &&
                draft.Saved?.Name == "合成管理站点" &&
                Child<Button>("SaveSite").IsEnabled == false,
                "manager-saves-new-site-without-connecting");
            Check(_remote == remoteBefore &&
                _activeSite.Id == endpointBefore.Id,
                "manager-offline-save-keeps-live-connection");
            SiteProfile site = draft.Saved!;
            // The journal is serialized first, so the later check can prove that editing and
            // saving sites leaves queued transfer snapshots unchanged.
            string journalBefore = JsonSerializer.Serialize(_journal.Document);
            string? secretBefore = await _vault.GetAsync(site.Id);
            await _vault.SetAsync(site.Id, "synthetic-old-secret");
            string settingsPath = Path.Combine(_store.DirectoryPath, "settings.json");
            // The file is held open with FileShare.Read, so any other handle that asks for write
            // access is refused. The save is expected to return null and roll back both the vault
            // secret and the settings entry.
            using (FileStream settingsLock = new(settingsPath, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                SiteProfile? failed = await TrySaveSiteAsync(site, site with
                {
                    Name = "must-not-save"
                }, true, "synthetic-new-secret");
                Check(failed is null && await _vault.GetAsync(site.Id) == "synthetic-old-secret" &&
                    _settings.Sites.Single(item => item.Id == site.Id).Name == site.Name,
                    "manager-save-failure-restores-password-and-settings");
            }
            // Puts back whatever secret the new site had before the failed-save test, or removes
            // it if it had none.
            if (secretBefore is null) await _vault.DeleteAsync(site.Id);
            else await _vault.SetAsync(site.Id, secretBefore);
            Check(JsonSerializer.Serialize(_journal.Document) == journalBefore,
                "manager-edits-leave-queued-snapshots-unchanged");

            var settingsBackup = _settings;
            SiteProfile endpointOriginal = _settings.Sites.Single(item => item.Id == endpointBefore.Id);
            string? endpointSecretBefore = await _vault.GetAsync(endpointOriginal.Id);
            // Changing the host of the connected site's profile must produce a profile with a new
            // Id. The active site and the remote session keep their old identity.
            SiteProfile? changedSite = await TrySaveSiteAsync(endpointOriginal,
                endpointOriginal with { Host = "changed.example.invalid" }, true,
                "synthetic-endpoint-secret");
            Check(changedSite is not null && changedSite.Id != endpointOriginal.Id &&
                _activeSite.Id == endpointBefore.Id &&
                _activeSite.Host == endpointBefore.Host && _remote == remoteBefore,
                "manager-changing-saved-host-does-not-relabel-live-connection");
            // Saving the backup undoes the host change. The new profile's vault secret and cached
            // password are then removed, so nothing from this step remains.
            await SaveSettingsAsync(settingsBackup);
            if (endpointSecretBefore is not null)
                await _vault.SetAsync(endpointOriginal.Id, endpointSecretBefore);
            if (changedSite is not null)
            {
                await _vault.DeleteAsync(changedSite.Id);
                _passwords.Remove(EndpointIdentity(changedSite));
            }
            RefreshSites(settingsBackup.LastSiteId);

            // Saving while the Advanced tab is selected must leave it selected. The directory is
            // then cleared and saved again so the draft goes back to its earlier value.
            tabs.SelectedIndex = 1;
            Child<TextBox>("RemoteStartDirectory").Text = "/test";
            await Button("SaveSite");
            Check(tabs.SelectedIndex == 1 &&
                draft.Saved.RemoteDirectory == "/test", "manager-save-keeps-tab");
            Child<TextBox>("RemoteStartDirectory").Text = "";
            await Button("SaveSite");
            tabs.SelectedIndex = 0;

            Child<TextBox>("SiteSearch").Text = "no-matches.invalid";
            Check(list.Items.Count == 0 &&
                Child<TextBox>("ServerHost").Text == site.Host,
                "manager-search-preserves-editor");
            Child<TextBox>("SiteSearch").Text = "";
            Check(list.SelectedItem == draft,
                "manager-clearing-search-restores-selection");
            // Selecting both entries turns off editing actions, so Save and Connect must both be
            // disabled.
            list.SelectedItems.Add(savedEntry);
            Check(Child<Button>("SaveSite").IsEnabled == false &&
                Child<Button>("ConnectSite").IsEnabled == false,
                "manager-multiple-selection-does-not-edit-or-connect");
            list.SelectedItems.Remove(savedEntry);
            await IdleAsync();
            Shot("site-manager.png");
            tabs.SelectedIndex = 1; Shot("site-manager-advanced.png");
            tabs.SelectedIndex = 2; Shot("site-manager-transfer.png");
            tabs.SelectedIndex = 0;
            // At minimum size, the bottom-right corner of Connect, mapped into window coordinates,
            // must not go past the window's width.
            manager.Width = manager.MinWidth;
            manager.Height = manager.MinHeight;
            Shot("site-manager-small.png");
            Check(Child<Button>("ConnectSite").IsVisible &&
                Child<Button>("ConnectSite").TranslatePoint(
                    new Point(Child<Button>("ConnectSite").ActualWidth,
                        Child<Button>("ConnectSite").ActualHeight),
                    manager).X <= manager.ActualWidth,
                "manager-small-window-footer-fits");

            // Deleting a fresh unsaved draft must not remove a saved site, so the count stays at
            // the baseline plus the one site saved earlier.
            await Button("NewSite");
            Descendants(manager).OfType<Button>().Single(button =>
                button.Name == "DeleteSite").RaiseEvent(
                new RoutedEventArgs(ButtonBase.ClickEvent));
            await IdleAsync();
            Check(_settings.Sites.Count == initialCount + 1,
                "manager-delete-draft-preserves-saved-sites");
            list.SelectedItem = savedEntry;
            await IdleAsync();
            // Connecting a saved site closes the manager and exposes a single request whose Id is
            // that site's Id.
            await Button("ConnectSite");
            Check(manager.ConnectRequest?.Id == savedEntry.Saved.Id &&
                !manager.IsVisible, "manager-connect-returns-one-saved-request");
        }
        catch (Exception exception) { failure = exception; manager.ForceCloseForTest(); }
    }
    }
}
