/*
 * Asks the user to confirm restoring an original file from its backup. The window shows the host
 * and the target path, and sets DialogResult to true only when the restore button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalteLio.Desktop;
internal sealed class RecoveryConfirmDialog:Window
{
    public RecoveryConfirmDialog(string host,string target)
    {
        Title="恢复原文件";Width=480;
        SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;
        ShowInTaskbar=false;Background=Brushes.White;Foreground=Brushes.Black;
        // The cast relies on DialogUi.Panel having made a ScrollViewer the window's content.
        var panel=DialogUi.Panel(this);((ScrollViewer)Content).Background=Background;
        DialogUi.Hint(panel,"将验证备份并恢复原文件；目标已存在时不会覆盖。临时文件将保留。");
        panel.Children.Add(new TextBlock{Text=host,Margin=new(0,10,0,5)});
        panel.Children.Add(new TextBox{Text=target,IsReadOnly=true,TextWrapping=TextWrapping.Wrap});
        // IsDefault is false, so pressing Enter does not confirm the restore.
        var apply=DialogUi.Buttons(panel,this,"取消");apply.Name="ConfirmRecovery";apply.Content="恢复原文件";apply.IsDefault=false;
        apply.Click+=(_,_)=>DialogResult=true;
    }
}
