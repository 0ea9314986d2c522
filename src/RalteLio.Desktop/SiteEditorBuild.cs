/*
 * Pairs connection options with a site profile in one record.
 */
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

internal sealed record SiteEditorBuild(ConnectionOptions Options, SiteProfile Profile)
{
    /// <summary>
    /// True only when both parts are non-null; their contents are not checked.
    /// </summary>
    public bool IsValid => Options is not null && Profile is not null;
}
