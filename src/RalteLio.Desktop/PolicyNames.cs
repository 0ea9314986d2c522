/*
 * Turns conflict policies into the Chinese labels shown in the interface, and copies a transfer
 * policy snapshot into a policy layer object.
 */
using RalteLio.Core;

namespace RalteLio.Desktop;

public static class PolicyNames
{
    /// <summary>
    /// Each label is also a key in the UiLanguage table; any value without a case falls back to the
    /// enum member's name.
    /// </summary>
    public static string Label(ConflictPolicy policy) => policy switch
    {
        ConflictPolicy.Ask => "每次询问",
        ConflictPolicy.Overwrite => "覆盖",
        ConflictPolicy.Skip => "跳过同名文件",
        ConflictPolicy.OnlyNewer => "仅源文件较新时覆盖",
        ConflictPolicy.SizeDiffersOrNewer => "大小不同或源文件较新时覆盖",
        ConflictPolicy.SkipSameSizeAndTime => "大小和时间相同时跳过",
        ConflictPolicy.SkipSameHash => "内容哈希相同时跳过",
        _ => policy.ToString()
    };


    /// <summary>
    /// Each exclusion rule is copied with a record with-expression, so the layer holds its own rule
    /// instances rather than the snapshot's.
    /// </summary>
    public static TransferPolicyLayer ToLayer(TransferPolicySnapshot policy) => new()
    {
        Conflict = policy.Conflict,
        UnknownFileAction = policy.UnknownFileAction,
        CaseSensitive = policy.CaseSensitive,
        TimeTolerance = policy.TimeTolerance,
        ReplaceExclusions = true,
        Exclusions = policy.Exclusions.Select(static entry => entry.Rule with { }).ToArray()
    };
}
