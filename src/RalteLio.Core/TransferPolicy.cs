/*
 * Value sets for transfer direction, conflict handling, unknown-file handling and policy origin;
 * UploadPlanner accepts only Upload.
 */
namespace RalteLio.Core;
public enum TransferDirection
{
    Upload,
    Download
}
public enum ConflictPolicy
{
    Ask,
    Overwrite,
    Skip,
    OnlyNewer,
    SizeDiffersOrNewer,
    SkipSameSizeAndTime,
    SkipSameHash
}
public enum UnknownFileAction
{
    Ask,
    Overwrite,
    Skip
}
public enum PolicySource
{
    Global,
    Site,
    Batch
}
