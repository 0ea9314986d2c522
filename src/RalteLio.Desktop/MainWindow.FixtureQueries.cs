/*
 * Helpers for the main window: size formatting, Chinese labels for skip-reason codes, and
 * hit-testing grid rows. Lookups and selection tie queue rows to journal entries by item id. Other
 * helpers simulate a Space key press in the queue grid, poll the site manager until idle, walk
 * visual and logical trees, and count queue statuses.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalteLio.Core;
using RalteLio.Protocols;
using RalteLio.Persistence;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Uses binary steps of 1024 with culture-formatted numbers. For example, 1536 gives "1.5 KB",
    /// 1023 gives "1,023 B", and null gives a dash.
    /// </summary>
    private static string FormatSize(long? size) => size is null ? "—" : size.Value switch
    {
        < 1024L => $"{size:N0} B",
        < 1024L * 1024L => $"{size.Value / 1024d:N1} KB",
        < 1024L * 1024L * 1024L => $"{size.Value / 1048576d:N1} MB",
        _ => $"{size.Value / 1073741824d:N1} GB"
    };
    private static FileRow? ClickedRow(MouseButtonEventArgs e)
    {
        // Climbs from the clicked element toward the root until a DataGridRow is found.
        for (var source = e.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is DataGridRow row)
            {
                return row.Item as FileRow;
            }

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so the climb stops at
            // content elements such as text runs instead of throwing.
            if (source is not (Visual or System.Windows.Media.Media3D.Visual3D))
            {
                return null;
            }
        }

        return null;
    }
    /// <summary>
    /// Any code not listed here falls through to the generic "needs further checking" label.
    /// </summary>
    private static string ReasonLabel(string reason) => reason switch
    {
        "excluded-by-rule" => "匹配排除规则",
        "reparse-point" => "跳过链接或重解析点",
        "source-unreadable" => "源路径不可读取",
        "invalid-selection" => "选择项无效",
        "invalid-or-unreadable-selection" => "选择项无效或不可读取",
        "scan-failed" => "扫描失败：文件可能已变化、被占用或无访问权限",
        "multiple-sources-same-target" => "多个本地项目映射到相同远端路径",
        "file-blocks-target-directory" => "文件占用了其他项目需要的目标目录路径",
        _ => "项目需要进一步检查"
    };
    private bool IsEntryCompleted(QueueEntry entry) => this.FindQueueEntry(entry.Item.Id).Status==QueueStatus.Completed;
    private bool IsEntryListed(QueueEntry entry) => QueueRows.Items.Cast<QueueRow>().Any(row => row.ItemId==entry.Item.Id);
    /// <summary>
    /// Single throws if the id is absent from every batch, or if it appears more than once.
    /// </summary>
    private QueueEntry FindQueueEntry(Guid id)=>_journal.Document.Batches.SelectMany(batch=>batch.Entries).Single(entry=>entry.Item.Id==id);
    /// <summary>
    /// Clears the selection first, so afterwards exactly the rows whose ids are in the set are
    /// selected.
    /// </summary>
    private void SelectQueueRows(IReadOnlySet<Guid> ids){QueueRows.UnselectAll();foreach(var row in QueueRows.Items.Cast<QueueRow>().Where(row=>ids.Contains(row.ItemId)))QueueRows.SelectedItems.Add(row);}
    private void ShowBottomTab(TabItem tab){BottomTabs.SelectedItem=tab;RefreshQueue();}
    private MenuItem QueueMenuItem(string tag) => QueueRows.ContextMenu.Items.OfType<MenuItem>().Single(item=>(string)item.Tag==tag);
    private void PressSpaceInQueue(Action<bool, string> check)
    {
        QueueRows.Focus();
        // Raises a synthetic PreviewKeyDown for Space on the focused grid. The check callback
        // receives whether a handler consumed it, plus a label ending in the current selection
        // count.
        var args=new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(QueueRows)!,Environment.TickCount,Key.Space){RoutedEvent=Keyboard.PreviewKeyDownEvent};
        QueueRows.RaiseEvent(args);
        check(args.Handled, "queue-delete-key-consumed-by-queue-" + QueueRows.SelectedItems.Count.ToString());
    }
    private HashSet<Guid> QueueRowIds()=>QueueRows.Items.Cast<QueueRow>().Select(row=>row.ItemId).ToHashSet();

    internal static async Task WaitUntilIdle(SiteManagerWindow manager)
    {
        // Polls every 20 ms for up to 8 seconds, and refreshes the layout once the manager reports
        // it is no longer busy.
        var deadline=DateTime.UtcNow.AddSeconds(8);
        do{await Task.Delay(20);if(!manager.IsBusy){manager.UpdateLayout();return;}}while(DateTime.UtcNow<deadline);
        throw new TimeoutException("Site transfer editor did not become idle.");
    }
    internal static IEnumerable<DependencyObject> EnumerateDescendants(DependencyObject parent)
    {
        // The ConnectionTabs control is walked through each tab's logical content instead of its
        // visual children, so pages of tabs not currently shown are reached as well.
        if(parent is TabControl{Name:"ConnectionTabs"}connectionTabs)
        {
            foreach(TabItem tab in connectionTabs.Items)
            foreach(var child in EnumerateLogicalTree((DependencyObject)tab.Content))yield return child;
            yield break;
        }
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++)
        {
            var child=VisualTreeHelper.GetChild(parent,i);yield return child;
            foreach(var nested in EnumerateDescendants(child))yield return nested;
        }
    }
    internal static IEnumerable<DependencyObject> EnumerateLogicalTree(DependencyObject parent)
    {
        // Unlike the visual walk, this yields the starting element itself before its descendants.
        yield return parent;
        foreach(var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        foreach(var nested in EnumerateLogicalTree(child))yield return nested;
    }
    /// <summary>
    /// Counting Pending also counts ResumePending entries, so resumable items appear among the
    /// pending ones.
    /// </summary>
    private static int CountStatus(QueueStatus status, IEnumerable<QueueStatus> statuses)=>statuses.Count(value=>value==status||status==QueueStatus.Pending&&value==QueueStatus.ResumePending);
    private static int CountEntries(QueueStatus status, IEnumerable<QueueEntry> entries)=>entries.Count(entry=>entry.Status==status||status==QueueStatus.Pending&&entry.Status==QueueStatus.ResumePending);
    private void ShowTabAndLayout(TabItem tab){BottomTabs.SelectedItem=tab;RefreshQueue();UpdateLayout();}
}
