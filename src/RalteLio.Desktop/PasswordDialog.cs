/*
 * Asks for the password of one site profile, showing the endpoint, the reason for the prompt and
 * an optional remember choice. Password and RememberPassword are set only when the dialog is
 * confirmed with a non-empty password.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalteLio.Persistence;

namespace RalteLio.Desktop;

public sealed class PasswordDialog:Window{
	public string Password{get;private set;}
	public bool RememberPassword{get;private set;}
	public PasswordDialog(SiteProfile endpoint,bool canRemember=false,bool loginRejected=false){
		Title="连接密码";Width=480;Height=390;var panel=DialogUi.Panel(this);
		// Connection options are built with an empty password only to read the effective port.
		DialogUi.Hint(panel,$"{endpoint.Name} · {endpoint.Protocol}\n{endpoint.UserName}@{endpoint.Host}:{endpoint.ToConnectionOptions("").EffectivePort}");
		DialogUi.Hint(panel,UiLanguage.Text(loginRejected?"上次登录被服务器拒绝，请核对用户名并重新输入密码。":"此站点尚未保存有效密码，请输入连接密码。"));
		var password=new PasswordBox{Name="ConnectionPassword"};
		DialogUi.Add(panel,"密码",password);
		var error=new TextBlock{Name="PasswordError",Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed,Margin=new Thickness(0,4,0,0)};
		panel.Children.Add(error);
		// Any edit hides the earlier validation message.
		password.PasswordChanged+=(_,_)=>{error.Text="";error.Visibility=Visibility.Collapsed;};
		var remember=new CheckBox{Content="记住密码",IsChecked=canRemember,Visibility=canRemember?Visibility.Visible:Visibility.Collapsed,Margin=new Thickness(0,8,0,8),ToolTip="记住密码（仅当前 Windows 用户可解密）"};
		panel.Children.Add(remember);
		var ok=DialogUi.Buttons(panel,this,"关闭");
		// An empty password keeps the dialog open and shows the error. Remembering needs both
		// canRemember and a checked box. The box is cleared once its value has been copied.
		ok.Click+=(_,_)=>{if(password.Password.Length==0){error.Text=UiLanguage.Text("请输入连接密码。");error.Visibility=Visibility.Visible;password.Focus();return;}Password=password.Password;RememberPassword=canRemember&&remember.IsChecked==true;password.Clear();DialogResult=true;};
		Loaded+=(_,_)=>password.Focus();
		// Clearing on close also covers closing without confirming.
		Closed+=(_,_)=>password.Clear();
	}
}
