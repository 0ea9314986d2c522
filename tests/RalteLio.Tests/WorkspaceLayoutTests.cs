/*
 * Round-trips a WorkspaceLayout through a StateStore kept in a fresh temp folder, then hand-writes
 * the backing JSON with a value the store refuses and checks that both loading it and saving a
 * malformed layout throw JsonException while the file keeps its content.
 */
using System.Text.Json;
using RalteLio.Persistence;

namespace RalteLio.Tests;

/// <summary>The window layout saved on close comes back at start; a layout the window never writes is refused and left in place.</summary>
public sealed class WorkspaceLayoutTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own uniquely named temp folder, so stores never share files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("raltelio-layout-").FullName;

    /// <summary>
    /// Recursive delete also removes the layout.json the store wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task SavedLayoutIsRestoredAndAnOutOfRangeOneIsRefusedWithoutTouchingTheFile()
    {
        using var store = new StateStore(_folder);
        await store.SaveAsync("layout", new WorkspaceLayout
        {
            SplitLog = true, LocalFraction = 0.3, QueueFraction = 0.7, QueueHeight = 300, TreeWidth = 180,
            LocalColumns = [260, 90, 80, 140], RemoteColumns = [250, 90, 80, 140], QueueColumns = [90, 60, 110, 220, 220, 300]
        });
        var restored = await store.LoadAsync<WorkspaceLayout>("layout");
        Assert.True(restored!.SplitLog);
        Assert.Equal((0.3, 0.7, 300d, 180d), (restored.LocalFraction, restored.QueueFraction, restored.QueueHeight, restored.TreeWidth));
        Assert.Equal([250d, 90, 80, 140], restored.RemoteColumns);

        // The "layout" key is stored in this file, so writing it directly skips the save path.
        var file = Path.Combine(_folder, "layout.json");
        File.WriteAllText(file, """{"LocalFraction":0.95,"QueueHeight":300,"TreeWidth":180}""");
        await Assert.ThrowsAsync<JsonException>(() => store.LoadAsync<WorkspaceLayout>("layout"));
        // A one-entry QueueColumns is refused before anything is written, since the next assertion
        // still finds 0.95 in the file.
        await Assert.ThrowsAsync<JsonException>(() => store.SaveAsync("layout", new WorkspaceLayout { QueueColumns = [10] }));
        Assert.Contains("0.95", File.ReadAllText(file));
    }
}
