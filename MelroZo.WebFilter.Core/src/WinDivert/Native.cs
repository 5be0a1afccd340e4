using System.Runtime.InteropServices;

namespace MelroZo.WebFilter.Core.WinDivert;

/// <summary>WinDivert 2.x P/Invoke (WinDivert.dll + WinDivert64.sys; yönetici gerekir).</summary>
public static class Native
{
    private const string Dll = "WinDivert.dll";

    /// <summary>INVALID_HANDLE_VALUE.</summary>
    public static readonly IntPtr InvalidHandle = new(-1);

    [DllImport(Dll, SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
    public static extern IntPtr WinDivertOpen(
        [MarshalAs(UnmanagedType.LPStr)] string filter, WinDivertLayer layer, short priority, WinDivertFlag flags);

    [DllImport(Dll, SetLastError = true, ExactSpelling = true)]
    public static extern bool WinDivertRecv(
        IntPtr handle, [Out] byte[] pPacket, uint packetLen, out uint pRecvLen, ref WinDivertAddress pAddr);

    [DllImport(Dll, SetLastError = true, ExactSpelling = true)]
    public static extern bool WinDivertSend(
        IntPtr handle, byte[] pPacket, uint packetLen, out uint pSendLen, ref WinDivertAddress pAddr);

    [DllImport(Dll, SetLastError = true, ExactSpelling = true)]
    public static extern bool WinDivertSetParam(IntPtr handle, WinDivertParam param, ulong value);

    [DllImport(Dll, SetLastError = true, ExactSpelling = true)]
    public static extern bool WinDivertShutdown(IntPtr handle, WinDivertShutdownMode how);

    [DllImport(Dll, SetLastError = true, ExactSpelling = true)]
    public static extern bool WinDivertClose(IntPtr handle);

    [DllImport(Dll, SetLastError = true, ExactSpelling = true)]
    public static extern bool WinDivertHelperCalcChecksums(
        [In, Out] byte[] pPacket, uint packetLen, ref WinDivertAddress pAddr, ulong flags);
}

/// <summary>WINDIVERT_PARAM_*.</summary>
public enum WinDivertParam
{
    QueueLength = 0,
    QueueTime = 1,
    QueueSize = 2,
}

/// <summary>WINDIVERT_SHUTDOWN_*.</summary>
public enum WinDivertShutdownMode
{
    Recv = 1,
    Both = 3,
}
