using System.Windows;
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

/// <summary>Quick connect to a new address, or edit a saved site and connect (or only save it when <c>saveOnly</c>).</summary>
internal sealed class ConnectionDialog : Window
{
    private readonly SiteEditor _editor = new(SiteEditorMode.QuickConnect);

    public ConnectionOptions? Options { get; private set; }
    public SiteProfile? Profile { get; private set; }
    public bool SaveSite { get; private set; }
    public bool RememberPassword { get; private set; }

    public ConnectionDialog(SiteProfile? saved, string? savedPassword, string localDirectory, bool saveOnly)
    {
        Title = UiLanguage.Text(saved is null ? "快速连接" : "编辑站点");
        Width = 560;
        Height = 680;
        MinWidth = 480;
        MinHeight = 520;
        var panel = DialogUi.Panel(this);
        _editor.Load(saved, savedPassword, localDirectory, new(null, null));
        if (saveOnly) _editor.ForceSaveSite();
        panel.Children.Add(_editor.Root);
        var confirm = DialogUi.Buttons(panel, this, "取消");
        confirm.Name = "ConfirmConnection";
        confirm.Content = UiLanguage.Text(saveOnly ? "保存" : "连接");
        confirm.Click += async (_, _) =>
        {
            confirm.IsEnabled = false;
            try
            {
                var build = await _editor.TryBuildAsync(!saveOnly);
                if (!build.IsValid) return;
                Options = build.Options;
                Profile = build.Profile;
                SaveSite = _editor.SaveSiteChecked;
                RememberPassword = _editor.RememberPassword;
                DialogResult = true;
            }
            finally { confirm.IsEnabled = true; }
        };
        Loaded += (_, _) => _editor.FocusPrimary();
        Closed += (_, _) => _editor.ClearSecrets();
    }

    public bool RecognizeAddress(string text) => _editor.RecognizeAddress(text);
}
