namespace MelroZo.WebFilter.Core.WinDivert;

/// <summary>
/// WinDivert event tipi — WINDIVERT_EVENT_* değerleriyle birebir.
/// </summary>
public enum WinDivertEvent : byte
{
    /// <summary>
    /// Values and byte size must equal WinDivert's event codes; renumbering breaks decoding.
    /// </summary>
    NetworkPacket = 0,        // WINDIVERT_EVENT_NETWORK_PACKET
    FlowEstablished = 1,
    FlowDeleted = 2,
    SocketBind = 3,
    SocketConnect = 4,
    SocketListen = 5,
    SocketAccept = 6,
    SocketClose = 7,
}
