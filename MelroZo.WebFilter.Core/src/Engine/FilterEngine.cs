/*
 * Shapes public TCP traffic captured through WinDivert: one receive loop re-injects each packet at
 * once or, while a bandwidth limit is active, copies it into a pooled buffer and queues it with a
 * due tick for a separate delayed-send loop. A third loop reloads rules every five seconds and
 * pushes the new upload and download limits into the shared limiter. The capture and delayed-send
 * threads share a concurrent queue, an auto-reset event and a running count of held bytes. Stop
 * cancels, shuts down only the receive side, waits for the workers to flush held packets, and only
 * then closes the handle.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using MelroZo.WebFilter.Core.Bandwidth;
using MelroZo.WebFilter.Core.WinDivert;
using MelroZo.WebFilter.Core.Logging;
using MelroZo.WebFilter.Core.BlockPage;
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Core.Rules;
using static MelroZo.WebFilter.Core.WinDivert.Native;

namespace MelroZo.WebFilter.Core.Engine;

public sealed class FilterEngine : IDisposable
{
    // WinDivert filters are fixed at Open(); packets outside them never reach userspace.
    // Keep the network handle focused on public routable IPv4 (no RFC1918, LAN multicast, etc.).
    internal const string NetworkFilterPublicOnly =
        "(!loopback and ip and (tcp or udp) and " +
        "((outbound and (ip.DstAddr < 10.0.0.0 or " +
        "(ip.DstAddr > 10.255.255.255 and ip.DstAddr < 100.64.0.0) or " +
        "(ip.DstAddr > 100.127.255.255 and ip.DstAddr < 169.254.0.0) or " +
        "(ip.DstAddr > 169.254.255.255 and ip.DstAddr < 172.16.0.0) or " +
        "(ip.DstAddr > 172.31.255.255 and ip.DstAddr < 192.168.0.0) or " +
        "(ip.DstAddr > 192.168.255.255 and ip.DstAddr < 224.0.0.0))) or " +
        "(inbound and (ip.SrcAddr < 10.0.0.0 or " +
        "(ip.SrcAddr > 10.255.255.255 and ip.SrcAddr < 100.64.0.0) or " +
        "(ip.SrcAddr > 100.127.255.255 and ip.SrcAddr < 169.254.0.0) or " +
        "(ip.SrcAddr > 169.254.255.255 and ip.SrcAddr < 172.16.0.0) or " +
        "(ip.SrcAddr > 172.31.255.255 and ip.SrcAddr < 192.168.0.0) or " +
        "(ip.SrcAddr > 192.168.255.255 and ip.SrcAddr < 224.0.0.0))))) or " +
        "(!loopback and ipv6 and (tcp or udp))";

    // Capture-time cut: only TCP packets >300 B (apps). UDP/DNS/tiny frames are not opened.
    internal const string NetworkFilterShapeTcp =
        "(!loopback and tcp and length > 300 and ip and " +
        "((outbound and (ip.DstAddr < 10.0.0.0 or " +
        "(ip.DstAddr > 10.255.255.255 and ip.DstAddr < 100.64.0.0) or " +
        "(ip.DstAddr > 100.127.255.255 and ip.DstAddr < 169.254.0.0) or " +
        "(ip.DstAddr > 169.254.255.255 and ip.DstAddr < 172.16.0.0) or " +
        "(ip.DstAddr > 172.31.255.255 and ip.DstAddr < 192.168.0.0) or " +
        "(ip.DstAddr > 192.168.255.255 and ip.DstAddr < 224.0.0.0))) or " +
        "(inbound and (ip.SrcAddr < 10.0.0.0 or " +
        "(ip.SrcAddr > 10.255.255.255 and ip.SrcAddr < 100.64.0.0) or " +
        "(ip.SrcAddr > 100.127.255.255 and ip.SrcAddr < 169.254.0.0) or " +
        "(ip.SrcAddr > 169.254.255.255 and ip.SrcAddr < 172.16.0.0) or " +
        "(ip.SrcAddr > 172.31.255.255 and ip.SrcAddr < 192.168.0.0) or " +
        "(ip.SrcAddr > 192.168.255.255 and ip.SrcAddr < 224.0.0.0))))) or " +
        "(!loopback and tcp and length > 300 and ipv6)";

    /// <summary>
    /// Used when the address-filtered expression cannot be opened; it also captures LAN TCP, which
    /// NetworkLoop then re-injects unshaped once it classifies the packet as non-public.
    /// </summary>
    private const string NetworkFilterShapeFallback = "!loopback and tcp and length > 300";

    /// <summary>
    /// Packets of this size or smaller are re-injected immediately in NetworkLoop even while a
    /// limit is active.
    /// </summary>
    private const uint InteractivePacketMaxBytes = 300u;

    private readonly RuleEngine _rules;
    private readonly IRuleReloader _reloader;
    /// <summary>
    /// Built from the settings snapshot at construction; Start and ReloadLoop retune it in place
    /// through Reconfigure, and NetworkLoop reserves time against it for each shaped packet.
    /// </summary>
    private BandwidthLimiter _limiter;

    // Packets held for delayed send by the bandwidth limiter.
    private long _delayedBytes;
    /// <summary>
    /// Handoff from the capture thread to DelaySendLoop; _delayedBytes counts the bytes in this
    /// queue plus DelaySendLoop's held list, added after each enqueue and subtracted in
    /// SendDelayed.
    /// </summary>
    private readonly ConcurrentQueue<DelayedPacket> _delayed = new();
    /// <summary>
    /// Auto-reset, so each Set wakes one timed wait in DelaySendLoop; Stop also sets it so
    /// cancellation is seen without waiting out the timeout.
    /// </summary>
    private readonly AutoResetEvent _delayWake = new(false);

    /// <summary>
    /// Read by both the capture and delayed-send threads; SafeClose resets it to InvalidHandle,
    /// after which SendDelayed skips sending.
    /// </summary>
    private IntPtr _networkHandle = InvalidHandle;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// TickCount64 at the latest Start, so the limit grace period counts from the most recent start
    /// rather than from construction.
    /// </summary>
    private long _engineStartedTicks;
    /// <summary>
    /// Replaced by Start once a Stop has cancelled it, which lets the same engine be started again.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private readonly List<Task> _tasks = [];
    private readonly object _lifecycle = new();

    public FilterEngine(
        FilterDatabase db,
        RuleEngine rules,
        IRuleReloader reloader,
        IpLogQueue logs,
        BlockPageContext? blockPage = null)
    {
        _rules = rules;
        _reloader = reloader;
        // The limiter first takes whatever snapshot the rule engine already holds; Start reloads
        // and reconfigures it again before capture begins.
        var snap = rules.Snapshot.Settings;
        _limiter = new BandwidthLimiter(snap.UploadLimitBps, snap.DownloadLimitBps);
    }

    /// <summary>True while packet filtering is running.</summary>
    public bool IsRunning => _started;

    public void Start()
    {
        lock (_lifecycle)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FilterEngine));
            if (_started)
                return;

            // A cancelled source means an earlier Stop ran, so the token and the finished task
            // list are replaced before new workers start.
            if (_cts.IsCancellationRequested)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
                _tasks.Clear();
            }

            // Rules are reloaded before the handle opens so the limits and grace setting seen by
            // the first packets are current.
            _reloader.Reload();
            var st = _rules.Snapshot.Settings;
            _limiter.Reconfigure(st.UploadLimitBps, st.DownloadLimitBps);

            // The exception is thrown only when both expressions fail, and CreateOpenError reports
            // the error left by the second attempt.
            _networkHandle = TryOpenDivert(NetworkFilterShapeTcp);
            if (_networkHandle == InvalidHandle)
                _networkHandle = TryOpenDivert(NetworkFilterShapeFallback);
            if (_networkHandle == InvalidHandle)
                throw CreateOpenError("network");

            // Bigger kernel queue lowers the chance of WinDivert dropping bursty sites.
            _ = WinDivertSetParam(_networkHandle, WinDivertParam.QueueLength, 2048UL);
            _ = WinDivertSetParam(_networkHandle, WinDivertParam.QueueTime, 250UL);
            _ = WinDivertSetParam(_networkHandle, WinDivertParam.QueueSize, 4194304UL);

            _engineStartedTicks = Environment.TickCount64;
            _started = true;

            // One netpath worker keeps ordering stable with WinDivert / AV; large queue absorbs bursts.
            _tasks.Add(Task.Factory.StartNew(NetworkLoop, TaskCreationOptions.LongRunning));
            _tasks.Add(Task.Factory.StartNew(DelaySendLoop, TaskCreationOptions.LongRunning));
            // ReloadLoop is async and spends its time in Task.Delay, so it runs on the thread pool
            // rather than on a dedicated thread.
            _tasks.Add(Task.Run(ReloadLoop));
        }
    }

    // Try the public-only TCP filter first, then plain TCP, so the engine never
    // runs without a packet handle.
    private static IntPtr TryOpenDivert(string filter)
    {
        // No flags, so captured packets are withheld from the network stack until NetworkLoop or
        // SendDelayed re-injects them with WinDivertSend.
        IntPtr h = WinDivertOpen(filter, WinDivertLayer.Network, 100, WinDivertFlag.None);
        if (h != InvalidHandle)
            return h;
        return InvalidHandle;
    }

    // WinDivertOpen fails when the process isn't elevated or the driver can't attach.
    private static Exception CreateOpenError(string name)
    {
        int err = Marshal.GetLastWin32Error();
        return new InvalidOperationException(
            $"WinDivertOpen({name}) failed. Win32={err}. " +
            "Run as Administrator and ensure WinDivert.dll / WinDivert64.sys are beside the exe.");
    }

    private async Task ReloadLoop()
    {
        // Rules can change at runtime without restarting packet capture.
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Cancelling the token during the five-second delay throws
                // OperationCanceledException, which ends the loop.
                await Task.Delay(5000, _cts.Token).ConfigureAwait(false);
                if (_cts.IsCancellationRequested)
                    break;
                _reloader.Reload();
                var settings = _rules.Snapshot.Settings;
                // A limit change reaches the limiter within about five seconds; packets already
                // queued keep the due ticks they were given.
                _limiter.Reconfigure(settings.UploadLimitBps, settings.DownloadLimitBps);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Swallow reload faults so capture stays alive on a transient DB lock or parse error.
            }
        }
    }

    // ---- RX / capture -------------------------------------------------
    private void NetworkLoop()
    {
        // One 65535-byte buffer is reused for every receive, which is why packets held for later
        // are copied out of it.
        byte[] packet = new byte[65535];
        while (!_cts.IsCancellationRequested)
        {
            var addr = new WinDivertAddress();
            // Stop's receive-side shutdown makes this call fail, which is how the loop notices
            // cancellation while blocked here.
            if (!WinDivertRecv(_networkHandle, packet, (uint)packet.Length, out uint readLen, ref addr))
            {
                if (_cts.IsCancellationRequested)
                    break;
                // A short sleep keeps repeated receive failures from spinning a core.
                try { Thread.Sleep(2); } catch { }
                continue;
            }

            if (_cts.IsCancellationRequested)
            {
                // Re-inject the last packet so it is not lost on shutdown.
                try { WinDivertSend(_networkHandle, packet, readLen, out _, ref addr); } catch { }
                break;
            }

            // Non-public, DNS and unparsable packets pass through unshaped.
            if (!PacketParser.TryClassify(packet.AsSpan(0, (int)readLen), addr.Outbound, out PacketParser.PacketClass cls) ||
                !cls.IsPublic || cls.IsDns)
            {
                _ = WinDivertSend(_networkHandle, packet, readLen, out _, ref addr);
                continue;
            }

            // Small interactive packets always pass straight through.
            if (readLen <= InteractivePacketMaxBytes)
                _ = WinDivertSend(_networkHandle, packet, readLen, out _, ref addr);
            else
            {
                // Shaping applies only when at least one direction has a limit and the grace
                // period since Start has passed.
                if (_limiter.HasAnyLimit && IsSpeedLimitActive())
                {
                    // Once the bytes already held exceed the cap, further packets go out
                    // immediately, keeping memory and added latency bounded.
                    if (Volatile.Read(ref _delayedBytes) > HoldCapBytes())
                    {
                        _ = WinDivertSend(_networkHandle, packet, readLen, out _, ref addr);
                    }
                    else
                    {
                        // The limiter returns how long this packet must wait for its direction's
                        // budget; zero or negative means it can go now.
                        TimeSpan d = addr.Outbound
                            ? _limiter.ReserveOutbound((int)readLen)
                            : _limiter.ReserveInbound((int)readLen);
                        if (d <= TimeSpan.Zero)
                            _ = WinDivertSend(_networkHandle, packet, readLen, out _, ref addr);
                        else
                        {
                            // Rent may hand back a longer array, so Length records the real size;
                            // SendDelayed returns the array to the pool.
                            byte[] copy = ArrayPool<byte>.Shared.Rent((int)readLen);
                            Buffer.BlockCopy(packet, 0, copy, 0, (int)readLen);
                            // Fractional milliseconds are truncated: a 12.7 ms delay gives a due
                            // tick 12 ms ahead.
                            long due = Environment.TickCount64 + (long)d.TotalMilliseconds;
                            _delayed.Enqueue(new DelayedPacket
                            {
                                Buffer = copy,
                                Length = (int)readLen,
                                Addr = addr,
                                DueTick = due
                            });
                            Interlocked.Add(ref _delayedBytes, readLen);
                            // Wakes DelaySendLoop so a packet due sooner than its current wait is
                            // not held for the full wait.
                            _delayWake.Set();
                        }
                    }
                }
                else
                {
                    _ = WinDivertSend(_networkHandle, packet, readLen, out _, ref addr);
                }
            }
        }
    }

    // Upper bound on bytes held for delayed send; beyond it packets pass straight through.
    private long HoldCapBytes()
    {
        // Half the larger per-second limit, clamped to 256,000 to 8,000,000 bytes: limits of
        // 1,000,000 and 200,000 give 500,000, while a lone 100,000 limit gives 50,000, raised to
        // 256,000.
        long cap = Math.Max(_limiter.DownloadBps, _limiter.UploadBps) / 2;
        if (cap < 256000) cap = 256000;
        if (cap > 8_000_000) cap = 8_000_000;
        return cap;
    }

    private void DelaySendLoop()
    {
        // Packets taken from the queue but not yet due; only this thread touches the list, so it
        // needs no locking.
        List<DelayedPacket> held = new(64);
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // True only when everything held was just sent, so the loop checks the queue again
                // at once instead of sleeping.
                if (ReleaseDuePackets(held))
                {
                    continue;
                }
                int wait = NextWait(held);
                if (_cts.IsCancellationRequested)
                    break;
                // Returns early when NetworkLoop enqueues or Stop sets the event, otherwise after
                // the computed wait of at most 40 ms.
                _delayWake.WaitOne(wait);
            }
        }
        catch (ObjectDisposedException) { }

        // After cancellation everything still queued or held is sent regardless of due time,
        // before Stop closes the handle.
        while (_delayed.TryDequeue(out var item))
        {
            held.Add(item);
        }
        foreach (var left in held)
            SendDelayed(left);
    }

    /// <summary>
    /// Pulls everything from the capture-thread handoff queue and releases/sends any work that is already due.
    /// Things still on their timer are copied into <paramref name="held"/> for the next pass.
    /// </summary>
    private bool ReleaseDuePackets(List<DelayedPacket> held)
    {
        bool any = false;
        while (_delayed.TryDequeue(out var next))
        {
            held.Add(next);
            any = true;
        }

        if (held.Count == 0)
            return false;

        long now = Environment.TickCount64;
        // In capture order, so packets of one flow that are due together keep their order.
        for (int i = 0; i < held.Count; i++)
        {
            if (held[i].DueTick > now)
                continue;
            SendDelayed(held[i]);
            // The decrement offsets RemoveAt shifting the next packet into this index.
            held.RemoveAt(i--);
            any = true;
        }

        // False whenever packets remain held, so the caller sleeps until the soonest due tick.
        return any && held.Count == 0;
    }

    /// <summary>How long the delayed-send thread can sleep before the next held packet needs releasing.</summary>
    private static int NextWait(List<DelayedPacket> held)
    {
        // With nothing held, 40 ms is the idle poll; new packets wake the loop earlier through the
        // event.
        if (held.Count == 0)
            return 40;
        long now = Environment.TickCount64;
        long soonest = long.MaxValue;
        foreach (var d in held)
        {
            if (d.DueTick < soonest)
                soonest = d.DueTick;
        }

        if (soonest <= now)
            return 1;
        // A packet due 15 ms ahead gives a 15 ms wait; one due 100 ms ahead gives 40, so the queue
        // is re-checked at least that often.
        return (int)Math.Clamp(soonest - now, 1, 40);
    }

    private void SendDelayed(DelayedPacket item)
    {
        try
        {
            var addr = item.Addr;
            // Copied to a local so a concurrent SafeClose resetting the field cannot change the
            // handle between the check and the send.
            IntPtr h = _networkHandle;
            if (h != InvalidHandle)
                _ = WinDivertSend(h, item.Buffer, (uint)item.Length, out _, ref addr);
        }
        catch
        {
        }
        finally
        {
            // In finally, so the byte count drops and the pooled buffer goes back even when the
            // send throws or the handle is already closed.
            Interlocked.Add(ref _delayedBytes, -item.Length);
            ArrayPool<byte>.Shared.Return(item.Buffer, clearArray: false);
        }
    }

    // Limits only kick in once the engine has run for the configured grace period.
    private bool IsSpeedLimitActive()
    {
        // Negative settings clamp to 0 and anything over an hour to 3600; with 30, shaping begins
        // 30,000 ms after Start.
        int grace = Math.Clamp(_rules.Snapshot.Settings.LimitActivationSeconds, 0, 3600);
        if (grace <= 0)
            return true;
        return Environment.TickCount64 - _engineStartedTicks >= grace * 1000L;
    }

    public void Stop()
    {
        lock (_lifecycle)
        {
            // Returns early when never started and no handle is open, so repeated Stop calls do
            // nothing.
            if (!_started && _networkHandle == InvalidHandle)
                return;

            _started = false;
            try { if (!_cts.IsCancellationRequested) _cts.Cancel(); } catch { }
            // Wakes DelaySendLoop from its timed wait so it sees cancellation and starts flushing.
            try { _delayWake.Set(); } catch { }

            // Receive side only: the workers still send held and last captured packets before the close.
            SafeShutdown(_networkHandle);

            // Waits up to 12 seconds for all three workers; the delayed-send worker sends whatever
            // it still holds before it ends.
            Task[] waits = _tasks.ToArray();
            try { Task.WaitAll(waits, TimeSpan.FromSeconds(12)); } catch { }
            try { Thread.Sleep(50); } catch { }
            // Closed only after the workers finish or time out, because until then they still
            // re-inject through this handle.
            SafeClose(ref _networkHandle);
            _tasks.Clear();
        }
    }

    private static void SafeShutdown(IntPtr handle)
    {
        if (handle == InvalidHandle)
            return;
        // A receive-only shutdown makes WinDivertRecv fail while WinDivertSend keeps working,
        // letting held packets drain.
        try { WinDivertShutdown(handle, WinDivertShutdownMode.Recv); } catch { }
    }

    private static void SafeClose(ref IntPtr handle)
    {
        if (handle == InvalidHandle)
            return;
        try { WinDivertClose(handle); } catch { }
        handle = InvalidHandle;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Stop runs first so the workers are finished with the token and event before those are
        // disposed.
        Stop();
        try { _cts.Dispose(); } catch { }
        try { _delayWake.Dispose(); } catch { }
        _disposed = true;
    }

    // Held off the WinDivert RX thread until bandwidth tokens are ready (see NetworkLoop).
    private struct DelayedPacket
    {
        /// <summary>
        /// Pooled array that may be longer than Length.
        /// </summary>
        public byte[] Buffer;
        public int Length;
        public WinDivertAddress Addr;
        /// <summary>
        /// TickCount64 value at or after which DelaySendLoop sends the packet.
        /// </summary>
        public long DueTick;
    }
}
