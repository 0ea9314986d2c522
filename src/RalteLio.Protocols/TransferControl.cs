/*
 * Lets one object pause, throttle and observe every stream wrapped while it is active in the
 * current async flow. Activate stores the control in an AsyncLocal, so code that opens streams
 * only calls Wrap and needs no reference to it. Before each chunk the wrapping stream waits while
 * the control is paused and shortens the chunk under a limit. After each chunk it publishes a
 * fresh progress snapshot and sleeps until the bytes moved fit the rate. Callers on other threads
 * read Progress and set the limit without locking.
 */
using System.Diagnostics;

namespace RalteLio.Protocols;

/// <summary>
/// Pause, resume and a live bytes-per-second limit for the transfer streams opened while this control is
/// active (<see cref="Activate"/>), with the latest progress snapshot of the current stream.
/// </summary>
public sealed class TransferControl
{
    /// <summary>
    /// The value flows into code awaited or started after Activate, but a change made inside a
    /// child flow does not reach its parent.
    /// </summary>
    private static readonly AsyncLocal<TransferControl?> Current = new();
    private readonly object _sync = new();
    /// <summary>
    /// Non-null means paused; completing it on resume releases every waiting stream at once.
    /// </summary>
    private TaskCompletionSource? _paused;
    private TransferProgress? _progress;
    private long _bytesPerSecond;

    /// <summary>0 means unlimited; may change while a stream runs.</summary>
    public long BytesPerSecond { get => Interlocked.Read(ref _bytesPerSecond); set => Interlocked.Exchange(ref _bytesPerSecond, Math.Max(0, value)); }

    public TransferProgress? Progress => Volatile.Read(ref _progress);

    public bool IsPaused { get { lock (_sync) { return _paused is not null; } } }

    /// <summary>
    /// ??= keeps one completion source across repeated Pause calls. Asynchronous continuations keep
    /// Resume's caller from running stream code inline.
    /// </summary>
    public void Pause() { lock (_sync) { _paused ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); } }

    public void Resume()
    {
        TaskCompletionSource? paused;
        // The swap happens under the lock, and the completion outside it, so waiters never resume
        // while the lock is held.
        lock (_sync) { paused = _paused; _paused = null; }
        paused?.TrySetResult();
    }

    /// <summary>Returns once the control is not paused.</summary>
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        // The loop re-checks after each wake because a Pause right after Resume installs a new
        // source. Cancellation ends the wait with OperationCanceledException.
        while (true)
        {
            Task wait;
            lock (_sync) { if (_paused is null) { return; } wait = _paused.Task; }
            await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Makes this the control for streams wrapped in the current async flow until the scope is disposed.</summary>
    public IDisposable Activate()
    {
        var previous = Current.Value;
        Current.Value = this;
        // Restoring the previous control lets nested activations unwind in order.
        return new Scope(() => Current.Value = previous);
    }

    /// <summary>Wraps a transfer stream under the active control; without one the stream is returned as it is.</summary>
    public static Stream Wrap(Stream inner, string operation, long? length = null) =>
        Current.Value is { } control ? new ControlledStream(inner, control, operation, length ?? (inner.CanSeek ? inner.Length : null)) : inner;

    private sealed class Scope(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;
        /// <summary>
        /// Exchange makes a second Dispose a no-op.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }

    private sealed class ControlledStream : Stream
    {
        private readonly Stream _inner;
        private readonly TransferControl _control;
        private readonly string _operation;
        private readonly long? _length;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Stopwatch _window = new();
        /// <summary>
        /// Rate the current window began with, bytes counted in it, and total bytes moved through
        /// this stream.
        /// </summary>
        private long _windowRate, _windowBytes, _processed;

        public ControlledStream(Stream inner, TransferControl control, string operation, long? length)
        {
            (_inner, _control, _operation, _length) = (inner, control, operation, length);
            // Reporting here shows the stream at zero bytes before the first chunk.
            Report();
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => _inner.SetLength(value);
        public override void Flush() => _inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

        /// <summary>
        /// Synchronous calls block on the async path, so pause and limit apply to them too.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var count = await GateAsync(buffer.Length, cancellationToken).ConfigureAwait(false);
            // The inner stream may return fewer bytes than asked, so throttling counts only what
            // was actually read.
            var read = await _inner.ReadAsync(buffer[..count], cancellationToken).ConfigureAwait(false);
            await ThrottleAsync(read, cancellationToken).ConfigureAwait(false);
            return read;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // A write is split because the gate may allow fewer bytes than the buffer holds.
            while (!buffer.IsEmpty)
            {
                var count = await GateAsync(buffer.Length, cancellationToken).ConfigureAwait(false);
                await _inner.WriteAsync(buffer[..count], cancellationToken).ConfigureAwait(false);
                buffer = buffer[count..];
                await ThrottleAsync(count, cancellationToken).ConfigureAwait(false);
            }
        }

        // Waits while paused; under a limit, moves at most a tenth of a second's worth of bytes at once.
        private async Task<int> GateAsync(int count, CancellationToken cancellationToken)
        {
            // Resetting the window keeps paused time from counting as budget, which would
            // otherwise allow a burst after resume.
            if (_control.IsPaused) { await _control.WaitAsync(cancellationToken).ConfigureAwait(false); _window.Reset(); }
            var rate = _control.BytesPerSecond;
            // At 100,000 B/s a 65,536-byte request becomes 10,000 bytes. At 5 B/s, 5/10 = 0 is
            // clamped to 1. Without a limit the full count passes.
            return rate > 0 && count > 0 ? (int)Math.Clamp(rate / 10, 1, count) : count;
        }

        private async Task ThrottleAsync(int count, CancellationToken cancellationToken)
        {
            _processed += count;
            Report();
            var rate = _control.BytesPerSecond;
            if (rate <= 0 || count <= 0) { _window.Reset(); return; }
            // A new limit, or a window stopped by a pause or an unlimited period, starts counting
            // afresh.
            if (rate != _windowRate || !_window.IsRunning) { _windowRate = rate; _windowBytes = 0; _window.Restart(); }
            _windowBytes += count;
            // At 10,000 B/s with 20,000 bytes in the window, the target is 2 s. If 1.5 s have
            // elapsed, the stream sleeps 0.5 s.
            var due = TimeSpan.FromSeconds((double)_windowBytes / rate) - _window.Elapsed;
            if (due > TimeSpan.Zero) { await Task.Delay(due, cancellationToken).ConfigureAwait(false); }
        }

        /// <summary>
        /// Position is taken from a seekable inner stream and otherwise from the byte count.
        /// </summary>
        private void Report() => Volatile.Write(ref _control._progress,
            new TransferProgress(_operation, _inner.CanSeek ? _inner.Position : _processed, _length, _processed, _clock.Elapsed));

        protected override void Dispose(bool disposing)
        {
            // Disposing the wrapper also disposes the wrapped stream.
            if (disposing) { _inner.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
