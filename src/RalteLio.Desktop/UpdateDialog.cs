/*
 * Builds a WPF update window entirely in code. On load it asks the update service for the latest
 * release and compares that release with the running version. When the release is newer, it shows
 * the notes and enables the action button. The first click downloads the release into a local
 * folder, and later clicks open Explorer on the downloaded file. Both async handlers share the
 * captured release, downloaded path, closed flag and cancellation source. After every await they
 * check the closed flag, because closing the window cancels the work and disposes the service.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RalteLio.Core;

namespace RalteLio.Desktop;

public sealed class UpdateDialog : Window
{
    public UpdateDialog()
    {
        Title = UiLanguage.Text("检查更新"); Width = 480; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        // Drops build metadata after '+': "1.4.0+abc123" becomes "1.4.0", so only the version part
        // is compared and shown.
        var current = typeof(UpdateDialog).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
        var panel = DialogUi.Panel(this);
        panel.Children.Add(new TextBlock { Text = "RalteLio " + current });
        var status = new TextBlock { Text = UiLanguage.Text("正在检查更新…"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        panel.Children.Add(status);
        var notes = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(notes);
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, Visibility = Visibility.Collapsed };
        panel.Children.Add(progress);
        var action = new Button { Content = UiLanguage.Text("下载更新"), IsEnabled = false, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(action);
        var close = new Button { Content = UiLanguage.Text("关闭"), IsCancel = true, Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);

        var cancellation = new CancellationTokenSource();
        var service = new SoftwareUpdate();
        bool closed = false;
        // Cancelling here ends any pending check or download, which then surfaces as
        // OperationCanceledException in the handlers below.
        Closed += (_, _) => { closed = true; cancellation.Cancel(); service.Dispose(); };
        // The Loaded handler sets release, and a successful download sets downloaded; a non-null
        // downloaded switches what the action button does.
        UpdateRelease? release = null; string? downloaded = null;
        Loaded += async (_, _) =>
        {
            try
            {
                release = await service.CheckAsync(cancellation.Token);
                // The window may have closed while the check was awaited, so no controls are
                // touched then.
                if (closed)
                    return;
                // A result of zero or less means the release is not newer, so the action button
                // stays disabled.
                if (SoftwareUpdate.CompareVersions(release.Version, current) <= 0)
                    status.Text = UiLanguage.Text("当前已是最新版本。");
                else
                {
                    status.Text = UiLanguage.Text("发现新版本：") + release.Version;
                    notes.Text = release.Notes;
                    action.IsEnabled = true;
                }
            }
            catch (OperationCanceledException)
            {
                if (!closed)
                    status.Text = UiLanguage.Text("更新检查超时，请稍后重试。");
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException)
            {
                if (!closed)
                    status.Text = UiLanguage.Text("暂时无法获取更新信息，请稍后重试。");
            }
        };
        action.Click += async (_, _) =>
        {
            if (downloaded is not null)
            {
                try
                {
                    // The path is quoted so a folder containing spaces still selects the right
                    // file.
                    System.Diagnostics.Process? process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{downloaded}\"")
                    {
                        UseShellExecute = true,
                    });
                    process?.Dispose();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // If Explorer cannot start, the full path is shown as text instead.
                    status.Text = downloaded;
                }
                return;
            }
            // Release stays null when the check failed or was cancelled, so the click does
            // nothing.
            if (release is null)
                return;
            // Disabling the button prevents a second download from starting while this one runs.
            action.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            status.Text = UiLanguage.Text("正在下载更新…");
            try
            {
                // For example, this resolves to %LOCALAPPDATA%\RalteLio\Updates.
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteLio", "Updates");
                downloaded = await service.DownloadAsync(
                    release,
                    directory,
                    // 进度回调跨线程投递，控件可能已释放
                    new Progress<int>(value => { if (!closed) progress.Value = value; }),
                    cancellation.Token);
                if (closed)
                    return;
                status.Text = UiLanguage.Text("校验通过。请先结束传输并关闭软件，再运行安装包。");
                // Downloaded is now set, so the next click takes the Explorer branch above.
                action.Content = UiLanguage.Text("打开安装包目录");
            }
            catch (OperationCanceledException)
            {
                // 超时或关闭窗口：按钮恢复为「下载更新」，允许重试
                if (!closed)
                    status.Text = UiLanguage.Text("下载已取消或超时，可以重试。");
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
            {
                if (!closed)
                    status.Text = UiLanguage.Text("下载或校验失败，可以重试。");
            }
            finally
            {
                // The button is re-enabled after success, failure or cancel, which allows a retry
                // or opening the folder, but only while the window is open.
                if (!closed)
                    action.IsEnabled = true;
            }
        };
    }
}
