using System.Runtime.InteropServices;

namespace MelroZo.WebFilter.Core.WinDivert;

/// <summary>
/// WINDIVERT_ADDRESS (2.x, 80 bayt): INT64 Timestamp; UINT32 bit alanı (Layer:8, Event:8, Sniffed,
/// Outbound, Loopback, Impostor, IPv6, IPChecksum, TCPChecksum, UDPChecksum, Reserved1:8);
/// UINT32 Reserved2; 64 baytlık birlik (Network/Flow/Socket/Reflect).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 80)]
public unsafe struct WinDivertAddress
{
    private const uint OutboundBit = 1u << 17;

    public long Timestamp;
    private uint _bits;
    private uint _reserved2;
    private fixed byte _union[64];

    public bool Outbound
    {
        readonly get => (_bits & OutboundBit) != 0;
        set => _bits = value ? _bits | OutboundBit : _bits & ~OutboundBit;
    }
}
