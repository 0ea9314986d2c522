/*
 * Keeps named JSON documents in one folder, one file per name. Load, save and delete on the same
 * name wait on a per-name semaphore, created on first use, so they run one at a time while
 * different names proceed in parallel. A load deserializes and then validates. A save validates
 * first, writes a .tmp file beside the target, flushes it to disk and moves it over the target.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace RalteLio.Persistence;

/// <summary>One JSON document per name, <c>&lt;DirectoryPath&gt;/&lt;name&gt;.json</c>. A save is written aside and then
/// replaces the document, so a save that fails leaves the previous document as it was.</summary>
public sealed class StateStore : IDisposable
{
    /// <summary>
    /// Internal so SiteArchive serializes with the same options as the stored documents.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);

    /// <param name="directory">null: the per-user folder %LOCALAPPDATA%\RalteLio.</param>
    public StateStore(string? directory = null)
    {
        // The path is made absolute once here, so a later change of the current directory does not
        // move the store.
        DirectoryPath = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteLio"));
        Directory.CreateDirectory(DirectoryPath);
    }

    public string DirectoryPath { get; }

    /// <summary>The document, or null when it does not exist. Unreadable or invalid documents throw and are left untouched.</summary>
    public async Task<T?> LoadAsync<T>(string name, CancellationToken cancellationToken = default) where T : class, IStateDocument
    {
        var gate = Gate(name);
        // The try starts only after the gate is taken, so a wait cancelled before entry never
        // releases a gate it does not hold.
        await gate.WaitAsync(cancellationToken);
        try
        {
            FileStream stream;
            // Only a missing file or folder means "no document". Other open errors, such as access
            // denied, propagate.
            try { stream = new FileStream(PathOf(name), FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
            await using (stream)
            {
                // A file holding the JSON literal null deserializes to null, so it is turned into
                // an error rather than read as absent.
                var document = await JsonSerializer.DeserializeAsync<T>(stream, Json, cancellationToken)
                    ?? throw new JsonException($"The state document '{name}' is empty.");
                document.Validate();
                return document;
            }
        }
        finally { gate.Release(); }
    }

    public async Task SaveAsync<T>(string name, T document, CancellationToken cancellationToken = default) where T : class, IStateDocument
    {
        ArgumentNullException.ThrowIfNull(document);
        // Validation runs before the gate and before any file is touched, so an invalid document
        // never reaches the disk.
        document.Validate();
        var gate = Gate(name);
        await gate.WaitAsync(cancellationToken);
        string path = PathOf(name), temp = path + ".tmp";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await JsonSerializer.SerializeAsync(stream, document, Json, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flush(true) asks the OS to write the temp file through to disk before the move
                // makes it the live document.
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            // After a failed or cancelled write this removes the partial temp file. After success
            // the move has already consumed it.
            if (File.Exists(temp)) File.Delete(temp);
            gate.Release();
        }
    }

    /// <summary>Removes the document; nothing happens when it does not exist.</summary>
    public async Task DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        var gate = Gate(name);
        await gate.WaitAsync(cancellationToken);
        // File.Delete does not throw for a missing file, which keeps delete a no-op when there is
        // nothing saved.
        try { File.Delete(PathOf(name)); }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        foreach (var gate in _gates.Values) gate.Dispose();
    }

    SemaphoreSlim Gate(string name) => _gates.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
    string PathOf(string name) => Path.Combine(DirectoryPath, name + ".json");
}
