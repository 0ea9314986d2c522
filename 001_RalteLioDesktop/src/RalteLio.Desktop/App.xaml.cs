using System.Windows;

namespace RalteLio.Desktop;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        await StartAsync(null);
    }

    /// <summary>Opens the main window on the given state folder (null: the per-user default) and reports a failed start.</summary>
    private async Task StartAsync(string? stateDirectory)
    {
        try
        {
            var window = new MainWindow(stateDirectory);
            MainWindow = window;
            window.Show();
            await window.InitializeAsync();
        }
        catch (Exception error)
        {
            UserMessages.ShowError(UiLanguage.Text("RalteLio 无法启动；设置和队列文件保持原样。") +
                Environment.NewLine + error.GetType().Name + ": " + error.Message);
            Shutdown(1);
        }
    }
}
