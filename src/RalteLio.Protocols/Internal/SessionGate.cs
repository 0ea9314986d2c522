/*
 * Serializes every call on one protocol session with a one-slot semaphore: an operation awaits
 * EnterAsync and disposes the returned handle to free the slot. DisposeAsync takes the same slot,
 * so teardown waits for the running operation, and later entries fail.
 */
using System;
using System.Threading;

namespace RalteLio.Protocols;

/// <summary>
/// Single protocol-session executor. Protocol clients themselves are not
/// concurrency-safe, so every operation waits for exclusive access.
/// </summary>
internal sealed class SessionGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    public async ValueTask<IDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Checked after the slot is acquired, so a caller queued behind DisposeAsync sees the
        // disposal and gives the slot back before throwing.
        if (_disposed)
        {
            _gate.Release();
            throw new ObjectDisposedException(nameof(IRemoteFileSystem));
        }
        return new Releaser(_gate);
    }

    public async ValueTask DisposeAsync(Action dispose)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            dispose();
        }
        finally
        {
            _gate.Release();
        }
    }

    private sealed class Releaser : IDisposable
    {
        private SemaphoreSlim? _gate;

        public Releaser(SemaphoreSlim gate) => _gate = gate;

        /// <summary>
        /// The field is cleared before release, so disposing the same handle twice frees the slot
        /// only once.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
