/*
 * Measures public internet traffic for the rate meter by sniffing through its own receive-only
 * WinDivert handle, whose copies never need re-injecting. Start opens the handle and launches one
 * long-running loop that passes each packet classified as public, with its direction and length,
 * to InternetRateMeter.Record. Stop cancels, shuts the handle down so a blocked receive returns,
 * waits briefly for the loop and then closes the handle. Start and Stop run under one lock, and
 * the loop takes the handle and token as arguments rather than reading the fields.
 */
using System.Runtime.InteropServices;
using MelroZo.WebFilter.Core.Bandwidth;
using MelroZo.WebFilter.Core.WinDivert;
using static MelroZo.WebFilter.Core.WinDivert.Native;

namespace MelroZo.WebFilter.Core.Engine;

/// <summary>
/// Read-only WinDivert sniff that feeds public internet traffic into <see cref="InternetRateMeter"/>,
/// independent of the shaping done by <see cref="FilterEngine"/>.
/// </summary>
public sealed class InternetSpeedTap : IDisposable
{
    private IntPtr _handle = InvalidHandle;
    private CancellationTokenSource? _cts;
    private Task? _task;
    private bool _disposed;
    private readonly object _gate = new();

    public bool IsRunning { get; private set; }

    public void Start()
    {
        lock (_gate)
        {
            // Starting a disposed or already running tap does nothing and raises no error.
            if (_disposed || IsRunning) return;

            // Same public-only shape as the engine's filter; sniff mode leaves packets untouched.
            IntPtr h = WinDivert.Native.WinDivertOpen(
                FilterEngine.NetworkFilterPublicOnly,
                WinDivertLayer.Network,
                priority: 200,
                flags: WinDivertFlag.Sniff | WinDivertFlag.RecvOnly);
            // The fallback expression has no address test, so LAN traffic also arrives and Loop
            // has to filter it out.
            if (h == InvalidHandle)
                h = WinDivert.Native.WinDivertOpen("!loopback and (ip or ipv6) and (tcp or udp)",
                    WinDivertLayer.Network, priority: 200, flags: WinDivertFlag.Sniff | WinDivertFlag.RecvOnly);
            if (h == InvalidHandle)
                throw new InvalidOperationException("WinDivertOpen(sniff) failed. Win32=" + Marshal.GetLastWin32Error());

            // Twice the shaping handle's queue length and size: 4096 packets and 8 MiB.
            _ = WinDivert.Native.WinDivertSetParam(h, WinDivertParam.QueueLength, 4096UL);
            _ = WinDivert.Native.WinDivertSetParam(h, WinDivertParam.QueueTime, 250UL);
            _ = WinDivert.Native.WinDivertSetParam(h, WinDivertParam.QueueSize, 8UL * 1024UL * 1024UL);

            _handle = h;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The lambda captures h and token, so Stop can clear _handle and dispose _cts without
            // the loop reading changed fields.
            _task = Task.Factory.StartNew(() => Loop(h, token), TaskCreationOptions.LongRunning);
            IsRunning = true;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!IsRunning && _handle == InvalidHandle) return;
            IsRunning = false;
            try { _cts?.Cancel(); } catch { }
            var h = _handle;
            _handle = InvalidHandle;
            if (h != InvalidHandle)
            {
                // Shutting down both directions makes a blocked WinDivertRecv return, so the loop
                // can see cancellation.
                try { WinDivert.Native.WinDivertShutdown(h, WinDivertShutdownMode.Both); } catch { }
            }
            try { _task?.Wait(TimeSpan.FromSeconds(4)); } catch { }
            if (h != InvalidHandle)
            {
                // Closed even if the loop has not ended within the four-second wait.
                try { WinDivert.Native.WinDivertClose(h); } catch { }
            }
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            _task = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        _disposed = true;
    }

    private static void Loop(IntPtr handle, CancellationToken token)
    {
        byte[] buf = new byte[65535];
        while (!token.IsCancellationRequested)
        {
            var addr = new WinDivertAddress();
            if (!WinDivert.Native.WinDivertRecv(handle, buf, (uint)buf.Length, out uint n, ref addr))
            {
                if (token.IsCancellationRequested) break;
                try { Thread.Sleep(2); } catch { break; }
                continue;
            }
            // A zero-length read carries nothing to count.
            if (n == 0) continue;
            // IPv4 too: the fallback filter also lets LAN traffic through.
            if (PacketParser.TryClassify(buf.AsSpan(0, (int)n), addr.Outbound, out var c) && c.IsPublic)
            {
                // n is the full captured IP packet length, headers included.
                InternetRateMeter.Record(addr.Outbound, (int)n);
            }
        }
    }
}
