/*
 * Two WPF dialogs that edit transfer policy and settle file-name conflicts. RulesDialog is given
 * one policy snapshot per rule scope. Choosing a scope reloads every control from that scope's
 * snapshot, so unsaved edits are lost when the user switches scope. On confirm it checks the input
 * and builds a TransferPolicyLayer, or sets Layer to null to restore inheritance; callers read the
 * result from Layer and Scope. ConflictDialog shows one conflicting item and returns the chosen
 * ConflictAction and whether it applies to the rest of the batch, or a false result to stop the
 * queue.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalteLio.Core;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public sealed class RulesDialog : Window
{
    private sealed record PolicyChoice(ConflictPolicy Value, string Label);
    private sealed record ScopeChoice(RuleScope Value, string Label);

    /// <summary>
    /// SelectedValuePath makes SelectedValue the RuleScope itself, which the Scope property
    /// unboxes.
    /// </summary>
    private readonly ComboBox _scope = new() { DisplayMemberPath = nameof(ScopeChoice.Label), SelectedValuePath = nameof(ScopeChoice.Value) };
    private readonly ComboBox _conflict = new() { Name = "ConflictPolicy", DisplayMemberPath = nameof(PolicyChoice.Label), SelectedValuePath = nameof(PolicyChoice.Value) };
    /// <summary>
    /// The item index is cast straight to and from UnknownFileAction, so the order of these items
    /// must match that enum's values.
    /// </summary>
    private readonly ComboBox _unknown = new() { ItemsSource = new[] { "询问", "明确允许覆盖", "跳过" } };
    private readonly CheckBox _case = new() { Content = "排除规则区分大小写", Margin = new Thickness(0, 10, 0, 0) };
    private readonly CheckBox _inherit = new() { Name = "InheritRules", Content = "清除此层自定义设置，恢复继承", Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _tolerance = new();
    private readonly Dictionary<ExclusionKind, TextBox> _patterns = new();
    private readonly IReadOnlyDictionary<RuleScope, TransferPolicySnapshot> _snapshots;
    /// <summary>
    /// Set by LoadScope, which first runs when the constructor selects index 0. Accept reads it
    /// both to carry rules forward and to get the direction.
    /// </summary>
    private TransferPolicySnapshot _loaded = null!;

    public TransferPolicyLayer? Layer { get; private set; }
    /// <summary>
    /// Unboxing a null selection throws, so read this only while a scope is selected.
    /// </summary>
    public RuleScope Scope => (RuleScope)_scope.SelectedValue!;

    public RulesDialog(IReadOnlyDictionary<RuleScope, TransferPolicySnapshot> snapshots)
    {
        _snapshots = snapshots;
        Title = "传输规则";
        Width = 625;
        Height = 810;
        MinWidth = 510;
        MinHeight = 600;
        var panel = DialogUi.Panel(this);
        // Any scope not listed here falls through to the last arm.
        _scope.ItemsSource = snapshots.Keys.Select(static value => new ScopeChoice(value, value switch
        {
            RuleScope.GlobalUpload => "全局 · 上传（保存）",
            RuleScope.GlobalDownload => "全局 · 下载（保存）",
            RuleScope.SiteUpload => "当前站点 · 上传（保存）",
            RuleScope.SiteDownload => "当前站点 · 下载（保存）",
            RuleScope.BatchUpload => "下次上传 · 临时覆盖",
            _ => "下次下载 · 临时覆盖"
        })).ToArray();
        DialogUi.Add(panel, "生效范围（只保存当前选择的范围）", _scope);
        panel.Children.Add(_inherit);
        _conflict.ItemsSource = Enum.GetValues<ConflictPolicy>().Select(value => new PolicyChoice(value, PolicyNames.Label(value))).ToArray();
        DialogUi.Add(panel, "同名文件处理", _conflict);
        DialogUi.Add(panel, "信息不足时", _unknown);
        DialogUi.Add(panel, "时间比较容差（秒）", _tolerance);
        foreach (var (id, label) in new[]
        {
            (ExclusionKind.DirectoryName, "排除目录名（每行一条：.git、node_modules）"),
            (ExclusionKind.FileName, "排除文件名（每行一条：*.log、*.tmp）"),
            (ExclusionKind.RelativePath, "排除相对路径（每行一条：runtime/cache/**）"),
            (ExclusionKind.RelativeFile, "仅排除相对文件路径"),
            (ExclusionKind.RelativeDirectory, "仅排除相对目录路径")
        })
        {
            var box = new TextBox { Name = $"Exclusion{id}", AcceptsReturn = true, Height = 58, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _patterns.Add(id, box);
            DialogUi.Add(panel, label, box);
        }
        panel.Children.Add(_case);
        DialogUi.Hint(panel, "当前层保存完整规则；站点优先于全局，临时规则优先于站点。排除目录会停止扫描其子目录。修改规则不会改变已入队任务。");
        // The handler is attached before SelectedIndex is set, so the first selection fires
        // LoadScope and fills the controls.
        _scope.SelectionChanged += (_, _) => LoadScope();
        _scope.SelectedIndex = 0;
        DialogUi.Buttons(panel, this, "取消修改").Click += (_, _) => Accept();
    }

    private void LoadScope()
    {
        if (_scope.SelectedValue is not RuleScope value) return;
        _loaded = _snapshots[value];
        _conflict.SelectedValue = _loaded.Conflict;
        _unknown.SelectedIndex = (int)_loaded.UnknownFileAction;
        _case.IsChecked = _loaded.CaseSensitive;
        _tolerance.Text = _loaded.TimeTolerance.TotalSeconds.ToString(CultureInfo.InvariantCulture);
        foreach (var (kind, box) in _patterns)
            box.Text = string.Join(Environment.NewLine, _loaded.Exclusions.Where(entry => entry.Rule.Kind == kind && entry.Rule.Enabled).Select(entry => entry.Rule.Pattern));
        _inherit.IsChecked = false;
        // The global scopes have nothing to inherit from, so the inherit box is disabled for them.
        _inherit.IsEnabled = value is not (RuleScope.GlobalUpload or RuleScope.GlobalDownload);
    }

    private void Accept()
    {
        // A null Layer with a true result means this scope's own settings are cleared.
        if (_inherit.IsEnabled && _inherit.IsChecked == true) { Layer = null; DialogResult = true; return; }
        try
        {
            // The value is parsed with invariant culture and must fall in 0 to 86400 inclusive.
            // For example, "1.5" gives 1.5 s, while "-1", "90000" or "NaN" are rejected. A failure
            // shows the same message as a bad rule.
            if (!double.TryParse(_tolerance.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var seconds) || !double.IsFinite(seconds) || seconds is < 0 or > 86_400)
                throw new ArgumentException();
            // Hidden disabled rules are copied unchanged so that saving does not drop them.
            var exclusions = _loaded.Exclusions.Where(static entry => !entry.Rule.Enabled).Select(static entry => entry.Rule with { }).ToList();
            foreach (var (kind, box) in _patterns)
                foreach (var line in box.Text.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct())
                {
                    var existing = _loaded.Exclusions.FirstOrDefault(entry => entry.Rule.Kind == kind && entry.Rule.Pattern == line && entry.Rule.Enabled);
                    // An enabled rule with the same kind and exact pattern keeps its id and other
                    // fields. Otherwise a new enabled rule gets a fresh 32-hex-digit id.
                    exclusions.Add(existing is null ? new ExclusionRule(Guid.NewGuid().ToString("N"), kind, line, true, null) : existing.Rule with { });
                }
            Layer = new TransferPolicyLayer
            {
                Conflict = (ConflictPolicy?)_conflict.SelectedValue,
                UnknownFileAction = (UnknownFileAction?)_unknown.SelectedIndex,
                CaseSensitive = _case.IsChecked == true,
                TimeTolerance = TimeSpan.FromSeconds(seconds),
                ReplaceExclusions = true,
                Exclusions = exclusions
            };
            // The result is discarded. The call only checks the layer, and any ArgumentException
            // it throws keeps the dialog open.
            TransferPolicySnapshot.Create(_loaded.Direction, null, null, Layer);
            DialogResult = true;
        }
        catch (ArgumentException)
        {
            // Layer may already hold the rejected layer at this point, so it is meaningful only
            // after a true DialogResult.
            MessageBox.Show(this, "规则格式无效，或容差不在 0～86400 秒之间。", "传输规则");
        }
    }
}

public sealed class ConflictDialog : Window
{
    public ConflictAction? Action { get; private set; }
    public bool ApplyToBatch { get; private set; }

    public ConflictDialog(TransferItem item)
    {
        Title = "同名文件处理";
        Width = 600;
        Height = 380;
        MinWidth = 480;
        var panel = DialogUi.Panel(this);
        DialogUi.Hint(panel, $"文件：{item.RelativePath}\n本地：{item.LocalPath}\n远端：{item.RemotePath}");
        // A null size on either side is shown as unknown instead of a number.
        DialogUi.Hint(panel, $"源大小：{item.Source.Size?.ToString() ?? "未知"} 字节    目标大小：{item.Target.Metadata?.Size?.ToString() ?? "未知"} 字节\n预览依据：{item.Decision.Reason}");
        var all = new CheckBox { Content = "应用到本批次剩余的同名询问项", Margin = new Thickness(0, 16, 0, 12) };
        panel.Children.Add(all);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var (label, action) in new[] { ("覆盖", ConflictAction.Transfer), ("跳过", ConflictAction.Skip) })
        {
            var button = new Button { Content = label };
            // Each choice records the action and the batch checkbox, then closes the dialog with a
            // true result.
            button.Click += (_, _) => { Action = action; ApplyToBatch = all.IsChecked == true; DialogResult = true; };
            buttons.Children.Add(button);
        }
        var cancel = new Button { Content = "停止队列", IsCancel = true };
        // Stopping leaves Action null. IsCancel also lets the Esc key trigger this button.
        cancel.Click += (_, _) => DialogResult = false;
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
    }
}
