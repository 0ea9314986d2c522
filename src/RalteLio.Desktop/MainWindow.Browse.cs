using System.IO;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    /// <summary>Rows of a local folder, folders first; links are shown but marked, so rename and delete leave them alone.</summary>
    private static FileRow[] ListLocalRows(string path, CancellationToken token) => new DirectoryInfo(path).EnumerateFileSystemInfos()
        .Select(info =>
        {
            token.ThrowIfCancellationRequested();
            var link = (info.Attributes & FileAttributes.ReparsePoint) != 0;
            long? bytes = info is FileInfo file ? file.Length : null;
            return new FileRow(info.Name, info.FullName, info is DirectoryInfo,
                link ? "链接" : info is DirectoryInfo ? "文件夹" : "文件", bytes is null ? "" : FormatSize(bytes),
                info.LastWriteTime.ToString("yyyy-MM-dd HH:mm")) { Bytes = bytes };
        })
        .OrderByDescending(row => row.IsDirectory).ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ToArray();

    private static FileRow RemoteRow(RemoteEntry entry) => new(entry.Name, entry.FullPath, entry.Kind == RemoteEntryKind.Directory,
        entry.Kind switch { RemoteEntryKind.File => "文件", RemoteEntryKind.Directory => "文件夹", RemoteEntryKind.SymbolicLink => "链接", _ => "其他" },
        entry.Kind == RemoteEntryKind.File ? FormatSize(entry.Size) : "", entry.Modified?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "")
    { Bytes = entry.Kind == RemoteEntryKind.File ? entry.Size : null };

    /// <summary>Shows the current remote listing again (after it was replaced in place).</summary>
    private void ApplyRemote(string path) => SetRemoteRows(path, _remoteListing ?? []);

    private Task NavigateRemoteAsync(string path) => RunOperationAsync("读取远端目录", token => LoadRemoteAsync(path, token));

    /// <summary>Runs work like the non-generic overload and returns its result; default when it was skipped, stopped or failed.</summary>
    private async Task<T?> RunOperationAsync<T>(string description, Func<CancellationToken, Task<T>> work)
    {
        T? result = default;
        await RunOperationAsync(description, async token => { result = await work(token); });
        return result;
    }

    /// <summary>Records an error that escaped an operation and returns the message for the user.</summary>
    private string HandleUnexpected(Exception error)
    {
        AppendDiagnostic("未处理的错误: " + error.GetType().FullName);
        HandleConnectionFailure(error);
        var message = (LoginFailureMessage(error) ?? UiLanguage.Text("操作失败，请刷新后重试。")) + " (" + error.GetType().Name + ")";
        AddLogEntry(message, "错误");
        return message;
    }

    /// <summary>A self-test run that throttles its transfers to watch them: such runs skip the sleep lease, planning hashes and the stop at the first failure.</summary>
    private bool IsDiagnosticSpeedModeEnabled() => _selfTestRunning && _rateLimit > 0;

    private static string SafeErrorName(Exception error) => error.GetType().Name;
}

/// <summary>Local folder listings for the directory tree.</summary>
internal static class LocalDirectoryListing
{
    internal sealed record LocalDirectory(string Name, string FullPath);

    /// <summary>Subfolders of path by name, without links (the tree never follows a reparse point).</summary>
    public static Task<LocalDirectory[]> ListSafeDirectoriesAsync(string path, CancellationToken token) => Task.Run(() =>
        new DirectoryInfo(path).EnumerateDirectories()
            .Where(directory => { token.ThrowIfCancellationRequested(); return (directory.Attributes & FileAttributes.ReparsePoint) == 0; })
            .OrderBy(directory => directory.Name, StringComparer.OrdinalIgnoreCase)
            .Select(directory => new LocalDirectory(directory.Name, directory.FullName)).ToArray(), token);
}
