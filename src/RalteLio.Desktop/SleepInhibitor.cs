using System.Runtime.InteropServices;
using System.Windows;

namespace RalteLio.Desktop;

/// <summary>Keeps Windows awake while the queue runs, through a system-required power request that names the reason.</summary>
internal sealed class SleepInhibitor
{
    /// <summary>The request's lease; null when Windows refuses it (the caller then asks the user to keep the computer awake).</summary>
    public IAsyncDisposable? Acquire(Window owner, string reason)
    {
        // Version 0 and flag 1 pick the simple reason string, so the window title and reason are
        // recorded as the request's reason.
        var context = new ReasonContext { Version = 0, Flags = 1, SimpleReasonString = $"{owner.Title}: {reason}" };
        var handle = PowerCreateRequest(ref context);
        // Failure can come back as zero or as -1; either way no request exists.
        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) return null;
        if (PowerSetRequest(handle, SystemRequired)) return new Lease(handle);
        // No lease owns the handle on this path, so it is closed here.
        CloseHandle(handle);
        return null;
    }

    private sealed class Lease(IntPtr handle) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            PowerClearRequest(handle, SystemRequired);
            CloseHandle(handle);
            return ValueTask.CompletedTask;
        }
    }

    private const int SystemRequired = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr PowerCreateRequest(ref ReasonContext context);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PowerSetRequest(IntPtr handle, int type);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PowerClearRequest(IntPtr handle, int type);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
}
