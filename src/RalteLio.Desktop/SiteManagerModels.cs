/*
 * Holds the data behind a list of saved sites and unsaved drafts, and decides when an edit counts
 * as a different endpoint. Each entry shows a saved profile's name and host details when it has
 * one, or its draft name otherwise.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

/// <summary>
/// Record struct equality compares every field, so changing any pin, including from null to a
/// value, or a host's letter case makes a different key.
/// </summary>
readonly record struct EndpointKey(Guid Id, RemoteProtocol Protocol, string Host, int Port, string UserName, string? TlsPin, string? SshPin);

static class SiteIdentity
{
    public static EndpointKey Key(SiteProfile site) =>
        new(site.Id, site.Protocol, site.Host, site.Port, site.UserName, site.ExpectedTlsCertificateSha256, site.ExpectedSshHostKeySha256);

    // When saving the editor changes the endpoint, the edited profile is given a new Id.
    public static SiteProfile PrepareForSave(SiteProfile? previous, SiteProfile edited) =>
        previous is not null && Key(previous) != Key(edited) ? edited with { Id = Guid.NewGuid() } : edited;
}

sealed class SiteManagerEntry : INotifyPropertyChanged
{
    bool _isStarred;
    public required Guid Key { get; init; }
    public SiteProfile? Saved { get; set; }
    public string DraftName { get; set; } = "";
    public bool IsStarred
    {
        get => _isStarred;
        // Only Star is announced, because it is the value derived from this flag; setting the same
        // value raises nothing.
        set { if (_isStarred == value) return; _isStarred = value; PropertyChanged?.Invoke(this, new(nameof(Star))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Star => IsStarred ? "★" : "☆";
    public string Display => Saved?.Name ?? DraftName;
    public string Detail => Saved is { } p ? p.Host + ":" + p.ToConnectionOptions("").EffectivePort + " · " + p.UserName : UiLanguage.Text("未保存草稿");
    /// <summary>
    /// Without a saved profile, only the draft name is searched, as a case-insensitive substring.
    /// </summary>
    public bool Matches(string query) => Saved is { } p ? MainWindow.MatchesSite(p, query) : Display.Contains(query, StringComparison.OrdinalIgnoreCase);
}
