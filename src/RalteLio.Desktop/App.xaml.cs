using System.Windows;

namespace RalteLio.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Arguments must match a pattern exactly; anything else, including extra arguments, starts
    /// normally. Stage "1" passes true.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        switch (e.Args)
        {
            case ["--verify-login", var directory]:
                Shutdown(await RalteLio.Desktop.MainWindow.VerifySavedLoginAsync(directory));
                break;
            case ["--recovery-test", var directory, var state, var protocol, var stage] when stage is "1" or "2":
                await StartAsync(directory, window => window.RunRecoveryAcceptanceStageAsync(directory, state, protocol, stage == "1"));
                break;
            case ["--self-test", var directory, var state, var protocol]:
                await StartAsync(directory, window => window.RunSelfTestAsync(directory, state, protocol));
                break;
            default:
                await StartAsync(null);
                break;
        }
    }

    /// <summary>Opens the main window on the given state folder (null: the per-user default) and reports a failed start.
    /// A test run then ends the process with its exit code.</summary>
    private async Task StartAsync(string? stateDirectory, Func<MainWindow, Task<int>>? run = null)
    {
        // Failures in construction, initialization or a test run all show the error and exit with
        // code 1.
        try
        {
            var window = new MainWindow(stateDirectory);
            MainWindow = window;
            window.Show();
            await window.InitializeAsync();
            if (run is not null) Shutdown(await run(window));
        }
        catch (Exception error)
        {
            UserMessages.ShowError(UiLanguage.Text("RalteLio 无法启动；设置和队列文件保持原样。") +
                Environment.NewLine + error.GetType().Name + ": " + error.Message);
            Shutdown(1);
        }
    }
}
