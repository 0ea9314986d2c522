/*
 * Builds a tabbed WPF editor for one remote site's connection settings and turns its fields into
 * ConnectionOptions plus a SiteProfile. It runs in a site-manager mode or a quick-connect mode.
 * The constructor builds the general, advanced and transfer tabs, then wires change tracking, then
 * applies the protocol defaults. Load fills every control with _loading set so that no write
 * counts as an edit, then snapshots CurrentValues into _baseline; later edits go through
 * MarkDirty, which compares against that snapshot and raises Changed. TryBuildAsync validates the
 * fields and the password before producing results, and the host field is tied to the password and
 * fingerprint so that moving to another host drops the old secrets.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Desktop;

/// <summary>
/// IsDirty compares against the baseline captured by Load, SetRemembered or SetName; before any of
/// them runs the baseline is empty, so any edit counts as dirty.
/// </summary>
internal sealed class SiteEditor
{
    private readonly TextBox _name, _host, _port, _user, _local, _remote, _pin, _import;
    private readonly PasswordBox _password;
    private readonly TextBox _visiblePassword;
    private readonly Button _togglePassword;
    private readonly TextBlock _passwordError;
    private readonly ComboBox _protocol, _fileMode, _ftpMode;
    private readonly CheckBox _remember, _save;
    private readonly StackPanel _savedFields;
    private readonly TextBlock _hint, _addressHint;
    private readonly Expander _importExpander;
    private readonly TabControl _tabs;
    private readonly TextBlock _uploadRuleStatus;
    private readonly TextBlock _downloadRuleStatus;
    private readonly Button _uploadRestore;
    private readonly Button _downloadRestore;
    /// <summary>
    /// Maps each field created through ValidatedField to its error line and its border brush at
    /// registration. ShowFieldError indexes this map directly, so it works only for registered
    /// fields: name, host, port, user, local, remote and fingerprint.
    /// </summary>
    private readonly Dictionary<TextBox, (TextBlock Text, Brush Border)> _fieldErrors = new();
    private readonly SiteEditorMode _mode;
    /// <summary>
    /// Global rule layers passed to Load; EditRules reads them so the rules dialog can show what
    /// the site inherits.
    /// </summary>
    private SiteEditorRules? _rulesContext;
    private SiteProfile? _loadedProfile;
    /// <summary>
    /// True when Load received a non-empty stored password; lets ValidateConnectionPassword accept
    /// an empty box for an unchanged saved site.
    /// </summary>
    private bool _loadedHasPassword;
    /// <summary>
    /// Per-site rule overrides under edit, where null means the site inherits the global rules;
    /// they are copied from the loaded profile and written back only in site-manager mode.
    /// </summary>
    private TransferPolicyLayer? _draftUpload, _draftDownload;
    /// <summary>
    /// _loading suppresses dirty tracking and PasswordModified during programmatic fills;
    /// _portEdited records a port the user typed, so protocol switches stop replacing it;
    /// _settingDefaultPort marks UpdateProtocol's own port writes so they do not set _portEdited.
    /// </summary>
    private bool _loading, _dirty, _portEdited, _settingDefaultPort;
    /// <summary>
    /// Host that the current password and fingerprint belong to. When the host text stops matching
    /// it (trimmed, case-insensitive) both are cleared; null means no secrets are tied to a host.
    /// </summary>
    private string? _credentialHost;
    /// <summary>
    /// Snapshot of CurrentValues; the editor is dirty when the present values differ from it
    /// element by element.
    /// </summary>
    private string[] _baseline = [];
    /// <summary>
    /// Field that last failed validation, kept so RestoreValidationFocus can return to it.
    /// </summary>
    private TextBox? _invalidField;

    public event EventHandler? Changed;
    public FrameworkElement Root => _tabs;
    public bool IsDirty => _dirty;
    public bool PasswordModified { get; private set; }
    public string PasswordText => _password.Password;
    /// <summary>
    /// Site-manager mode always saves; quick-connect mode saves only when the box is checked.
    /// </summary>
    public bool SaveSiteChecked => _mode == SiteEditorMode.SiteManager || _save.IsChecked == true;
    /// <summary>
    /// Remembering needs saving as well, so in quick-connect mode an unchecked save box makes this
    /// false even when the remember box is checked.
    /// </summary>
    public bool RememberPassword => _remember.IsChecked == true && (_mode == SiteEditorMode.SiteManager || _save.IsChecked == true);

    /// <summary>
    /// Creates every control first, because the Build methods place existing fields rather than
    /// make them. WireSharedBehavior runs after building, and UpdateProtocol runs last so the port,
    /// hint and enabled states match the first protocol entry.
    /// </summary>
    public SiteEditor(SiteEditorMode mode)
    {
        _name = new TextBox { Name = "SiteName" };
        // Item order must match RemoteProtocol's underlying values, because SelectedIndex is cast
        // to and compared with that enum throughout.
        _protocol = new ComboBox { ItemsSource = new[] { "FTP", "FTPS（显式 TLS）", "FTPS（隐式 TLS）", "SFTP（SSH）" }, SelectedIndex = 0 };
        _host = new TextBox { Name = "ServerHost" };
        _port = new TextBox { Name = "ServerPort", MaxLength = 5 };
        _user = new TextBox { Name = "ServerUserName" };
        _password = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        // Plain-text twin of the password box, shown only while the password is revealed; it is
        // kept empty while hidden.
        _visiblePassword = new TextBox { Name = "VisiblePassword", Visibility = Visibility.Collapsed };
        _togglePassword = new Button { Name = "TogglePassword", Margin = new Thickness(6, 0, 0, 0) };
        _passwordError = new TextBlock { Name = "SitePasswordError", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        _import = new TextBox { Name = "ConnectionImport", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _local = new TextBox { Name = "LocalStartDirectory" };
        _remote = new TextBox { Name = "RemoteStartDirectory" };
        _pin = new TextBox { Name = "ServerFingerprint" };
        // As with the protocol list, item order must line up with FileTransferMode values, and the
        // next list with FtpConnectionMode values.
        _fileMode = new ComboBox { Name = "FileTransferMode", ItemsSource = new[] { "二进制", "自动", "ASCII" }.Select(UiLanguage.Text).ToArray(), SelectedIndex = 0 };
        _ftpMode = new ComboBox { Name = "FtpConnectionMode", ItemsSource = new[] { "被动（PASV，默认）", "主动（PORT）", "扩展被动（EPSV）" }.Select(UiLanguage.Text).ToArray(), SelectedIndex = 0 };
        _remember = new CheckBox { Content = "记住密码", ToolTip = "记住密码（仅当前 Windows 用户可解密）", Margin = new Thickness(0, 10, 0, 4) };
        _save = new CheckBox { Content = "保存为站点", Margin = new Thickness(0, 12, 0, 4) };
        _savedFields = new StackPanel { Name = "SavedSiteFields", Visibility = Visibility.Collapsed };
        _hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 7, 0, 0) };
        _addressHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        _importExpander = new Expander { Header = "智能识别（粘贴多行 FTP 资料）" };
        _tabs = new TabControl { Name = "ConnectionTabs" };
        _uploadRuleStatus = new TextBlock();
        _downloadRuleStatus = new TextBlock();
        _uploadRestore = new Button { Content = "恢复继承" };
        _downloadRestore = new Button { Content = "恢复继承" };
        _mode = mode;
        _host.ToolTip = "域名或 IP；整段资料请粘贴到上方智能识别区";

        BuildGeneralTab();
        BuildAdvancedTab();
        BuildTransferTab();
        WireSharedBehavior();
        UpdateProtocol();
    }

    /// <summary>
    /// Wraps a text box with a label and a collapsed error line and registers it in _fieldErrors.
    /// An optional trailing button is docked to the right of the field, as the browse button is for
    /// the local folder.
    /// </summary>
    private StackPanel ValidatedField(string label, TextBox field, Thickness margin, Button? trailing = null)
    {
        var error = new TextBlock { Name = field.Name + "Error", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        _fieldErrors[field] = (error, field.BorderBrush);
        // Any typing removes that field's error at once, so a stale message never sits next to
        // corrected text.
        field.TextChanged += (_, _) => ClearFieldError(field);
        var panel = new StackPanel { Margin = margin };
        panel.Children.Add(new TextBlock { Text = UiLanguage.Text(label), Margin = new Thickness(0, 9, 0, 5) });
        field.MinHeight = 29;
        if (trailing == null)
            panel.Children.Add(field);
        else
        {
            var row = new DockPanel();
            trailing.Margin = new Thickness(6, 0, 0, 0);
            trailing.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(trailing, Dock.Right);
            row.Children.Add(trailing);
            // The field is added last so that, as the DockPanel's last child, it fills the width
            // left beside the button.
            row.Children.Add(field);
            panel.Children.Add(row);
        }
        panel.Children.Add(error);
        return panel;
    }
    private void BuildGeneralTab()
    {
        var content = new StackPanel { Margin = new Thickness(16, 10, 16, 16) };
        // In site-manager mode the name and remember box are always shown; in quick-connect mode
        // they sit in _savedFields, which stays collapsed until the save box is checked.
        if (_mode == SiteEditorMode.SiteManager)
        {
            content.Children.Add(ValidatedField("站点名称", _name, new Thickness(0)));
            content.Children.Add(BuildImportSection());
            content.Children.Add(BuildProtocolRow());
            content.Children.Add(BuildAddressRow());
            content.Children.Add(ValidatedField("用户名", _user, new Thickness(0)));
            content.Children.Add(BuildPasswordRow());
            content.Children.Add(_remember);
            DialogUi.Hint(content, "密码仅保存在当前 Windows 账户下。");
        }
        else
        {
            content.Children.Add(BuildImportSection());
            content.Children.Add(BuildProtocolRow());
            content.Children.Add(BuildAddressRow());
            content.Children.Add(ValidatedField("用户名", _user, new Thickness(0)));
            content.Children.Add(BuildPasswordRow());
            content.Children.Add(_save);
            _savedFields.Children.Add(ValidatedField("站点名称", _name, new Thickness(0)));
            _savedFields.Children.Add(_remember);
            DialogUi.Hint(_savedFields, "密码仅保存在当前 Windows 账户下。");
            _savedFields.ToolTip = UiLanguage.Text("站点和规则保存在 Windows 用户目录。保存站点时，取消“记住密码”会移除该站点已保存的密码。");
            content.Children.Add(_savedFields);
            // Checking save reveals the name and remember fields and seeds a blank name from the
            // host. Unchecking also clears and disables remember, so RememberPassword cannot stay
            // true without saving.
            _save.Checked += (_, _) => { _remember.IsEnabled = true; _savedFields.Visibility = Visibility.Visible; if (string.IsNullOrWhiteSpace(_name.Text)) _name.Text = _host.Text.Trim(); MarkDirty(); };
            _save.Unchecked += (_, _) => { _remember.IsChecked = false; _remember.IsEnabled = false; _savedFields.Visibility = Visibility.Collapsed; MarkDirty(); };
        }
        _tabs.Items.Add(new TabItem { Header = UiLanguage.Text("常规"), Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
    }

    private Border BuildImportSection()
    {
        var pasteButton = new Button { Content = "粘贴并识别", Margin = new Thickness(8, 2, 0, 4), VerticalAlignment = VerticalAlignment.Top };
        var recognizeButton = new Button { Content = "识别", Name = "RecognizeImport", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };

        // Pastes clipboard text into the import box and recognizes it; the box is cleared only on
        // success, so an unrecognized paste stays visible for correction.
        pasteButton.Click += (_, _) =>
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    _import.Text = Clipboard.GetText();
                    if (RecognizeAddress(_import.Text)) _import.Clear();
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The clipboard could not be opened; a retry hint is shown instead of letting the
                // exception leave the click handler.
                _addressHint.Visibility = Visibility.Visible;
                _addressHint.Text = "剪贴板暂时被占用，请重试。";
            }
        };

        recognizeButton.Click += (_, _) =>
        {
            if (RecognizeAddress(_import.Text)) _import.Clear();
        };

        var importContent = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        importContent.Children.Add(_import);
        importContent.Children.Add(recognizeButton);
        _importExpander.Content = importContent;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(pasteButton, Dock.Right);
        header.Children.Add(pasteButton);
        header.Children.Add(_importExpander);

        var inner = new StackPanel();
        inner.Children.Add(header);
        inner.Children.Add(_addressHint);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(246, 249, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 228, 236)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 10),
            Child = inner
        };
    }

    private StackPanel BuildProtocolRow()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = UiLanguage.Text("协议"), Margin = new Thickness(0, 9, 0, 5) });
        _protocol.MinHeight = 29;
        panel.Children.Add(_protocol);
        return panel;
    }

    private Grid BuildAddressRow()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
        var left = ValidatedField("服务器地址", _host, new Thickness(0, 0, 10, 0));
        var right = ValidatedField("端口", _port, new Thickness(0));
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    private StackPanel BuildPasswordRow()
    {
        var toggle = _togglePassword;
        toggle.Content = UiLanguage.Text("显示");
        // Shared by the three handlers below so that a programmatic write to one box does not echo
        // back through the other box's change event.
        bool syncing = false;
        _password.PasswordChanged += (_, _) =>
        {
            _passwordError.Visibility = Visibility.Collapsed;
            if (syncing) return;
            syncing = true;
            // While the plain-text box is hidden it stays empty, so the password is held only by
            // the PasswordBox.
            try { _visiblePassword.Text = _visiblePassword.IsVisible ? _password.Password : ""; }
            finally { syncing = false; }
            // Writes made while _loading is set neither mark the editor dirty nor flag the
            // password as modified.
            if (!_loading) { PasswordModified = true; MarkDirty(); }
        };
        _visiblePassword.TextChanged += (_, _) =>
        {
            // Writes coming from the toggle or from the PasswordBox arrive with syncing set and
            // are ignored, as are changes while the plain box is collapsed.
            if (syncing || _visiblePassword.Visibility != Visibility.Visible) return;
            syncing = true;
            try { _password.Password = _visiblePassword.Text; }
            finally { syncing = false; }
            if (!_loading) { PasswordModified = true; MarkDirty(); }
        };
        toggle.Click += (_, _) =>
        {
            // Revealing copies the password into the plain box and hiding blanks it again; syncing
            // is held so these writes neither change the password nor mark the editor dirty.
            bool show = _visiblePassword.Visibility != Visibility.Visible;
            syncing = true;
            try
            {
                _visiblePassword.Text = show ? _password.Password : "";
                _visiblePassword.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                _password.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
                toggle.Content = UiLanguage.Text(show ? "隐藏" : "显示");
            }
            finally { syncing = false; }
            // The caret is placed after the last character so typing continues the revealed
            // password.
            if (show) { _visiblePassword.Focus(); _visiblePassword.CaretIndex = _visiblePassword.Text.Length; }
            else _password.Focus();
        };
        // Both password boxes share column 0 with only one visible at a time; the toggle sits in
        // the auto-width column 1.
        var passwordHost = new Grid();
        passwordHost.ColumnDefinitions.Add(new ColumnDefinition());
        passwordHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        passwordHost.Children.Add(_password);
        passwordHost.Children.Add(_visiblePassword);
        Grid.SetColumn(toggle, 1);
        passwordHost.Children.Add(toggle);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = UiLanguage.Text("密码"), Margin = new Thickness(0, 9, 0, 5) });
        panel.Children.Add(passwordHost);
        panel.Children.Add(_passwordError);
        return panel;
    }

    private void BuildAdvancedTab()
    {
        var content = new StackPanel { Margin = new Thickness(16, 10, 16, 16) };

        var pathsPanel = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
        var browse = new Button { Name = "BrowseLocalDirectory", Content = "浏览…" };
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = UiLanguage.Text("选择本地文件夹"),
                Multiselect = false,
                InitialDirectory = Directory.Exists(_local.Text) ? _local.Text : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
            // The dialog opens at the current folder when it exists, otherwise at the user
            // profile; the field changes only when a folder is confirmed.
            if (dialog.ShowDialog(Window.GetWindow(Root)) == true) _local.Text = dialog.FolderName;
        };
        pathsPanel.Children.Add(ValidatedField("本地起始目录", _local, new Thickness(0), browse));
        pathsPanel.Children.Add(ValidatedField("远端起始目录", _remote, new Thickness(0)));
        DialogUi.Hint(pathsPanel, "留空使用服务器登录目录；填写 / 表示根目录。");

        var connSecPanel = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
        connSecPanel.Children.Add(ValidatedField("服务器 SHA-256 指纹", _pin, new Thickness(0)));
        connSecPanel.Children.Add(_hint);

        content.Children.Add(new GroupBox { Header = UiLanguage.Text("起始目录"), Content = pathsPanel, Margin = new Thickness(0, 4, 0, 0) });
        content.Children.Add(new GroupBox { Header = UiLanguage.Text("连接与安全"), Content = connSecPanel, Margin = new Thickness(0, 8, 0, 0) });
        _tabs.Items.Add(new TabItem { Header = UiLanguage.Text("高级"), Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
    }

    private void BuildTransferTab()
    {
        var content = new StackPanel { Margin = new Thickness(16, 10, 16, 16) };
        content.Children.Add(ComboRow("文件模式", _fileMode));
        content.Children.Add(ComboRow("FTP 连接模式", _ftpMode));
        // Rule editing is offered only in site-manager mode; in quick-connect mode TryBuildAsync
        // passes the loaded profile's rules through unchanged.
        if (_mode == SiteEditorMode.SiteManager)
        {
            var transferRules = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
            void RuleRow(string label, TextBlock status, Button edit, Button restore, TransferDirection direction)
            {
                edit.Content = "编辑…";
                edit.Click += (_, _) => EditRules(direction);
                // Dropping the draft for that direction restores inheritance, and the status line
                // then reads as inheriting the global rules.
                restore.Click += (_, _) => { if (direction == TransferDirection.Upload) _draftUpload = null; else _draftDownload = null; MarkDirty(); UpdateRulesStatus(); };
                var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock { Text = UiLanguage.Text(label), Margin = new Thickness(0, 5, 12, 0) });
                status.TextWrapping = TextWrapping.Wrap;
                status.VerticalAlignment = VerticalAlignment.Top;
                status.Foreground = Brushes.SlateGray;
                Grid.SetColumn(status, 1);
                row.Children.Add(status);
                edit.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(edit, 2);
                row.Children.Add(edit);
                restore.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(restore, 3);
                row.Children.Add(restore);
                transferRules.Children.Add(row);
            }
            var rulesGroup = new GroupBox { Header = UiLanguage.Text("本站传输规则"), Margin = new Thickness(0, 10, 0, 0) };
            RuleRow("上传规则", _uploadRuleStatus, new Button(), _uploadRestore, TransferDirection.Upload);
            RuleRow("下载规则", _downloadRuleStatus, new Button(), _downloadRestore, TransferDirection.Download);
            DialogUi.Hint(transferRules, "规则修改随“保存”生效；已入队任务保持入队时的规则。");
            rulesGroup.Content = transferRules;
            content.Children.Add(rulesGroup);
        }
        _tabs.Items.Add(new TabItem { Header = UiLanguage.Text("传输设置"), Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
    }

    private static StackPanel ComboRow(string label, ComboBox combo)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = UiLanguage.Text(label), Margin = new Thickness(0, 9, 0, 5) });
        combo.MinHeight = 29;
        panel.Children.Add(combo);
        return panel;
    }

    private void WireSharedBehavior()
    {
        // Every listed box, the import box included, feeds MarkDirty; the password box is tracked
        // in BuildPasswordRow instead.
        foreach (var box in new[] { _host, _port, _user, _name, _local, _remote, _pin, _import })
            box.TextChanged += (_, _) => MarkDirty();
        foreach (var combo in new[] { _protocol, _fileMode, _ftpMode })
            combo.SelectionChanged += (_, _) => MarkDirty();
        _remember.Checked += (_, _) => MarkDirty();
        _remember.Unchecked += (_, _) => MarkDirty();
        // After clearing, _credentialHost is null, so further host edits keep what the user types
        // until a host is recognized or loaded again. Clearing the password also fires its own
        // change handler, which marks the editor dirty and sets PasswordModified.
        _host.TextChanged += (_, _) =>
        {
            // 编辑地址后清空旧凭据，防止密码发往手输的另一台主机。
            if (_credentialHost != null && !string.Equals(_credentialHost, _host.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _password.Clear();
                _pin.Clear();
                _credentialHost = null;
            }
        };
        // Only user typing sets _portEdited; UpdateProtocol's default writes are excluded by
        // _settingDefaultPort.
        _port.TextChanged += (_, _) => { if (!_settingDefaultPort) _portEdited = true; };
        _protocol.SelectionChanged += (_, _) => UpdateProtocol();
    }

    /// <summary>
    /// Recomputes dirtiness from scratch rather than setting a flag, so editing a field back to its
    /// loaded value clears the dirty state. Changed fires on every non-loading edit, even when
    /// dirtiness did not change.
    /// </summary>
    private void MarkDirty()
    {
        if (_loading) return;
        _dirty = !_baseline.AsSpan().SequenceEqual(CurrentValues());
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Comparison with _baseline is positional, so order and count must stay the same between
    /// calls. The drafts are serialized to JSON so equal content compares equal regardless of
    /// object identity, and a null draft becomes the text "null".
    /// </summary>
    private string[] CurrentValues() => new[] { _name.Text, _host.Text, _port.Text, _user.Text, _password.Password, _local.Text, _remote.Text, _pin.Text, _import.Text, _protocol.SelectedIndex.ToString(), _fileMode.SelectedIndex.ToString(), _ftpMode.SelectedIndex.ToString(), SaveSiteChecked.ToString(), RememberPassword.ToString(), JsonSerializer.Serialize(_draftUpload), JsonSerializer.Serialize(_draftDownload) };

    /// <summary>
    /// Parses pasted connection text or a single address and fills the matching fields. Fields the
    /// parse leaves out keep their current values, and the name is filled from the host only when
    /// blank. Returns false with a hint when nothing is recognized.
    /// </summary>
    internal bool RecognizeAddress(string text)
    {
        _addressHint.Visibility = Visibility.Visible;
        if (!ConnectionAddress.TryParse(text, out var address) || address == null)
        {
            _addressHint.Text = "无法识别。整段资料需包含主机、用户和密码，字段不可重复；也支持单独的 IP、域名或 FTP/SFTP 地址。";
            return false;
        }
        // 识别结果将主机确定（或变更）后，旧凭据不能套用到新主机。
        if (_credentialHost != null && !string.Equals(_credentialHost, address.Host, StringComparison.OrdinalIgnoreCase))
        {
            _password.Clear();
            _pin.Clear();
        }
        // Ties the secrets filled in below to the recognized host, so a later manual edit to
        // another host clears them.
        _credentialHost = address.Host;
        // Changing the index runs UpdateProtocol, which clears the fingerprint and may write the
        // default port. The port and password writes below come afterwards, so parsed values win,
        // and a parsed port counts as user-edited because _settingDefaultPort is not set here.
        if (address.Protocol is { } protocol) _protocol.SelectedIndex = (int)protocol;
        _host.Text = address.Host;
        if (address.Port is { } port) _port.Text = port.ToString();
        if (address.UserName != null) _user.Text = address.UserName;
        if (address.Password != null) _password.Password = address.Password;
        if (address.RemoteDirectory != null) _remote.Text = address.RemoteDirectory;
        if (string.IsNullOrWhiteSpace(_name.Text)) _name.Text = address.Host;
        _addressHint.Text = "已填入连接信息。";
        return true;
    }

    /// <summary>
    /// Applies protocol-dependent rules. SFTP disables the FTP-mode and file-mode choices and
    /// forces binary, and plain FTP disables the fingerprint. The fingerprint is cleared on every
    /// call, because SFTP reads it as an SSH host-key hash and FTPS as a certificate hash.
    /// </summary>
    private void UpdateProtocol()
    {
        _ftpMode.IsEnabled = _protocol.SelectedIndex != (int)RemoteProtocol.Sftp;
        _fileMode.IsEnabled = _protocol.SelectedIndex != (int)RemoteProtocol.Sftp;
        if (_protocol.SelectedIndex == (int)RemoteProtocol.Sftp) _fileMode.SelectedIndex = (int)FileTransferMode.Binary;
        if (!_portEdited)
        {
            _settingDefaultPort = true;
            // The port is rewritten only while the user has not typed one. For example, with an
            // untouched port, choosing implicit FTPS gives "990", SFTP gives "22" and any other
            // entry gives "21"; after the user types 2121, switching protocols keeps 2121.
            try { _port.Text = _protocol.SelectedIndex == (int)RemoteProtocol.FtpsImplicit ? "990" : _protocol.SelectedIndex == (int)RemoteProtocol.Sftp ? "22" : "21"; }
            finally { _settingDefaultPort = false; }
        }
        _pin.IsEnabled = _protocol.SelectedIndex != (int)RemoteProtocol.Ftp;
        _pin.Clear();
        _hint.Text = UiLanguage.Text(_protocol.SelectedIndex switch
        {
            (int)RemoteProtocol.Ftp => "FTP 以明文传输账号与文件内容。",
            (int)RemoteProtocol.Sftp => "SFTP 必填：SHA256: 开头的已知主机密钥指纹。",
            _ => "留空按系统证书和主机名验证；填写则精确匹配证书 SHA-256（64 位十六进制）。"
        });
    }

    private void ClearFieldError(TextBox field)
    {
        if (!_fieldErrors.TryGetValue(field, out var state)) return;
        state.Text.Text = "";
        state.Text.Visibility = Visibility.Collapsed;
        // ClearValue drops the red brush set by ShowFieldError, so the border falls back to the
        // style's default.
        field.ClearValue(Control.BorderBrushProperty);
        if (_invalidField == field) _invalidField = null;
    }

    private void ShowFieldError(TextBox field, string message)
    {
        var state = _fieldErrors[field];
        state.Text.Text = UiLanguage.Text(message);
        state.Text.Visibility = Visibility.Visible;
        field.BorderBrush = Brushes.Firebrick;
    }

    /// <summary>
    /// Local, remote and fingerprint fields live on the advanced tab (index 1) and the rest on the
    /// general tab (index 0). Layout is updated before focusing so the field on the newly selected
    /// tab is in the visual tree and can take focus.
    /// </summary>
    private void FocusError(TextBox field)
    {
        _invalidField = field;
        _tabs.SelectedIndex = field == _local || field == _remote || field == _pin ? 1 : 0;
        Root.UpdateLayout();
        field.Focus();
        field.BringIntoView();
    }

    /// <summary>
    /// A pending password error is checked again rather than just refocused, so it clears itself if
    /// a password has since been entered.
    /// </summary>
    public void RestoreValidationFocus()
    {
        if (_invalidField is { } field) FocusError(field);
        else if (_passwordError.Visibility == Visibility.Visible) ValidateConnectionPassword();
    }

    /// <summary>
    /// Clears earlier errors, then checks every field so all problems show at once. Focus goes to
    /// the first failure in check order: host, port, user, name, local, remote, fingerprint. The
    /// out port is meaningful only when true is returned.
    /// </summary>
    private bool ValidateFields(out int port)
    {
        foreach (var field in _fieldErrors.Keys) ClearFieldError(field);
        TextBox? first = null;
        void Error(TextBox field, string message)
        {
            ShowFieldError(field, message);
            first ??= field;
        }
        // Text with a scheme or a path yields Unknown here, while plain host names and IP
        // addresses pass.
        if (Uri.CheckHostName(_host.Text.Trim()) == UriHostNameType.Unknown)
            Error(_host, "请输入域名或 IP，不要包含协议和路径。");
        // Example: "0", "70000" and "abc" fail; "21" passes.
        if (!int.TryParse(_port.Text, out port) || port is < 1 or > 65535)
            Error(_port, "请输入 1～65535 的端口号。");
        if (string.IsNullOrWhiteSpace(_user.Text))
            Error(_user, "请输入用户名。");
        if (SaveSiteChecked && string.IsNullOrWhiteSpace(_name.Text))
            Error(_name, "请输入站点名称。");
        // Empty text fails as well, because it is not an existing directory.
        if (!Directory.Exists(_local.Text))
            Error(_local, "目录不存在，请选择本地文件夹。");
        // Example: "/public_html/" trims to "/public_html", whose single segment passes. "/a//b"
        // has an empty segment and "/a/../b" has "..", so both fail. "/" trims to empty, skips the
        // segment check and is accepted.
        var normalized = _remote.Text.TrimEnd('/');
        if (_remote.Text.Length > 0 && (!_remote.Text.StartsWith('/') || _remote.Text.Contains('\\') || _remote.Text.Any(char.IsControl) ||
            (normalized.Length > 0 && normalized[1..].Split('/').Any(part => part is "" or "." or ".."))))
            Error(_remote, "请使用以 / 开头的远端目录，例如 /public_html。");
        if (_protocol.SelectedIndex == (int)RemoteProtocol.Sftp && string.IsNullOrWhiteSpace(_pin.Text))
            Error(_pin, "请输入服务器的 SSH SHA-256 指纹。");
        if (first == null) return true;
        FocusError(first);
        return false;
    }

    /// <summary>
    /// Failure is returned as a SiteEditorBuild with both parts null, after the error has been
    /// shown and focused. A password is required when the caller asks for one or when it will be
    /// remembered.
    /// </summary>
    public async Task<SiteEditorBuild> TryBuildAsync(bool requirePassword = false)
    {
        if (!ValidateFields(out var port))
            return new SiteEditorBuild(null, null);
        if ((requirePassword || RememberPassword) && !ValidateConnectionPassword())
            return new SiteEditorBuild(null, null);
        // For FTPS a blank fingerprint becomes null, leaving certificate checks to the system; for
        // SFTP the fingerprint is always passed, since validation already required it.
        var options = new ConnectionOptions
        {
            Protocol = (RemoteProtocol)_protocol.SelectedIndex,
            Host = _host.Text.Trim(),
            Port = port,
            FtpMode = (FtpConnectionMode)_ftpMode.SelectedIndex,
            FileMode = _protocol.SelectedIndex == (int)RemoteProtocol.Sftp ? FileTransferMode.Binary : (FileTransferMode)_fileMode.SelectedIndex,
            UserName = _user.Text.Trim(),
            Password = _password.Password,
            ExpectedSshHostKeySha256 = _protocol.SelectedIndex == (int)RemoteProtocol.Sftp ? _pin.Text.Trim() : null,
            ExpectedTlsCertificateSha256 = _protocol.SelectedIndex is (int)RemoteProtocol.FtpsExplicit or (int)RemoteProtocol.FtpsImplicit && !string.IsNullOrWhiteSpace(_pin.Text) ? _pin.Text.Trim() : null
        };
        // 创建一次以校验指纹格式，随后立即释放。
        try { await using (RemoteFileSystemFactory.Create(options)) { } }
        catch (ArgumentException)
        {
            // An ArgumentException from creating the file system is shown on the fingerprint field
            // and focused, and no profile is built.
            ShowFieldError(_pin, "指纹格式无效，请核对 SHA-256 指纹。");
            FocusError(_pin);
            return new SiteEditorBuild(null, null);
        }
        // Keeps the loaded profile's Id, or makes a new one. The remote directory is normalized:
        // "" stays "", "/" or "///" becomes "/", and "/www/" becomes "/www". The local path is
        // stored in full form.
        var saved = new SiteProfile
        {
            Id = _loadedProfile?.Id ?? Guid.NewGuid(),
            Name = SaveSiteChecked ? _name.Text.Trim() : options.Host,
            Protocol = options.Protocol,
            Host = options.Host,
            Port = port,
            UserName = options.UserName,
            FtpMode = options.FtpMode,
            FileMode = options.FileMode,
            ExpectedTlsCertificateSha256 = options.ExpectedTlsCertificateSha256,
            ExpectedSshHostKeySha256 = options.ExpectedSshHostKeySha256,
            LocalDirectory = Path.GetFullPath(_local.Text),
            RemoteDirectory = _remote.Text.Length == 0 ? "" : _remote.Text.TrimEnd('/') == "" ? "/" : _remote.Text.TrimEnd('/'),
            UploadRules = _mode == SiteEditorMode.SiteManager ? _draftUpload : _loadedProfile?.UploadRules,
            DownloadRules = _mode == SiteEditorMode.SiteManager ? _draftDownload : _loadedProfile?.DownloadRules
        };
        return new SiteEditorBuild(options, saved);
    }

    /// <summary>
    /// An empty password is accepted when a saved password exists and the site's identity key is
    /// unchanged. For example, a loaded site with a stored password whose local folder alone was
    /// edited passes; the same site with a new host fails and shows the password error.
    /// </summary>
    public bool ValidateConnectionPassword()
    {
        if (_password.Password.Length > 0) return true;
        // The with-copy changes only the identity-related fields from the editor, and maps the
        // fingerprint exactly as TryBuildAsync does, so both keys compare like values. An
        // unparsable port makes keepSaved false.
        bool keepSaved = _loadedHasPassword && SaveSiteChecked && _loadedProfile != null && int.TryParse(_port.Text, out var port) &&
            SiteIdentity.Key(_loadedProfile) == SiteIdentity.Key(_loadedProfile with
            {
                Protocol = (RemoteProtocol)_protocol.SelectedIndex,
                Host = _host.Text.Trim(),
                Port = port,
                UserName = _user.Text.Trim(),
                ExpectedSshHostKeySha256 = _protocol.SelectedIndex == (int)RemoteProtocol.Sftp ? _pin.Text.Trim() : null,
                ExpectedTlsCertificateSha256 = _protocol.SelectedIndex is (int)RemoteProtocol.FtpsExplicit or (int)RemoteProtocol.FtpsImplicit && !string.IsNullOrWhiteSpace(_pin.Text) ? _pin.Text.Trim() : null
            });
        if (keepSaved) return true;
        _passwordError.Text = UiLanguage.Text("请输入连接密码。");
        _passwordError.Visibility = Visibility.Visible;
        _tabs.SelectedIndex = 0;
        Root.UpdateLayout();
        // Focuses whichever password box is currently visible, so the revealed state is preserved.
        FrameworkElement target = _visiblePassword.Visibility == Visibility.Visible ? _visiblePassword : _password;
        target.BringIntoView();
        target.Focus();
        return false;
    }

    private void EditRules(TransferDirection direction)
    {
        bool upload = direction == TransferDirection.Upload;
        // Combines the global layer from _rulesContext with the current draft for one direction; a
        // null draft means the site currently inherits.
        var snapshot = TransferPolicySnapshot.Create(direction, upload ? _rulesContext?.GlobalUpload : _rulesContext?.GlobalDownload, upload ? _draftUpload : _draftDownload, null);
        var snapshots = new Dictionary<RuleScope, TransferPolicySnapshot> { [upload ? RuleScope.SiteUpload : RuleScope.SiteDownload] = snapshot };
        var dialog = new RulesDialog(snapshots) { Owner = Window.GetWindow(Root), Title = (string.IsNullOrWhiteSpace(_name.Text) ? UiLanguage.Text("新站点") : _name.Text.Trim()) + " · " + UiLanguage.Text(upload ? "上传规则" : "下载规则") };
        // Cancelling leaves the draft and dirty state untouched; confirming replaces the draft
        // with the dialog's layer.
        if (dialog.ShowDialog() != true) return;
        if (upload) _draftUpload = dialog.Layer; else _draftDownload = dialog.Layer;
        MarkDirty();
        UpdateRulesStatus();
    }

    private void UpdateRulesStatus()
    {
        if (_mode != SiteEditorMode.SiteManager) return;
        UpdateRuleLabel(_uploadRuleStatus, _uploadRestore, _draftUpload);
        UpdateRuleLabel(_downloadRuleStatus, _downloadRestore, _draftDownload);
    }

    /// <summary>
    /// Fills every control from the profile, or blanks them for a new site, with _loading set so
    /// nothing counts as an edit. The finally block snapshots the result as the new baseline and
    /// clears dirtiness even if filling throws. keepTab leaves the selected tab as it was.
    /// </summary>
    public void Load(SiteProfile? profile, string? password, string currentLocalPath, SiteEditorRules rules, bool keepTab = false)
    {
        _loading = true;
        try
        {
            _rulesContext = rules;
            _loadedProfile = profile;
            _loadedHasPassword = !string.IsNullOrEmpty(password);
            // Null during the fill so that writing the host does not clear the password or
            // fingerprint; it is set to the profile's host at the end.
            _credentialHost = null;
            HidePassword();
            foreach (var field in _fieldErrors.Keys) ClearFieldError(field);
            _passwordError.Visibility = Visibility.Collapsed;
            _addressHint.Visibility = Visibility.Collapsed;
            _import.Clear();
            _name.Text = profile?.Name ?? "";
            _host.Text = profile?.Host ?? "";
            _user.Text = profile?.UserName ?? "";
            _portEdited = false;
            _protocol.SelectedIndex = (int)(profile?.Protocol ?? RemoteProtocol.Ftp);
            // Called explicitly because setting an unchanged index raises no SelectionChanged. It
            // must run before the port and fingerprint lines, since it writes the default port and
            // clears the fingerprint.
            UpdateProtocol();
            var defaultPort = _port.Text;
            // Example: an SFTP profile with port 22 matches the default "22", so _portEdited stays
            // false and a later switch to FTP shows 21; a saved port 2222 sets _portEdited, so it
            // survives protocol switches.
            _port.Text = profile is { Port: > 0 } ? profile.Port.ToString() : defaultPort;
            _portEdited = _port.Text != defaultPort;
            // The fingerprint comes from the SSH field for SFTP profiles and from the TLS field
            // otherwise.
            _pin.Text = (profile?.Protocol == RemoteProtocol.Sftp ? profile.ExpectedSshHostKeySha256 : profile?.ExpectedTlsCertificateSha256) ?? "";
            _fileMode.SelectedIndex = (int)(profile?.FileMode ?? FileTransferMode.Binary);
            _ftpMode.SelectedIndex = (int)(profile?.FtpMode ?? default);
            // A profile without a local directory starts at the caller's current local path.
            _local.Text = string.IsNullOrEmpty(profile?.LocalDirectory) ? currentLocalPath : profile.LocalDirectory;
            _remote.Text = profile?.RemoteDirectory ?? "";
            _password.Password = password ?? "";
            PasswordModified = false;
            _credentialHost = profile?.Host;
            _draftUpload = profile?.UploadRules;
            _draftDownload = profile?.DownloadRules;
            // In quick-connect mode an existing profile starts with save checked; the Checked
            // handler runs but its MarkDirty is a no-op while loading.
            if (_mode == SiteEditorMode.QuickConnect) _save.IsChecked = profile is not null;
            _remember.IsChecked = _loadedHasPassword;
            // The import section opens only for a new site.
            _importExpander.IsExpanded = profile is null;
            if (!keepTab) _tabs.SelectedIndex = 0;
            UpdateRulesStatus();
        }
        finally { _loading = false; _baseline = CurrentValues(); _dirty = false; }
    }

    /// <summary>
    /// Checking the box also runs the quick-connect Checked handler, which seeds a blank name from
    /// the host and marks dirty; disabling the box keeps the user from unchecking it.
    /// </summary>
    public void ForceSaveSite()
    {
        _save.IsChecked = true;
        _save.IsEnabled = false;
        _remember.IsEnabled = true;
        _savedFields.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebaselines after the change, so setting the remember box from outside is not counted as an
    /// edit.
    /// </summary>
    public void SetRemembered(bool remember)
    {
        _loading = true;
        try { _remember.IsChecked = remember; }
        finally { _loading = false; _baseline = CurrentValues(); _dirty = false; }
    }

    /// <summary>
    /// Rebaselines without resetting _dirty, which keeps its previous value until the next edit
    /// recomputes it.
    /// </summary>
    public void SetName(string name)
    {
        _loading = true;
        try { _name.Text = name; }
        finally { _loading = false; _baseline = CurrentValues(); }
    }

    /// <summary>
    /// Site-manager mode starts at the name, quick connect at the host; the text is selected so
    /// typing replaces it.
    /// </summary>
    public void FocusPrimary()
    {
        _tabs.SelectedIndex = 0;
        Root.UpdateLayout();
        var box = _mode == SiteEditorMode.SiteManager ? _name : _host;
        box.Focus();
        box.SelectAll();
    }

    /// <summary>
    /// Empties the baseline, so the next edit marks the editor dirty. Clearing _loadedHasPassword
    /// stops ValidateConnectionPassword from accepting an empty box on the strength of a stored
    /// password.
    /// </summary>
    public void ClearSecrets()
    {
        _loading = true;
        try
        {
            HidePassword();
            _password.Clear();
            _import.Clear();
            _baseline = [];
            _loadedHasPassword = false;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Returns to the masked state and blanks the plain-text copy, so a revealed password does not
    /// carry over.
    /// </summary>
    private void HidePassword()
    {
        _visiblePassword.Visibility = Visibility.Collapsed;
        _password.Visibility = Visibility.Visible;
        _visiblePassword.Clear();
        _togglePassword.Content = UiLanguage.Text("显示");
    }

    /// <summary>
    /// A null layer reads as inheriting the global rules; otherwise the text shows the conflict
    /// label and counts only enabled exclusions, e.g. three exclusions with two enabled give a
    /// count of 2. Restore is enabled only while an override exists.
    /// </summary>
    internal static void UpdateRuleLabel(TextBlock status, Button restore, TransferPolicyLayer? layer)
    {
        status.Text = layer == null ? UiLanguage.Text("继承全局") : UiLanguage.Text("本站自定义") + " · " + UiLanguage.Text(PolicyNames.Label(layer.Conflict.GetValueOrDefault())) + " · " + string.Format(UiLanguage.Text("排除 {0} 条"), (layer.Exclusions ?? []).Count(rule => rule.Enabled));
        restore.IsEnabled = layer != null;
    }
}
