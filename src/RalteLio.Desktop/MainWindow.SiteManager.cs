/*
 * Handles saved sites and the connection controls in the main window: reading and caching
 * passwords, keeping credentials alive for queued transfers, the transfer-mode menu, the site
 * manager dialog, and the enabled state of connection and transfer commands. Most methods read the
 * same shared state: _operation (the running tracked action), _closing, _activeSite and _remote
 * for the live session, _passwords, _queueRunPasswords and the queue _journal. Long actions go
 * through RunOperationAsync, which sets _operation, so the command-state methods disable controls
 * while it runs. A self-check also drives the site manager window against synthetic sites and
 * restores the real settings afterward.
 */
using System;
using System.Collections;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using RalteLio.Core;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Collections.Generic;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;
using System.Linq;
using System.Text.Json;

namespace RalteLio.Desktop;

public partial class MainWindow : System.Windows.Window
    {
        internal async Task<string?>SavedPasswordAsync(SiteProfile site)
        {
            // A vault entry that cannot be decrypted or parsed gives null and a log message
            // instead of an exception, so the caller can ask again; exception types not listed
            // still propagate.
            try { return await _vault.GetAsync(site.Id); }
            catch (Exception ex) when (ex is CryptographicException||ex is JsonException||ex is InvalidDataException||ex is System.FormatException||ex is DecoderFallbackException) { Log("保存的密码无法解密或格式已损坏，请重新输入；站点配置已保留。"); return null; }
        }
        internal async Task DeleteSiteAsync(SiteProfile site)
        {
            // Single deletion reuses the batch path with a one-element collection.
            await DeleteSitesAsync([site]);
        }
        internal async Task ApplySettingsAsync(AppSettings settings)
        {
            // After saving, the site list is rebuilt and the site recorded in _settings.LastSiteId
            // is selected again.
            await SaveSettingsAsync(settings); RefreshSites(_settings.LastSiteId);
        }
        internal void CachePassword(SiteProfile site,string password)
        {
            // Keyed by endpoint identity, not by site Id, so profiles that resolve to the same
            // endpoint share one cached password; a later call overwrites the earlier one.
            _passwords[EndpointIdentity(site)]=password;
        }
        void FileModeMenuOpened(object sender,RoutedEventArgs e)
        {
            RefreshFileModeMenu();
        }
        void RefreshFileModeMenu()
        {
            // The connected site takes precedence over the selector; with neither, every item ends
            // up unchecked and disabled.
            var site=_activeSite??SiteSelector.SelectedItem as SiteProfile;
            foreach(var item in FileModeMenu.Items.OfType<MenuItem>())
            {
                // Each item's Tag must be a FileTransferMode name, or Enum.Parse throws.
                var mode=Enum.Parse<FileTransferMode>((string)item.Tag);
                // SFTP sites always show Binary as checked, whatever FileMode stores.
                item.IsChecked=site is not null&&mode==(site.Protocol==RemoteProtocol.Sftp?FileTransferMode.Binary:site.FileMode);
                item.IsEnabled=site is not null&&site.Protocol!=RemoteProtocol.Sftp&&_operation is null&&!_closing;
            }
        }
        async void FileModeClick(object sender,RoutedEventArgs e)
        {
            // Marked handled so the click is not processed again by parent elements.
            e.Handled=true;
            // The menu state can be stale by the time of the click, so the enabled rules are
            // checked again here.
            if(_operation is not null||_closing)return;
            var site=_activeSite??SiteSelector.SelectedItem as SiteProfile;
            if(site is null||site.Protocol==RemoteProtocol.Sftp){RefreshFileModeMenu();return;}
            var mode=Enum.Parse<FileTransferMode>((string)((MenuItem)sender).Tag);
            // Choosing the current mode saves nothing; the refresh only puts the check marks back
            // in line with the stored mode.
            if(site.FileMode==mode){RefreshFileModeMenu();return;}
            await RunOperationAsync("保存传输模式",_=>SaveSiteFileModeAsync(site,mode));
            RefreshFileModeMenu();
        }
        async void ManageSitesClick(object sender,RoutedEventArgs e)
        {
            // The _siteManager reference stops a second manager window from opening, and is
            // cleared in finally even if ShowDialog throws.
            if(!CanManageSavedSites||_siteManager is not null)return;
            var manager=new SiteManagerWindow(this){Owner=this};
            _siteManager=manager;
            try{manager.ShowDialog();}finally{_siteManager=null;}
            var site=manager.ConnectRequest;
            // The dialog may have stayed open for a while, so closing and busy state are checked
            // again before connecting.
            if(site is null||_closing||_operation is not null)return;
            await RunOperationAsync("快速连接",async token=>
            {
                var password=await PasswordForAsync(site,token);
                // Without a password the connection is skipped and LastSiteId is left unchanged.
                if(password is null)return;
                await ConnectProfileAsync(site,password,token);
                // LastSiteId is only recorded after the connection succeeds.
                await SaveSettingsAsync(_settings with{LastSiteId=site.Id});
            });
        }
        void ApplySavedSiteToCurrentConnection()
        {
            // Acts only when a change is pending and no queue run is selecting entries; the flag
            // is cleared before the later checks, so it is applied at most once.
            if(!_applySiteAfterTransfer||_queueExecutionSelection is not null)return;
            _applySiteAfterTransfer=false;
            if(_activeSite is null)return;
            var saved=_settings.Sites.FirstOrDefault(site=>EndpointIdentity(site)==EndpointIdentity(_activeSite));
            if(saved is null)return;
            // Host, protocol and credentials stay from the live session; only the name, file mode
            // and rules come from the saved profile.
            _activeSite=_activeSite with{Name=saved.Name,FileMode=saved.FileMode,UploadRules=saved.UploadRules,DownloadRules=saved.DownloadRules};
            _remote?.SetFileTransferMode(saved.FileMode);
            ConnectionLabel.Text=saved.Name+" · "+ProtocolLabel(saved.Protocol);
            RefreshRules();
        }
        internal static bool MatchesSite(SiteProfile site,string query)
        {
            // Case-insensitive substring match on name, host or user name; an empty query matches
            // every site.
            return site.Name.Contains(query,StringComparison.OrdinalIgnoreCase)||site.Host.Contains(query,StringComparison.OrdinalIgnoreCase)||site.UserName.Contains(query,StringComparison.OrdinalIgnoreCase);
        }
        async Task VerifySiteStarsAsync(Action<bool,string> check,Func<DependencyObject,IEnumerable<DependencyObject>> descendants)
        {
            // The original settings, session and serialized queue are captured so they can be
            // compared at the end and restored in finally.
            var settings=_settings; var remote=_remote; var active=_activeSite;
            string queue=JsonSerializer.Serialize(_journal.Document);
            var zulu=new SiteProfile{Name="Zulu",Host="z.example.invalid",Port=21,UserName="synthetic",LocalDirectory=_localPath};
            var alpha=zulu with{Id=Guid.NewGuid(),Name="Alpha"};
            var beta=zulu with{Id=Guid.NewGuid(),Name="Beta"};
            SiteManagerWindow? manager=null;
            // Waits until the dispatcher reaches ApplicationIdle, so bindings and layout from
            // earlier changes are processed before anything is checked.
            Task Settle()=>Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;
            // Single throws if the named element is missing or duplicated, which aborts the run
            // into the finally block.
            T Named<T>(string name) where T:FrameworkElement=>descendants(manager!).OfType<T>().Single(element=>element.Name==name);
            ListBox SiteList()=>descendants(manager!).OfType<ListBox>().First();
            try
            {
                // Zulu is saved first but must be listed last, which shows that the list is sorted
                // by name and not by stored order.
                await SaveSettingsAsync(settings with{Sites=[zulu,alpha,beta],LastSiteId=zulu.Id,StarredSiteIds=[]});
                manager=new SiteManagerWindow(this){Owner=this};
                manager.Show();
                await Settle();
                check(SiteList().Items.Cast<SiteManagerEntry>().Select(entry=>entry.Display).SequenceEqual(["Alpha","Beta","Zulu"]),"site-stars-default-alphabetical");
                check(!descendants(manager).OfType<Button>().Any(button=>button.Name is "MoveSiteUp" or "MoveSiteDown" or "SortSites"),"site-stars-removes-manual-order-row");
                check(Named<Button>("NewSite").Content is StackPanel content&&content.Children.OfType<Image>().Any(),"site-stars-action-button-has-icon");
                Named<TextBox>("SiteName").Text="Unsaved name";
                descendants(SiteList()).OfType<Button>().Single(button=>button.DataContext is SiteManagerEntry entry&&entry.Display==zulu.Name).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Settle();
                // Starring from the list must leave the unsaved text in the editor untouched.
                check(_settings.StarredSiteIds.Contains(zulu.Id)&&Named<TextBox>("SiteName").Text=="Unsaved name","site-stars-toggle-preserves-editor");
                Named<TextBox>("SiteName").Text=zulu.Name;
                Named<CheckBox>("StarredSitesOnly").IsChecked=true;
                check(SiteList().Items.Count==1&&((SiteManagerEntry)SiteList().Items[0]).Star.Contains('★'),"site-stars-filter-and-mark");
                Named<TextBox>("SiteSearch").Text="no-matching-site";
                check(SiteList().Items.Count==0,"site-stars-search-combines-with-filter");
                // All three sites share this user name, so one result shows that the search and
                // the star filter are combined.
                Named<TextBox>("SiteSearch").Text="synthetic";
                check(SiteList().Items.Count==1,"site-stars-search-matches-user");
                // Reads from the store instead of _settings to prove the star was written out.
                var saved=await _store.LoadAsync<AppSettings>("settings",CancellationToken.None);
                check(saved.StarredSiteIds.Contains(zulu.Id),"site-stars-persisted");
                manager.Close();
                // A short pause gives the close time to finish before the window is reopened.
                await Task.Delay(50);
                manager=new SiteManagerWindow(this){Owner=this};
                manager.Show();
                await Settle();
                check(SiteList().Items.Cast<SiteManagerEntry>().Single(entry=>entry.Display==zulu.Name).IsStarred,"site-stars-reopen-retains-star");
                SiteList().ContextMenu=manager.CreateListMenu();
                // The context menu item tagged "star-site" toggles the star, so on a starred site
                // it removes it.
                SiteList().ContextMenu.Items.OfType<MenuItem>().Single(item=>(string)item.Tag=="star-site").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Settle();
                check(!_settings.StarredSiteIds.Contains(zulu.Id),"site-stars-remove-star");
                // The queue is compared through its JSON form, so any change to the journal
                // document fails this check.
                check(_activeSite==active&&_remote==remote&&JsonSerializer.Serialize(_journal.Document)==queue,"site-stars-preserve-connection-and-queue");
            }
            finally
            {
                manager?.Close();
                await Task.Delay(50);
                // Runs even after a failed step and restores the original settings, including
                // their stars and LastSiteId.
                await SaveSettingsAsync(settings);
                RefreshSites(settings.LastSiteId);
            }
        }
        bool HasSessionOrQueuedEndpoint(EndpointKey key)
        {
            // && binds tighter than ||, so an endpoint counts if it is the active session, or if
            // any batch for it still has an entry that is neither Completed nor Canceled.
            return _activeSite is not null&&EndpointIdentity(_activeSite)==key||_journal.Document.Batches.Any(batch=>EndpointIdentity(batch.Endpoint)==key&&batch.Entries.Any(entry=>entry.Status is not (QueueStatus.Completed or QueueStatus.Canceled)));
        }
        async Task<string?> PreserveQueueCredentialsAsync(SiteProfile site)
        {
            var key=EndpointIdentity(site);
            if(!HasSessionOrQueuedEndpoint(key))return null;
            var runPasswords=_queueRunPasswords;
            // Prefers the password the current queue run already holds when it can still be
            // reused; otherwise falls back to ReusablePasswordAsync.
            string? password=runPasswords is not null&&runPasswords.TryGetValue(key,out var queued)&&CanReusePassword(site,queued)?queued:await ReusablePasswordAsync(site,CancellationToken.None);
            if(password is null)return null;
            // TryAdd keeps any password already cached for the endpoint.
            _passwords.TryAdd(key,password);
            // The ReferenceEquals check makes sure the run dictionary was not replaced during the
            // await, and the password is added only when the endpoint has entries selected for the
            // current run.
            if(runPasswords is not null&&ReferenceEquals(runPasswords,_queueRunPasswords)&&_journal.Document.Batches.Any(batch=>EndpointIdentity(batch.Endpoint)==key&&batch.Entries.Any(entry=>_queueExecutionSelection?.Contains(entry.Item.Id)??false)))
                runPasswords.TryAdd(key,password);
            return password;
        }
        async Task<string?> QueuePasswordForAsync(SiteProfile endpoint,CancellationToken token)
        {
            var key=EndpointIdentity(endpoint);
            var runPasswords=_queueRunPasswords;
            if(runPasswords is not null&&runPasswords.TryGetValue(key,out var queued)&&CanReusePassword(endpoint,queued))return queued;
            var password=await PasswordForAsync(endpoint,token);
            // The indexer overwrites an older entry, but only if the same queue run is still
            // active after the prompt.
            if(password is not null&&runPasswords is not null&&ReferenceEquals(runPasswords,_queueRunPasswords))runPasswords[key]=password;
            return password;
        }
        /// <summary>
        /// Sites can be managed while idle, or while the running operation is a queue execution.
        /// </summary>
        internal bool CanManageSavedSites=>!_closing&&(_operation is null||_queueExecutionSelection is not null);
        internal bool CanConnectSavedSite=>!_closing&&_operation is null;
        internal event EventHandler? ConnectionAvailabilityChanged;
        bool SelectedSiteIsConnected()
        {
            return !_connectionNeedsReconnect&&_remote is not null&&_activeSite is not null&&SiteSelector.SelectedItem is SiteProfile selected&&EndpointIdentity(selected)==EndpointIdentity(_activeSite);
        }
        void UpdateConnectionCommands(bool? busy=null)
        {
            // Callers can pass busy before _operation is updated; when it is null, the current
            // _operation decides.
            bool idle=!(busy??_operation is not null)&&!_closing;
            bool selected=SiteSelector.SelectedItem is SiteProfile;
            // Disabled when the selected site is already the live, connected session.
            ConnectButton.IsEnabled=idle&&selected&&!SelectedSiteIsConnected();
            ConnectButton.ToolTip=UiLanguage.Text(!selected?"请先选择站点":SelectedSiteIsConnected()?"此站点已连接":"连接所选站点");
            ConnectionOptionsButton.IsEnabled=idle&&(_activeSite is not null||selected);
            ConnectionOptionsButton.ToolTip=UiLanguage.Text("连接选项");
            ReconnectButton.IsEnabled=idle&&(_activeSite is not null||selected);
            DisconnectMenu.IsEnabled=idle&&_remote is not null;
            ManageSitesButton.IsEnabled=CanManageSavedSites;
            EditSiteMenu.IsEnabled=CanManageSavedSites&&selected;
            DeleteSiteMenu.IsEnabled=idle&&selected;
            // Raised on every update so listeners re-read CanManageSavedSites and
            // CanConnectSavedSite.
            ConnectionAvailabilityChanged?.Invoke(this,EventArgs.Empty);
        }
        void UpdateTransferCommands(bool? busy=null)
        {
            // Transfers need an idle, open window and a remote session, plus at least one selected
            // file row on the source side.
            bool ready=!(busy??_operation is not null)&&!_closing&&_remote is not null;
            UploadMenu.IsEnabled=ready&&LocalFiles.SelectedItems.OfType<FileRow>().Any();
            DownloadMenu.IsEnabled=ready&&RemoteFiles.SelectedItems.OfType<FileRow>().Any();
        }
        ContextMenu CreateConnectionMenu()
        {
            // Refreshes the buttons first, because the menu items copy their enabled state from
            // ReconnectButton and DisconnectMenu.
            UpdateConnectionCommands();
            var menu=new ContextMenu{PlacementTarget=ConnectionOptionsButton,Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom};
            var reconnect=new MenuItem{Header=UiLanguage.Text("重新连接"),Icon=ActionIcon("refresh"),IsEnabled=ReconnectButton.IsEnabled};
            reconnect.Click+=ReconnectClick;
            var disconnect=new MenuItem{Header=UiLanguage.Text("断开当前连接"),Icon=ActionIcon("x-circle"),IsEnabled=DisconnectMenu.IsEnabled};
            disconnect.Click+=DisconnectClick;
            menu.Items.Add(reconnect);
            menu.Items.Add(disconnect);
            return menu;
        }
        void ConnectionOptionsClick(object sender,RoutedEventArgs e)
        {
            if(_operation is not null||_closing)return;
            // The menu is rebuilt on every click, so its items reflect the state at that moment.
            ConnectionOptionsButton.ContextMenu=CreateConnectionMenu();
            ConnectionOptionsButton.ContextMenu.IsOpen=true;
        }
    }
