/*
 * Shows a fixed-size confirmation window that lists the host and the full remote paths.
 * DialogResult becomes true only when the delete button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalteLio.Desktop;

/// <summary>Asks before remote items are deleted; the paths are listed in full. "删除" confirms.</summary>
internal sealed class RemoteDeleteDialog : Window
{
    public RemoteDeleteDialog(string host, IReadOnlyList<string> remotePaths)
    {
        Title = "删除远端项目"; Width = 480;
        SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        var panel = DialogUi.Panel(this);
        DialogUi.Hint(panel, "将永久删除服务器上的以下项目（文件夹连同其内容），无法恢复。");
        panel.Children.Add(new TextBlock { Text = host, Margin = new(0, 10, 0, 5) });
        panel.Children.Add(new TextBox { Text = string.Join(Environment.NewLine, remotePaths), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The button returned by DialogUi.Buttons is relabelled as the delete button. IsDefault is
        // cleared, so pressing Enter does not confirm the permanent deletion.
        var delete = DialogUi.Buttons(panel, this, "取消"); delete.Content = "删除"; delete.IsDefault = false;
        delete.Click += (_, _) => DialogResult = true;
    }
}
