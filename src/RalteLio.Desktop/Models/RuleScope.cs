/*
 * Names where a transfer rule applies: globally, per site, or per batch.
 */
namespace RalteLio.Desktop;

public enum RuleScope
{
    GlobalUpload,
    GlobalDownload,
    SiteUpload,
    SiteDownload,
    BatchUpload,
    BatchDownload
}
