/*
 * Measures the combined upload and download byte rate of the network interface that carries the
 * IPv4 default route, plus session totals. A background thread, started once, samples that
 * interface's cumulative octet counters every 500 ms. It reads them through GetIfEntry2 or,
 * failing that, through managed NetworkInterface statistics, then diffs each reading against the
 * previous one and adds the difference to both a window bucket and the totals. MaybeRoll turns
 * each window of at least 500 ms into bytes per second and blends it into an EMA. All mutable
 * static state is shared between the sampler thread and callers, and is touched only under Gate.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MelroZo.WebFilter.Core.Bandwidth;

/// <summary>
/// Varsayılan internet arayüzü (IfIndex) üzerinden TOPLAM NIC trafiği — indirme ve yükleme — EMA ile.
/// Arka planda ~500 ms periyotta arayüz sayacı okunur; Snapshot çağrısı da ek bir örnek alır.
/// </summary>
public static class NicTrafficMeter
{
    /// <summary>
    /// Guards every mutable static field below, because SampleOnce runs both on the sampler thread
    /// and inside callers of Snapshot.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Tick at which the current accumulation window began; MaybeRoll moves it forward each time it
    /// closes a window.
    /// </summary>
    private static long _windowStart = Environment.TickCount64;
    private const int WindowMs = 500;
    /// <summary>
    /// Weight of the newest window. Example: previous EMA 1000 B/s, current 2000 B/s gives 0.3*1000
    /// + 0.7*2000 = 1700.
    /// </summary>
    private const double EmaAlpha = 0.7;  // 0.7*current + 0.3*prev

    private static uint _ifIndex;
    private static uint _prevIndex;  // _prevIn/_prevOut hangi arayüzün sayaçları
    private static ulong _prevIn;
    private static ulong _prevOut;
    /// <summary>
    /// False until a baseline reading exists, so the first counter value is never counted as
    /// traffic.
    /// </summary>
    private static bool _havePrev;

    /// <summary>
    /// Bytes seen in the current window only; MaybeRoll divides them by the window length and then
    /// clears them.
    /// </summary>
    private static long _upBytes;
    private static long _downBytes;

    /// <summary>
    /// Session-wide sums that nothing resets.
    /// </summary>
    private static long _totalUp;
    private static long _totalDown;

    private static double _emaUp;
    private static double _emaDown;

    /// <summary>
    /// 0 or 1, flipped atomically so that at most one sampler thread is ever created.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Varsayılan rota her 15 sn'de bir GetBestInterface ile yenilenir.
    /// </summary>
    private static long _lastRouteRefreshTick;
    private const int RouteRefreshMs = 15_000;

    // GetIfEntry2: MIB_IF_ROW2 düzeni
    private const int IfMaxStringSize = 256;
    private const int IfMaxPhysAddressLength = 32;

    /// <summary>
    /// Sequential layout with fixed-size inline strings and arrays mirrors the native MIB_IF_ROW2,
    /// so every counter lands at its native offset; reordering or resizing any field shifts all the
    /// fields that follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MibIfRow2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public Guid InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = IfMaxStringSize + 1)]
        public string Alias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = IfMaxStringSize + 1)]
        public string Description;
        public uint PhysicalAddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = IfMaxPhysAddressLength)]
        public byte[] PhysicalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = IfMaxPhysAddressLength)]
        public byte[] PermanentPhysicalAddress;
        public uint Mtu;
        public uint Type;
        public uint TunnelType;
        public uint MediaType;
        public uint PhysicalMediumType;
        public uint AccessType;
        public uint DirectionType;
        public uint InterfaceAndOperStatusFlags;
        public uint OperStatus;              // IfOperStatusUp = 1
        public uint AdminStatus;
        public uint MediaConnectState;
        public Guid NetworkGuid;
        public uint ConnectionType;
        public ulong TransmitLinkSpeed;
        public ulong ReceiveLinkSpeed;
        public ulong InOctets;
        public ulong InUcastPkts;
        public ulong InNUcastPkts;
        public ulong InDiscards;
        public ulong InErrors;
        public ulong InUnknownProtos;
        public ulong InUcastOctets;
        public ulong InMulticastOctets;
        public ulong InBroadcastOctets;
        public ulong OutOctets;
        public ulong OutUcastPkts;
        public ulong OutNUcastPkts;
        public ulong OutDiscards;
        public ulong OutErrors;
        public ulong OutUcastOctets;
        public ulong OutMulticastOctets;
        public ulong OutBroadcastOctets;
        public ulong OutQLen;
    }

    /// <summary>
    /// Fills the row for the interface identified inside it; a return of 0 means success.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetIfEntry2(ref MibIfRow2 row);

    /// <summary>IPHLPAPI.GetBestInterface — IPv4 default route interface index.</summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    public static void EnsureStarted()
    {
        // Only the caller that changes 0 to 1 goes on to start the thread; concurrent and later
        // callers return here.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            return;
        // A background thread does not keep the process alive when the foreground threads end.
        var t = new Thread(SampleLoop)
        {
            IsBackground = true,
            Name = "MelroZo-NicTrafficMeter",
            Priority = ThreadPriority.Normal,
        };
        t.Start();
    }

    /// <summary>
    /// EMA ile yumuşatılmış HEM yükleme hem indirme hız snapshot'ı. Her iki hız da aynı pencerede ölçüldüğünden
    /// senkron değerler döner.
    /// </summary>
    public static (long Up, long Down) Snapshot()
    {
        EnsureStarted();
        // Takes a fresh reading so the value is current even between sampler ticks; any failure is
        // swallowed and the cached EMA is still returned.
        try { SampleOnce(); } catch { /* tek seferlik best-effort */ }
        lock (Gate)
        {
            // Also closes a stale window when SampleOnce returned early without reaching its own
            // MaybeRoll.
            MaybeRoll();
            return ((long)_emaUp, (long)_emaDown);
        }
    }

    /// <summary>Oturum toplamı (UI gösterimi veya gerekirse).</summary>
    public static (long Up, long Down) Totals()
    {
        EnsureStarted();
        lock (Gate)
            return (_totalUp, _totalDown);
    }

    private const int SamplePeriodMs = 500;

    /// <summary>
    /// Runs for the life of the process and exits only if Sleep throws.
    /// </summary>
    private static void SampleLoop()
    {
        while (true)
        {
            try { SampleOnce(); } catch { /* best-effort */ }
            try { Thread.Sleep(SamplePeriodMs); }
            catch { break; }
        }
    }

    private static void SampleOnce()
    {
        lock (Gate)
        {
            // With no readable counters nothing is accumulated, and this path does not roll the
            // window.
            if (!TryReadDefaultRouteCounters(out var idx, out var inU, out var outU))
                return;
            // A different interface, which includes the first reading while _prevIndex is still 0,
            // has unrelated counters. The reading becomes the new baseline with no delta.
            if (_prevIndex != idx)
            {
                _ifIndex = _prevIndex = idx;
                _prevIn = inU;
                _prevOut = outU;
                _havePrev = true;
                return;
            }
            if (!_havePrev)
            {
                _prevIn = inU;
                _prevOut = outU;
                _havePrev = true;
                return;
            }
            long dIn = 0, dOut = 0;
            // A counter that went down, for example from 5000 to 1200, adds 0 for that direction
            // instead of a huge wrapped unsigned difference.
            if (inU >= _prevIn) dIn = (long)(inU - _prevIn);
            if (outU >= _prevOut) dOut = (long)(outU - _prevOut);
            _prevIn = inU;
            _prevOut = outU;
            if (dIn > 0 || dOut > 0)
            {
                _downBytes += dIn;
                _upBytes += dOut;
                _totalDown += dIn;
                _totalUp += dOut;
            }
            MaybeRoll();
        }
    }

    /// <summary>
    /// Callers must hold Gate. The method does nothing until WindowMs has passed since
    /// _windowStart.
    /// </summary>
    private static void MaybeRoll()
    {
        var now = Environment.TickCount64;
        var elapsed = now - _windowStart;
        if (elapsed < WindowMs) return;
        // Example: 30000 bytes received over 600 ms gives sec = 0.6 and currentDown = 50000 B/s;
        // the 0.001 floor only prevents division by zero.
        var sec = Math.Max(0.001, elapsed / 1000.0);
        double currentUp = _upBytes / sec;
        double currentDown = _downBytes / sec;

        // EMA: 0.7*current + 0.3*prev. Önceki değer yoksa current doğrudan kullanılır.
        _emaUp = _emaUp <= 0 && currentUp > 0 ? currentUp : _emaUp * (1 - EmaAlpha) + currentUp * EmaAlpha;
        // When the EMA is 0 and traffic appears, it jumps straight to the current rate instead of
        // starting at 70 percent of it.
        _emaDown = _emaDown <= 0 && currentDown > 0 ? currentDown : _emaDown * (1 - EmaAlpha) + currentDown * EmaAlpha;
        // 256 B/s altı = idle: EMA hızla sönümlenir, 128 B/s altı sıfırlanır.
        if (currentUp < 256) _emaUp *= 0.25;
        // Example: EMA 1000, then a window at 100 B/s gives 0.3*1000 + 0.7*100 = 370, times 0.25 =
        // 92.5, which is below 128 and so becomes 0.
        if (currentDown < 256) _emaDown *= 0.25;
        if (_emaUp < 128) _emaUp = 0;
        if (_emaDown < 128) _emaDown = 0;

        // Clearing the bucket and moving the start to now makes the next window cover only bytes
        // sampled after this point.
        _upBytes = 0;
        _downBytes = 0;
        _windowStart = now;
    }

    private static bool TryReadDefaultRouteCounters(out uint index, out ulong inUcast, out ulong outUcast)
    {
        index = 0;
        inUcast = 0;
        outUcast = 0;
        RefreshDefaultInterfaceIfNeeded();
        // If the refresh left no index, one direct resolve is tried, writing straight into
        // _ifIndex; otherwise the managed statistics path is used.
        if (_ifIndex == 0 && !TryResolveDefaultInterface(out _ifIndex))
            return TryManagedFallback(out index, out inUcast, out outUcast);
        index = _ifIndex;
        if (TryGetIfEntry2(index, out inUcast, out outUcast))
            return true;
        // Reached when the native row fails or the interface is not up; the managed path resolves
        // its own index, which can differ from _ifIndex.
        return TryManagedFallback(out index, out inUcast, out outUcast);
    }

    /// <summary>
    /// Once an index is known it is re-resolved at most every RouteRefreshMs; while it is 0, every
    /// call tries again. A failed resolve keeps the previous index.
    /// </summary>
    private static void RefreshDefaultInterfaceIfNeeded()
    {
        var now = Environment.TickCount64;
        if (_ifIndex != 0 && (now - _lastRouteRefreshTick) < RouteRefreshMs)
            return;
        _lastRouteRefreshTick = now;
        if (TryResolveDefaultInterface(out var fresh))
            _ifIndex = fresh;
    }

    private static bool TryResolveDefaultInterface(out uint index)
    {
        index = 0;
        const uint any = 0;
        if (GetBestInterface(any, out index) == 0 && index != 0)
            return true;

        // Managed fallback.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Managed choice: the first interface, in enumeration order, that is up, is not
                // loopback or tunnel, has no virtual-looking name, is Ethernet, Wi-Fi or mobile
                // broadband, and has an IPv4 index.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var t = nic.NetworkInterfaceType;
                if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) continue;
                if (IsVirtualName(nic.Description) || IsVirtualName(nic.Name)) continue;
                var eligible = t is NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.Wireless80211
                    or NetworkInterfaceType.Wwanpp
                    or NetworkInterfaceType.Wwanpp2;
                if (!eligible) continue;
                var props = nic.GetIPProperties().GetIPv4Properties();
                if (props is null || props.Index <= 0) continue;
                index = (uint)props.Index;
                return true;
            }
        }
        catch
        {
            // Managed fallback best-effort.
        }
        return false;
    }

    private static bool TryGetIfEntry2(uint index, out ulong inUcast, out ulong outUcast)
    {
        inUcast = 0;
        outUcast = 0;
        // Only the index is set as input; the call fills in every other field.
        var row = new MibIfRow2 { InterfaceIndex = index };
        if (GetIfEntry2(ref row) != 0)
            return false;
        if (row.OperStatus != 1) // IF_OPER_STATUS_UP
            return false;
        // Prefers the unicast octet counters and uses the all-traffic counters when the unicast
        // ones read 0.
        inUcast = row.InUcastOctets != 0 ? row.InUcastOctets : row.InOctets;
        outUcast = row.OutUcastOctets != 0 ? row.OutUcastOctets : row.OutOctets;
        return true;
    }

    private static bool TryManagedFallback(out uint index, out ulong inU, out ulong outU)
    {
        index = 0;
        inU = 0;
        outU = 0;
        try
        {
            if (!TryResolveDefaultInterface(out index) || index == 0)
                return false;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    var props = nic.GetIPProperties().GetIPv4Properties();
                    // Adapters are matched by IPv4 interface index, the same kind of index that
                    // GetBestInterface returns.
                    if (props is null || props.Index != (int)index) continue;
                    var st = nic.GetIPStatistics();
                    // Clamping to 0 keeps a negative value from turning into a huge number in the
                    // unsigned cast.
                    inU = (ulong)Math.Max(0, st.BytesReceived);
                    outU = (ulong)Math.Max(0, st.BytesSent);
                    return true;
                }
                catch { }
            }
        }
        catch { }
        return false;
    }

    private static bool IsVirtualName(string? name)
    {
        // Blank or null names count as not virtual; every other check is a case-insensitive
        // substring match.
        if (string.IsNullOrWhiteSpace(name)) return false;
        return name.Contains("Loopback", StringComparison.OrdinalIgnoreCase)
            || name.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            || name.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || name.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase)
            || name.Contains("TAP-", StringComparison.OrdinalIgnoreCase)
            || name.Contains("VPN", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Pseudo", StringComparison.OrdinalIgnoreCase);
    }
}
