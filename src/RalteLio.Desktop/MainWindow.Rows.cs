/*
 * Defines the main window's nested helper types: row records behind the queue, file, preview and
 * log lists, a local folder tree node that loads its children on demand, a sliding-window transfer
 * rate meter, and a scope that runs an action when disposed. SelectQueueItem selects the queue row
 * that matches a queue item id.
 */
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;
namespace RalteLio.Desktop;
public partial class MainWindow
{
    private void SelectQueueItem(Guid id)
    {
        // Clearing first leaves only the matched row selected; Single throws if no row, or more
        // than one row, carries the id.
        QueueRows.UnselectAll();
        QueueRows.SelectedItem = QueueRows.Items.Cast<QueueRow>().Single(row => row.ItemId == id);
    }

    private sealed class MissingConnectionPasswordException : InvalidOperationException;
    private sealed record FileDrag(object Owner, bool Local, string LocalRoot, string RemoteRoot, object Session, string[] Names);
    private sealed class TransferRateMeter
    {
        private readonly Queue<(TimeSpan Time, long Bytes)> _samples = new();
        public double Sample(TimeSpan time, long bytes)
        {
            // A timestamp or byte count lower than the last sample means the counters restarted,
            // so the old window is dropped.
            if (_samples.Count > 0 && (time < _samples.Last().Time || bytes < _samples.Last().Bytes)) _samples.Clear();
            _samples.Enqueue((time, bytes));
            while (_samples.Count > 1 && time - _samples.Peek().Time > TimeSpan.FromSeconds(3)) _samples.Dequeue();
            var first = _samples.Peek();
            // With first sample (0 s, 0) and current (2 s, 1000), the result is 1000 / 2 = 500
            // bytes per second; a lone sample gives 0.
            return time > first.Time ? (bytes - first.Bytes) / (time - first.Time).TotalSeconds : 0;
        }
    }

    /// <summary>
    /// Each Dispose call runs the action again; nothing guards against repeats.
    /// </summary>
    private sealed class ProgressScope(Action dispose) : IDisposable { public void Dispose() => dispose(); }
    private sealed record QueueRow(Guid BatchId, Guid ItemId, string Status, string Direction, string Site, string Path, string Target, string Detail);
    private sealed class LocalTreeNode : TreeViewItem
    {
        public string DirectoryPath { get; }
        public bool ChildrenLoaded { get; set; }
        public Task? Loading { get; set; }

        public LocalTreeNode(string label, string path)
        {
            DirectoryPath = path;
            ToolTip = path;

            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = "▰",
                Foreground = new SolidColorBrush(Color.FromRgb(205, 157, 35)),
                Margin = new Thickness(0, 0, 5, 0)
            });
            content.Children.Add(new TextBlock { Text = label });

            Header = content;
            // A disabled placeholder child makes the node show as expandable before any real
            // children are added.
            Items.Add(new TreeViewItem { Header = UiLanguage.Text("展开以读取…"), IsEnabled = false });
        }
    }
    private sealed record LogLine(string Text, Brush Color, string Kind);
    private sealed record FileRow(string Name, string FullPath, bool IsDirectory, string Kind, string Size, string Modified)
    {
        /// <summary>
        /// FindResource throws if no "Bi-" resource exists for the computed icon name.
        /// </summary>
        public ImageSource FileIcon => (ImageSource)Application.Current.FindResource("Bi-" + FileIconName(Name, IsDirectory));
        public long? Bytes { get; init; }
        public string KindText => UiLanguage.Text(Kind);
    }

    private sealed record PreviewRow(string Status, string Path, string Size, string Reason);
}
