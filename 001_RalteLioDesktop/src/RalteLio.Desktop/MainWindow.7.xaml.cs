using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;
using WpfMessageBox = System.Windows.MessageBox;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using PasswordBox = System.Windows.Controls.PasswordBox;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class cr
    {
        internal void bgj(object a, EventArgs c)
        {
            ConnectionDialog d = Enumerable.FirstOrDefault(Enumerable.OfType<ConnectionDialog>(Application.Current.Windows));
            if (d == null)
            {
                return;
            }

            addTimer.Stop();
            d.RecognizeAddress("ftpes://" + Uri.EscapeDataString(profile.UserName) + ":" + Uri.EscapeDataString(password) + "@127.0.0.1:" + profile.Port);
            Enumerable.Single(Enumerable.OfType<WpfControls.TabControl>(MainWindow.rj(d))).SelectedIndex = 1;
            Enumerable.Single(Enumerable.OfType<CheckBox>(MainWindow.rj(d)), (CheckBox box) => (string)box.Content == "保存为站点").IsChecked = true;
            d.UpdateLayout();
            Enumerable.Single(Enumerable.OfType<TextBox>(MainWindow.rj(d)), (TextBox box) => box.Name == "LocalStartDirectory").Text = local;
            Enumerable.Single(Enumerable.OfType<TextBox>(MainWindow.rj(d)), (TextBox box) => box.Name == "SiteName").Text = profile.Name;
            Enumerable.Single(Enumerable.OfType<TextBox>(MainWindow.rj(d)), (TextBox box) => box.Name == "ServerFingerprint").Text = profile.ExpectedTlsCertificateSha256;
            Enumerable.Single(Enumerable.OfType<CheckBox>(MainWindow.rj(d)), (CheckBox box) => ((string)box.Content)?.StartsWith("记住密码") ?? false).IsChecked = true;
            addedThroughDialog = true;
            Enumerable.Single(Enumerable.OfType<Button>(MainWindow.rj(d)), (Button button) => button.Name == "ConfirmConnection").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        internal void bgk(object a, EventArgs c)
        {
            PasswordDialog passwordDialog = Enumerable.FirstOrDefault(Enumerable.OfType<PasswordDialog>(Application.Current.Windows));
            if (passwordDialog == null)
            {
                return;
            }

            passwordTimer.Stop();
            StackPanel stackPanel = (StackPanel)((ScrollViewer)passwordDialog.Content).Content;
            bgg.bge(Enumerable.Single(Enumerable.OfType<CheckBox>(stackPanel.Children)).IsChecked ?? false, "desktop-queue-password-remembers-by-default");
            Enumerable.Single(Enumerable.OfType<Button>(Enumerable.Single(Enumerable.OfType<StackPanel>(stackPanel.Children)).Children), (Button button) => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            bgg.bge(passwordDialog.IsVisible && passwordDialog.Password == null && Enumerable.Any(Enumerable.OfType<TextBlock>(stackPanel.Children), (TextBlock text) => text.Name == "PasswordError" && text.Visibility == Visibility.Visible), "desktop-empty-password-submit-stays-open-with-inline-error");
            Enumerable.Single(Enumerable.OfType<PasswordBox>(stackPanel.Children)).Password = password;
            Enumerable.Single(Enumerable.OfType<Button>(Enumerable.Single(Enumerable.OfType<StackPanel>(stackPanel.Children)).Children), (Button button) => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        internal void bgl(object a, EventArgs c)
        {
            ConnectionDialog connectionDialog = Enumerable.FirstOrDefault(Enumerable.OfType<ConnectionDialog>(Application.Current.Windows));
            if (connectionDialog != null)
            {
                editDialogAppeared = true;
                connectionDialog.Close();
            }
        }

        internal bool bgm(QueueBatch batch)
        {
            return batch.Id == deferredBatchId;
        }

        internal bool bgn(TransferItem item)
        {
            return item.LocalPath.StartsWith(dropFolder, StringComparison.Ordinal);
        }

        internal void bgo(object a, EventArgs c)
        {
            ConflictDialog conflictDialog = Enumerable.FirstOrDefault(Enumerable.OfType<ConflictDialog>(Application.Current.Windows));
            if (conflictDialog != null)
            {
                Button overwriteButton = Enumerable.FirstOrDefault(Enumerable.OfType<Button>(MainWindow.rj(conflictDialog)), (Button button) => button.Content as string == "覆盖");
                if (overwriteButton != null)
                {
                    answered = true;
                    answerTimer.Stop();
                    overwriteButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }

            if (DateTimeOffset.UtcNow > dialogDeadline)
            {
                answerTimer.Stop();
                conflictDialog?.Close();
                bgg.bgd.bga._operation?.Cancel();
            }
        }

        internal bool bgp(LocalTreeNode node)
        {
            return node.DirectoryPath == Path.Combine(local, "web");
        }

        internal bool bgq(LocalTreeNode node)
        {
            return node.DirectoryPath != Path.Combine(local, "icon-file.txt");
        }

        internal bool bgr(LocalTreeNode node)
        {
            return node.DirectoryPath == Path.Combine(local, "web");
        }

        internal bool bgs(QueueEntry entry)
        {
            return removedIds.Contains(entry.Item.Id);
        }

        internal async Task bgt(TransferDirection direction, bool inherit)
        {
            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100.0)
            };
            timer.Tick += (object sender, EventArgs e) =>
            {
                RulesDialog rulesDialog = Enumerable.FirstOrDefault(Enumerable.OfType<RulesDialog>(Application.Current.Windows), (RulesDialog window) => window.Title.StartsWith(offlineSite.Name));
                if (rulesDialog == null)
                {
                    return;
                }

                timer.Stop();
                Enumerable.Single(Enumerable.OfType<ComboBox>(MainWindow.rj(rulesDialog)), (ComboBox box) => box.Name == "ConflictPolicy").SelectedValue = direction == TransferDirection.Download ? ConflictPolicy.SizeDiffersOrNewer : ConflictPolicy.Overwrite;
                Enumerable.Single(Enumerable.OfType<TextBox>(MainWindow.rj(rulesDialog)), (TextBox box) => box.Name == "ExclusionDirectoryName").Text = "cache";
                Enumerable.Single(Enumerable.OfType<CheckBox>(MainWindow.rj(rulesDialog)), (CheckBox box) => box.Name == "InheritRules").IsChecked = inherit;
                rulesDialog.UpdateLayout();
                if (direction == TransferDirection.Download && !inherit)
                {
                    RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)Math.Ceiling(rulesDialog.ActualWidth), (int)Math.Ceiling(rulesDialog.ActualHeight), 96.0, 96.0, PixelFormats.Pbgra32);
                    renderTargetBitmap.Render(rulesDialog);
                    PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
                    pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                    using FileStream stream = File.Create(Path.Combine(bgg.bgd.testDirectory, "site-rules.png"));
                    pngBitmapEncoder.Save(stream);
                }

                Enumerable.Single(Enumerable.OfType<Button>(MainWindow.rj(rulesDialog)), (Button button) => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            timer.Start();
            try
            {
                await bgg.bgd.bga.EditSiteRulesAsync(offlineSite, direction, bgg.bgd.bga);
            }
            finally
            {
                timer.Stop();
            }
        }

        internal bool bgv(SiteProfile site)
        {
            return site.Id == offlineSite.Id;
        }

        internal bool bgw(SiteProfile site)
        {
            return site.Id == offlineSite.Id;
        }

        internal bool bgx(SiteProfile site)
        {
            return site.Id == offlineSite.Id;
        }

        internal bool bgy(SiteProfile site)
        {
            return site.Id == offlineSite.Id;
        }

        internal bool bgz(QueueEntry entry)
        {
            return entry.Item.Id == dropped.Item.Id;
        }

        internal bool bha(QueueEntry entry)
        {
            return unfinishedBeforeClear.TryGetValue(entry.Item.Id, out var key) && entry.Status == key;
        }
    }

    private sealed class cs
    {
        public QueueEntry interrupted;

        internal bool bhb(QueueRow row)
        {
            return row.ItemId == interrupted.Item.Id;
        }
    }

    private sealed class ct
    {
        public bool approve;

        public Func<Button, bool> bhc;
    }

    private sealed class cu
    {
        public bool clicked;

        public DispatcherTimer timer;

        public ct bhe;

        internal void bhf(object a, EventArgs c)
        {
            RemoteDeleteDialog remoteDeleteDialog = Enumerable.FirstOrDefault(Enumerable.OfType<RemoteDeleteDialog>(Application.Current.Windows));
            if (remoteDeleteDialog == null)
            {
                return;
            }

            Button choice = Enumerable.FirstOrDefault(Enumerable.OfType<Button>(MainWindow.rj(remoteDeleteDialog)), bhe.bhc ??= ((Button button) => (string)button.Content == (bhe.approve ? "删除" : "取消")));
            if (choice != null)
            {
                clicked = true;
                timer.Stop();
                choice.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
    }

    private sealed class cv
    {
        public bool approve;

        public Func<Button, bool> bhg;
    }

    private sealed class cw
    {
        public bool seen;

        public DispatcherTimer timer;

        public cv bhi;

        internal void bhj(object a, EventArgs c)
        {
            RemoteDeleteDialog dialog = Enumerable.FirstOrDefault(Enumerable.OfType<RemoteDeleteDialog>(Application.Current.Windows));
            if (dialog == null)
            {
                return;
            }

            seen = Enumerable.Any(Enumerable.OfType<TextBox>(MainWindow.rj(dialog)), (TextBox box) => box.Text.Contains("/web/main.txt"));
            Button choice = Enumerable.First(Enumerable.OfType<Button>(MainWindow.rj(dialog)), bhi.bhg ??= ((Button button) => (string)button.Content == (bhi.approve ? "删除" : "取消")));
            timer.Stop();
            choice.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }

    private sealed class cy
    {
        public MainWindow bhm;

        public Action<bool, string> check;

        internal async Task bhn(MenuItem command)
        {
            int batchCount = bhm._journal.Document.Batches.Count;
            command.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25.0));
            while (bhm._operation != null || bhm._journal.Document.Batches.Count == batchCount)
            {
                await Task.Delay(25, timeout.Token);
                await bhm.Dispatcher.InvokeAsync(delegate
                {
                }, DispatcherPriority.ApplicationIdle);
            }

            check(Enumerable.All(Enumerable.Last(bhm._journal.Document.Batches).Entries, (QueueEntry entry) => entry.Status == QueueStatus.Completed), "desktop-menu-transfer-completed-" + command.Name);
        }
    }

    private sealed partial class dc
    {
        public MainWindow bht;

        public SiteProfile site;

        public Func<SiteProfile, bool> bhu;

        public Func<EndpointKey, bool> bhv;

        [global::System.Runtime.CompilerServices.AsyncStateMachine(typeof(nl))]
        internal Task bhw(CancellationToken token)
        {
            var a = new nl
            {
                dlj = global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create(),
                dlk = this,
                token = token,
                dli = -1,
            };
            a.dlj.Start(ref a);
            return a.dlj.Task;
        }

        internal bool bhx(SiteProfile saved)
        {
            return saved.Id != site.Id;
        }

        internal bool bhy(EndpointKey key)
        {
            return key.Id == site.Id;
        }

        [StructLayout(LayoutKind.Auto)]
        internal partial struct nl : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int dli;

            public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder dlj;

            public dc dlk;

            public CancellationToken token;

            private global::System.Runtime.CompilerServices.TaskAwaiter dll;
        }
    }
}
