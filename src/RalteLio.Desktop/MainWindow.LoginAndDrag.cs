/*
 * Tracks which password each endpoint may reuse, connects with it, and runs a separate saved-login
 * self-check that reports an exit code. It also deletes remote items, saves selected remote names
 * as a download batch, and wires drag and drop between the local and remote file grids. The
 * `_passwords` cache and `_rejectedPasswords` work together: a password the server refused is
 * dropped from the cache and blocked until a connect succeeds. Dragging has three steps: a mouse
 * press records the source grid, the start point and the row; a move beyond the system drag
 * distance builds a `FileDrag` payload under a private data format; then drag-over and drop check
 * that payload, or an external file list, before handing off to the drop methods.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FluentFTP.Exceptions;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Holds the last password the server refused for each endpoint. Only that exact string is
    /// blocked, so a changed password can be tried at once.
    /// </summary>
    private readonly Dictionary<EndpointKey, string> _rejectedPasswords = [];
    /// <summary>
    /// Private clipboard format, so a drag between the app's own grids can be told apart from a
    /// Windows file drop.
    /// </summary>
    private const string TransferDragFormat = "RalteLio.InternalTransfer.v1";
    /// <summary>
    /// Identity object stored in every `FileDrag` this window creates.
    /// </summary>
    private readonly object _dragOwner = new();
    /// <summary>
    /// Press position, source grid and pressed row are set on mouse down and read by the mouse-move
    /// handler. They are cleared as soon as a drag starts.
    /// </summary>
    private Point _dragStart;
    private DataGrid? _dragSource;
    private FileRow? _dragRow;
    private Control? _dropHighlight;
    private BookmarkDocument? _bookmarks;
    private Task? _fileMenuAction;
    private double _savedQueueFraction;
    private bool _layoutWritable;
    private readonly List<string> _localHistory = [];
    private readonly Dictionary<EndpointKey, List<string>> _remoteHistory = [];
    private bool _navigationLocal;
    private TransferControl? _transferControl;
    private long _rateLimit;
    private TransferDirection? _progressDirection;
    private TransferPhase? _progressPhase;
    private string? _progressFile;
    private DateTime _progressStarted;
    private Guid? _progressItemId;
    private TransferProgress _progressBaseline;
    private TransferProgress _visibleProgress;
    private long? _progressExpectedBytes;
    private Task? _queueMenuAction;
    private HashSet<Guid>? _queueExecutionSelection;
    private Task? _queuePriorityWrite;
    private bool _queuePriorityBusy;
    private QueueProgressTracker _queueProgress;
    private Stopwatch? _queueProgressClock;
    private int _queueTableRefreshCount;
    private int _queueCheckpointCount;
    private EndpointKey? _queueEndpoint;
    private SiteManagerWindow? _siteManager;
    private bool _applySiteAfterTransfer;
    private Dictionary<EndpointKey, string>? _queueRunPasswords;
    private bool _connectionNeedsReconnect;
    private readonly StateStore _store;
    private readonly CredentialVault _vault;
    private readonly QueueJournal _journal;
    private AppSettings _settings;
    private SiteProfile? _activeSite;
    private SiteProfile? _previewSite;
    private TransferPolicyLayer? _batchUpload;
    private TransferPolicyLayer? _batchDownload;
    private TransferPolicySnapshot? _previewPolicy;
    private TransferPreview? _preview;
    private readonly Dictionary<EndpointKey, string> _passwords = [];
    private TransferList _transferList;
    private TabItem? _transferPanelOwner;
    private readonly Dictionary<TransferList, Guid[]> _transferSelections = [];
    private bool _syncingTree;
    private readonly List<LogLine> _logEntries = [];
    private string _localPath;
    private string _remotePath;
    private IRemoteFileSystem? _remote;
    private CancellationTokenSource? _operation;
    private TaskCompletionSource? _operationCompleted;
    private bool _closing;
    private bool _cleanupComplete;
    private IReadOnlyList<RemoteEntry>? _remoteListing;

    /// <summary>
    /// An empty password is never reusable. Otherwise it is rejected only if it equals the last
    /// refused one. For example, after "abc" is refused, "abc" returns false and "abd" returns
    /// true.
    /// </summary>
    private bool CanReusePassword(SiteProfile endpoint, string password) =>
        !string.IsNullOrEmpty(password)
        && (!_rejectedPasswords.TryGetValue(EndpointIdentity(endpoint), out var rejected) || password != rejected);

    /// <summary>
    /// The in-memory cache is checked first. The stored password is read only for endpoints that
    /// match a saved site, and a reusable stored password is cached for the next call. Null means
    /// the caller has no password to use.
    /// </summary>
    private async Task<string?> ReusablePasswordAsync(SiteProfile endpoint, CancellationToken token)
    {
        var key = EndpointIdentity(endpoint);
        if (_passwords.TryGetValue(key, out var password) && CanReusePassword(endpoint, password)) return password;
        if (!_settings.Sites.Any(site => EndpointIdentity(site) == key)) return null;
        // Cancellation is checked on both sides of the vault read, so a cancelled caller never
        // gets a password or fills the cache.
        token.ThrowIfCancellationRequested();
        password = await SavedPasswordAsync(endpoint);
        token.ThrowIfCancellationRequested();
        if (!CanReusePassword(endpoint, password)) return null;
        _passwords[key] = password;
        return password;
    }

    /// <summary>
    /// An empty password fails before any network call. A refused login records the password as
    /// rejected and evicts it from the cache before rethrowing. A successful connect lifts any
    /// earlier rejection for this endpoint.
    /// </summary>
    private async Task ConnectWithCredentialsAsync(IRemoteFileSystem remote, SiteProfile endpoint, string password, CancellationToken token)
    {
        if (password.Length == 0) throw new MissingConnectionPasswordException();
        try
        {
            await remote.ConnectAsync(token);
        }
        catch (Exception error) when (IsLoginRejected(error) && !token.IsCancellationRequested)
        {
            var key = EndpointIdentity(endpoint);
            _rejectedPasswords[key] = password;
            _passwords.Remove(key);
            throw;
        }
        _rejectedPasswords.Remove(EndpointIdentity(endpoint));
    }

    private static bool IsLoginRejected(Exception error) => LoginFailureMessage(error) is not null;

    /// <summary>
    /// Walks the whole InnerException chain, so an authentication error wrapped by another
    /// exception still counts. An FTP refusal with completion code 530 gets a message naming that
    /// code. An SSH refusal gets the general message. Null means the error was not a login refusal.
    /// </summary>
    private static string? LoginFailureMessage(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is FtpAuthenticationException authentication)
                return UiLanguage.Text(authentication.CompletionCode == "530"
                    ? "登录失败（530）：服务器拒绝了账号或密码。请在站点管理中核对用户名、密码及账号状态。"
                    : "登录失败：服务器拒绝了账号或密码。请在站点管理中核对用户名、密码及账号状态。");
            if (current is Renci.SshNet.Common.SshAuthenticationException)
                return UiLanguage.Text("登录失败：服务器拒绝了账号或密码。请在站点管理中核对用户名、密码及账号状态。");
        }
        return null;
    }

    internal static async Task<int> VerifySavedLoginAsync(string directory)
    {
        string root = Path.GetFullPath(directory);
        // The temp path is normalized to exactly one trailing separator. That way "C:\Temp2\x"
        // fails the prefix check against "C:\Temp\".
        string temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath())) + Path.DirectorySeparatorChar;
        if (!root.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(root).StartsWith("RalteLioAuth-", StringComparison.Ordinal)) return 2;
        bool success = false;
        try
        {
            // One 30-second deadline covers loading settings, reading the vault, connecting and
            // listing.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var store = new StateStore(root);
            var settings = await store.LoadAsync<AppSettings>("settings", deadline.Token);
            // `Single` throws unless exactly one site is saved. The catch below turns that into
            // exit code 1.
            var site = settings.Sites.Single();
            if (site.Host != "127.0.0.1") return 2;
            using var vault = new CredentialVault(root);
            var password = await vault.GetAsync(site.Id, deadline.Token);
            if (string.IsNullOrEmpty(password)) return 3;
            await using var remote = RemoteFileSystemFactory.Create(site.ToConnectionOptions(password));
            await remote.ConnectAsync(deadline.Token);
            // Listing the working directory shows the session works after login, not just that the
            // handshake passed.
            await remote.ListAsync(await remote.GetWorkingDirectoryAsync(deadline.Token), deadline.Token);
            success = true;
        }
        catch (Exception) { }
        await File.WriteAllTextAsync(Path.Combine(root, "login-check.json"),
            System.Text.Json.JsonSerializer.Serialize(new { success, pid = Environment.ProcessId }));
        return success ? 0 : 1;
    }

    /// <summary>
    /// The remote session and the current remote path are captured before the dialog opens. The
    /// deletion and the refresh then target what was shown, even if the user navigates meanwhile.
    /// Duplicate paths are removed with ordinal comparison, and items are deleted one at a time.
    /// </summary>
    private async Task DeleteRemoteFilesAsync(FileRow[] selected)
    {
        // If any selected row's `Kind` is something other than the file or folder kind, the whole
        // deletion is skipped.
        if (_remote is null || selected.Length == 0 || selected.Any(row => row.Kind is not ("文件" or "文件夹"))) return;
        var session = _remote;
        string root = _remotePath;
        string[] paths = selected.Select(row => row.FullPath).Distinct(StringComparer.Ordinal).ToArray();
        if (new RemoteDeleteDialog(_activeSite?.Host ?? "", paths) { Owner = this, Icon = Icon }.ShowDialog() != true) return;
        await RunOperationAsync("删除远端文件", async token =>
        {
            await Dispatcher.InvokeAsync(() => LocalSummary.Text = UiLanguage.Text("正在删除远端项目…"));
            foreach (string path in paths)
                await session.DeleteAsync(path, token);
            // The cached listing is emptied before relisting. If `ListAsync` throws, no stale
            // entries for deleted items remain.
            await Dispatcher.InvokeAsync(() => _remoteListing = Array.Empty<RemoteEntry>());
            var listing = await session.ListAsync(root, token);
            await Dispatcher.InvokeAsync(() =>
            {
                _remoteListing = listing;
                ApplyRemote(root);
                LocalSummary.Text = UiLanguage.Text($"已删除 {paths.Length} 个远端项目");
            });
        });
    }

    /// <summary>
    /// Nothing happens while another operation runs, when disconnected, with no names, or while
    /// closing. The endpoint copy fixes the local directory (the override or the current one), the
    /// remote directory and the current download policy. `batch` stays null unless the journal save
    /// completed.
    /// </summary>
    private async Task QueueDownloadSelectionAsync(string[] names, string? localDirectory = null, bool startImmediately = true)
    {
        if (_operation is not null || _remote is null || _activeSite is null || names.Length == 0 ||
            _closing) return;
        var endpoint = _activeSite with { LocalDirectory = localDirectory ?? _localPath, RemoteDirectory = _remotePath, DownloadRules = PolicyNames.ToLayer(Policy(TransferDirection.Download)) };
        QueueBatch? batch = null;
        await RunOperationAsync("保存传输队列",
            async token => batch = await _journal.SaveAsync(endpoint, names.Select(name => DownloadSelection(
                endpoint, name,
                _remoteListing?.FirstOrDefault(row => row.Name == name))).ToArray(), token));
        // Once saved, the batch-level download override is discarded. The rules view is refreshed
        // before the queue starts on just this batch.
        if (batch is not null) { _batchDownload = null; RefreshRules(); }
        if (batch is not null && !_closing && startImmediately) await RunQueueAsync(null, batch.Id);
    }

    private static QueueEntry DownloadSelection(SiteProfile endpoint, string path, RemoteEntry? observation = null)
        => QueueJournal.DownloadSelection(endpoint, path, observation);

    private void InitializeFileDragDrop()
    {
        foreach (var grid in new[] { LocalFiles, RemoteFiles })
        {
            grid.AllowDrop = true;
            // Pressing an already-selected row within a multi-row selection, with no modifier
            // keys, is marked handled. This keeps the grid from collapsing the selection, so the
            // drag carries every selected row.
            grid.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _dragSource = grid;
                _dragStart = e.GetPosition(grid);
                _dragRow = (ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) as DataGridRow)?.Item as FileRow;
                if (_dragRow is not null && grid.SelectedItems.Contains(_dragRow) && grid.SelectedItems.Count > 1
                    && Keyboard.Modifiers == ModifierKeys.None)
                    e.Handled = true;
            };
            // A drag starts only from the grid that received the press, while the button is held,
            // no operation runs and a session exists.
            grid.PreviewMouseMove += (_, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed || _dragSource != grid || _dragRow is null ||
                    _operation is not null || _remote is null) return;
                var point = e.GetPosition(grid);
                // A drag begins once movement reaches the system minimum on either axis.
                if (Math.Abs(point.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(point.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // Dragging an unselected row first makes it the only selection, so the payload
                // matches what the user grabbed.
                if (!grid.SelectedItems.Contains(_dragRow))
                {
                    grid.UnselectAll();
                    grid.SelectedItem = _dragRow;
                }
                var payload = CreateFileDrag(grid);
                // Press state is cleared before `DoDragDrop` runs, so further move events cannot
                // start a second drag.
                _dragRow = null;
                _dragSource = null;
                if (payload is null) return;
                var data = new DataObject();
                data.SetData(TransferDragFormat, payload);
                try { DragDrop.DoDragDrop(grid, data, DragDropEffects.Copy); }
                finally { ClearDropHighlight(); StatusLabel.Text = _operation is null ? "就绪" : "正在生成传输预览…"; }
            };
            grid.PreviewDragOver += (_, e) =>
            {
                var payload = ReadFileDrag(e.Data);
                // Copy is offered for either a valid internal payload or an external file list.
                // Dropping on `RemoteFiles` means upload, and dropping on `LocalFiles` means
                // download.
                e.Effects = CanDropFiles(grid, payload) || CanDropExternal(grid, e.Data)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
                ClearDropHighlight();
                if (e.Effects == DragDropEffects.Copy)
                {
                    var folder = DropFolder(grid, e.OriginalSource as DependencyObject);
                    ShowDropHighlight(grid, e.OriginalSource as DependencyObject);
                    StatusLabel.Text = "释放以开始" + (grid == RemoteFiles ? "上传" : "下载") + " → " +
                        (folder ?? (grid == RemoteFiles ? _remotePath : _localPath));
                }
            };
            grid.PreviewDragLeave += (_, _) => ClearDropHighlight();
            grid.PreviewDrop += async (_, e) =>
            {
                ClearDropHighlight();
                e.Handled = true;
                e.Effects = DragDropEffects.None;
                var payload = ReadFileDrag(e.Data);
                // External files are checked first, so a Windows file drop goes to
                // `DropExternalAsync` with the folder under the pointer.
                if (CanDropExternal(grid, e.Data))
                {
                    e.Effects = DragDropEffects.Copy;
                    await DropExternalAsync((string[])e.Data.GetData(DataFormats.FileDrop),
                        DropFolder(grid, e.OriginalSource as DependencyObject));
                    return;
                }
                if (!CanDropFiles(grid, payload)) return;
                e.Effects = DragDropEffects.Copy;
                await DropFilesAsync(grid, payload, DropFolder(grid, e.OriginalSource as DependencyObject));
            };
        }
    }

    /// <summary>
    /// Returns null without a session or selection. Otherwise it snapshots both current paths, the
    /// session, whether the source is the local grid, and the names of the selected rows.
    /// </summary>
    private FileDrag? CreateFileDrag(DataGrid grid)
    {
        if (_remote is null || grid.SelectedItems.Count == 0)
            return null;
        return new FileDrag(_dragOwner, grid == LocalFiles, _localPath, _remotePath, _remote,
            grid.SelectedItems.Cast<FileRow>().Select(row => row.Name).ToArray());
    }
}
