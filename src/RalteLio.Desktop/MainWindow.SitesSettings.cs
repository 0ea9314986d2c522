using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;
using RalteLio.Core;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    internal async Task DeleteSitesAsync(IReadOnlyList<SiteProfile> sites)
    {
        // An empty list returns before anything is saved or logged.
        if (sites.Count == 0) return;
        var siteIds = sites.Select(site => site.Id).ToHashSet();
        var migratedPasswords = new Dictionary<EndpointKey, string>();
        foreach (var site in sites)
        {
            // Queue credentials are collected before the sites vanish. If several deleted sites
            // share an endpoint, the last non-null password wins.
            var password = await PreserveQueueCredentialsAsync(site);
            if (password is not null) migratedPasswords[EndpointIdentity(site)] = password;
        }
        var sanitized = _settings with
        {
            Sites = _settings.Sites.Where(site => !siteIds.Contains(site.Id)).ToArray(),
            StarredSiteIds = _settings.StarredSiteIds.Where(id => !siteIds.Contains(id)).ToArray(),
            LastSiteId = _settings.LastSiteId is { } last && siteIds.Contains(last) ? null : _settings.LastSiteId
        };
        // Settings are saved before any vault entry is deleted. If the save throws, every secret
        // is still in place.
        await SaveSettingsAsync(sanitized);
        foreach (var (endpoint, password) in migratedPasswords) _passwords[endpoint] = password;
        foreach (var site in sites)
        {
            // The sites are already gone at this point, so a failed vault cleanup is only logged.
            try { await _vault.DeleteAsync(site.Id); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log("站点已删除，旧凭据清理未完成。"); }
        }
        // Drops cached passwords whose endpoint no longer belongs to any site, but keeps the ones
        // migrated for queued transfers.
        foreach (var endpoint in _passwords.Keys.Where(endpoint => !migratedPasswords.ContainsKey(endpoint) && !_settings.Sites.Any(site => EndpointIdentity(site) == endpoint)).ToArray()) _passwords.Remove(endpoint);
        RefreshSites(_settings.LastSiteId);
        RefreshRules();
    }

    /// <summary>Saves a site from the connection dialog or the site manager. A changed endpoint gets a new Id (the old
    /// entry and its password go); "remember password" writes or clears the vault. On a failed write the old
    /// settings and secret are restored and null is returned. The live connection keeps its endpoint and takes the saved
    /// name, file mode and rules once no operation runs (ApplySavedSiteToCurrentConnection).</summary>
    internal async Task<SiteProfile?> TrySaveSiteAsync(SiteProfile? previous, SiteProfile edited, bool rememberPassword, string password)
    {
        var profile = SiteIdentity.PrepareForSave(previous, edited);
        // The old Id is replaced only if it is still in the settings. Otherwise the profile is
        // appended as a new site.
        var replaced = previous is not null && _settings.Sites.Any(site => site.Id == previous.Id) ? previous.Id : profile.Id;
        // The secret is read before any vault write, so a failed save can restore it.
        var secretBefore = await SavedPasswordAsync(profile);
        if (replaced != profile.Id) await PreserveQueueCredentialsAsync(previous!);
        try
        {
            // Remembering with an empty password leaves the stored secret untouched. Not
            // remembering deletes it.
            if (rememberPassword && password.Length > 0) await _vault.SetAsync(profile.Id, password);
            else if (!rememberPassword) await _vault.DeleteAsync(profile.Id);
            // Replacing in place keeps the list order. The starred Ids and LastSiteId follow the
            // new Id.
            await SaveSettingsAsync(_settings with
            {
                Sites = _settings.Sites.Any(site => site.Id == replaced)
                    ? _settings.Sites.Select(site => site.Id == replaced ? profile : site).ToArray()
                    : [.. _settings.Sites, profile],
                StarredSiteIds = _settings.StarredSiteIds.Select(id => id == replaced ? profile.Id : id).ToArray(),
                LastSiteId = _settings.LastSiteId == replaced ? profile.Id : _settings.LastSiteId
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            Log("站点保存失败（" + ex.GetType().Name + "），已恢复原设置和密码。");
            // Only the vault write is undone here, and the secret read earlier is put back.
            if (secretBefore is null) await _vault.DeleteAsync(profile.Id);
            else await _vault.SetAsync(profile.Id, secretBefore);
            return null;
        }
        if (replaced != profile.Id)
        {
            // The old Id's secret is removed only after the new settings are committed. A cleanup
            // failure is logged, not thrown.
            try { await _vault.DeleteAsync(replaced); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log("站点已保存，旧凭据清理未完成。"); }
        }
        // A typed password is cached. If it is empty, the previous secret is cached when
        // remembering, and nothing otherwise. Example: "" with remember on and "abc" in the vault
        // caches "abc".
        var kept = password.Length > 0 ? password : rememberPassword ? secretBefore : null;
        if (kept is not null) CachePassword(profile, kept);
        RefreshSites(profile.Id);
        _applySiteAfterTransfer = true;
        // When an operation is running, SetBusy(false) calls ApplySavedSiteToCurrentConnection
        // once that operation ends.
        if (_operation is null) ApplySavedSiteToCurrentConnection();
        return profile;
    }

    private async Task RevealLocalPathAsync(string path, CancellationToken token)
    {
        var target = Path.TrimEndingDirectorySeparator(path);
        // Comparison uses the path plus a separator, so C:\foo does not match C:\foobar. A root
        // such as C:\ already ends in a separator and is used as it stands.
        bool IsOnPath(LocalTreeNode node)
        {
            var directory = Path.TrimEndingDirectorySeparator(node.DirectoryPath);
            if (string.Equals(directory, target, StringComparison.OrdinalIgnoreCase)) return true;
            var prefix = directory.EndsWith(Path.DirectorySeparatorChar) || directory.EndsWith(Path.AltDirectorySeparatorChar) ? directory : directory + Path.DirectorySeparatorChar;
            return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // The flag covers the whole walk. The finally clears it, including on cancellation.
        _syncingTree = true;
        try
        {
            // Of the roots that contain the target, the deepest one (the longest path) is taken.
            var node = LocalDirectoryTree.Items.OfType<LocalTreeNode>()
                .Where(IsOnPath)
                .OrderByDescending(root => root.DirectoryPath.Length)
                .FirstOrDefault();
            if (node is null)
            {
                // No root contains the target, so it becomes a root of its own.
                node = NewLocalNode(path, path);
                LocalDirectoryTree.Items.Add(node);
            }
            while (!string.Equals(Path.TrimEndingDirectorySeparator(node.DirectoryPath), target, StringComparison.OrdinalIgnoreCase))
            {
                await LoadTreeChildrenAsync(node, token);
                // A child whose path equals its parent's is skipped so the walk cannot stall in
                // place.
                var next = node.Items.OfType<LocalTreeNode>().FirstOrDefault(child => child.DirectoryPath != node.DirectoryPath && IsOnPath(child));
                if (next is null)
                {
                    // The cached children may predate the target directory, so they are reloaded
                    // once before giving up.
                    node.ChildrenLoaded = false;
                    await LoadTreeChildrenAsync(node, token);
                    next = node.Items.OfType<LocalTreeNode>().FirstOrDefault(child => child.DirectoryPath != node.DirectoryPath && IsOnPath(child));
                }
                if (next is null)
                {
                    // No child lies on the path, for example behind a link, so the walk stops and
                    // leaves a hint.
                    LocalDirectoryTree.ToolTip = "当前路径含链接或树中不可访问的目录。";
                    return;
                }
                node.IsExpanded = true;
                node = next;
            }
            node.IsSelected = true;
            node.BringIntoView();
            // An already expanded target is reloaded so its children match the disk.
            if (node.IsExpanded)
            {
                node.ChildrenLoaded = false;
                await LoadTreeChildrenAsync(node, token);
            }
            LocalDirectoryTree.ToolTip = node.DirectoryPath;
        }
        finally { _syncingTree = false; }
    }
}
