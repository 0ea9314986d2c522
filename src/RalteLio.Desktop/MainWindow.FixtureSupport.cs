/*
 * Helpers on the main window that queue a download batch, edit per-site transfer rules and file
 * mode, and drive the site manager window from code. The instance methods share _settings,
 * _activeSite, _remote and _journal: each one persists changes first, then refreshes the site,
 * rule and queue views. The static helpers locate named controls through a caller-supplied
 * descendants function, click buttons and poll until the manager is idle, and render a window to a
 * PNG file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    private async Task<Guid> QueueDownloadBatchAsync(SiteProfile endpoint, string[] names)
    {
        // Each name is matched to a listing entry by joining RemoteDirectory without trailing
        // slashes, a "/" and the name, e.g. "/pub/" and "a.txt" give "/pub/a.txt". A name with no
        // match passes null to DownloadSelection. The download policy is captured now, so later
        // rule edits do not change this batch.
        var batch = new QueueBatch(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            endpoint,
            PolicyNames.ToLayer(Policy(TransferDirection.Download, true)),
            names.Select(name => DownloadSelection(endpoint, name, _remoteListing.FirstOrDefault(entry => entry.FullPath == endpoint.RemoteDirectory.TrimEnd('/') + "/" + name))).ToArray());
        // The batch is stored in the journal before _batchDownload is cleared and the views
        // refresh.
        await _journal.AddAsync(batch);
        _batchDownload = null;
        RefreshQueue();
        RefreshRules();
        BottomTabs.SelectedIndex = 1;
        return batch.Id;
    }

    private async Task EditSiteRulesAsync(SiteProfile selected, TransferDirection direction, Window owner)
    {
        // Works from the saved copy; a site that is not among the saved sites is left alone.
        var site = _settings.Sites.SingleOrDefault(saved => saved.Id == selected.Id);
        if (site is null)
            return;
        var upload = direction == TransferDirection.Upload;
        var scope = upload ? RuleScope.SiteUpload : RuleScope.SiteDownload;
        // The snapshot layers the global rules with this site's rules for the chosen direction,
        // with no further layer.
        var snapshot = TransferPolicySnapshot.Create(
            direction,
            upload ? _settings.GlobalUploadRules : _settings.GlobalDownloadRules,
            upload ? site.UploadRules : site.DownloadRules,
            null);
        var dialog = new RulesDialog(new Dictionary<RuleScope, TransferPolicySnapshot> { [scope] = snapshot })
        {
            Owner = owner,
            Title = site.Name + " · " + UiLanguage.Text(upload ? "上传规则" : "下载规则")
        };
        // Cancelling the dialog leaves the settings and the active site unchanged.
        if (dialog.ShowDialog() != true)
            return;
        var updated = upload ? site with { UploadRules = dialog.Layer } : site with { DownloadRules = dialog.Layer };
        // Only the entry with the matching Id is replaced, so the order of the site list is kept.
        await SaveSettingsAsync(_settings with { Sites = _settings.Sites.Select(saved => saved.Id == site.Id ? updated : saved).ToArray() });
        // The active site is held as its own record, so it needs the same change for new tasks to
        // use the edited rules.
        if (_activeSite is { } active && active.Id == site.Id)
            _activeSite = upload ? active with { UploadRules = dialog.Layer } : active with { DownloadRules = dialog.Layer };
        RefreshSites(_settings.LastSiteId);
        ClearPreview();
        RefreshRules();
        Log("站点规则已保存，仅影响该站点的新任务；已入队任务保持原规则。");
    }

    private async Task SaveSiteFileModeAsync(SiteProfile site, FileTransferMode mode)
    {
        var updated = site with { FileMode = mode };
        // A site that is not saved skips persistence, but it can still update a live connection
        // below.
        if (_settings.Sites.Any(saved => saved.Id == site.Id))
        {
            await SaveSettingsAsync(_settings with { Sites = _settings.Sites.Select(saved => saved.Id == site.Id ? saved with { FileMode = updated.FileMode } : saved).ToArray() });
            RefreshSites(site.Id);
        }
        // The mode reaches the connection only when this site is active and connected.
        if (_activeSite?.Id == site.Id && _remote is not null)
        {
            _remote.SetFileTransferMode(updated.FileMode);
            _activeSite = updated;
        }
        ClearPreview();
        Log("传输模式已保存，仅影响新任务。");
    }

    private static T FindNamedElement<T>(Func<DependencyObject, IEnumerable<DependencyObject>> descendants, DependencyObject root, string name)
        where T : FrameworkElement
        => descendants(root).OfType<T>().Single(control => control.Name == name);

    private static Guid[] GetSiteOrder(Func<DependencyObject, IEnumerable<DependencyObject>> descendants, SiteManagerWindow manager)
        => FindNamedElement<ListBox>(descendants, manager, "SiteList").Items.Cast<SiteManagerEntry>().Select(entry => entry.Saved!.Id).ToArray();

    private static async Task WaitForSiteManagerIdleAsync(SiteManagerWindow manager)
    {
        // Polls every 25 ms for up to 8 seconds. The first check comes after one delay.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        do
        {
            await Task.Delay(25);
            if (!manager.IsBusy)
            {
                manager.UpdateLayout();
                return;
            }
        } while (DateTime.UtcNow < deadline);
        throw new TimeoutException("Site order operation did not complete.");
    }

    private static async Task ClickSiteManagerButtonAsync(Func<DependencyObject, IEnumerable<DependencyObject>> descendants, SiteManagerWindow manager, string name)
    {
        // The Click event is raised directly on the button, with no mouse input.
        FindNamedElement<Button>(descendants, manager, name).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await WaitForSiteManagerIdleAsync(manager);
    }

    private static void SaveWindowScreenshot(Window window, string directory, string name)
    {
        // The size is rounded up to whole pixels at 96 DPI, so one device-independent unit maps to
        // one pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth), (int)Math.Ceiling(window.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any existing file with the same name.
        using var stream = File.Create(Path.Combine(directory, name));
        encoder.Save(stream);
    }
}
