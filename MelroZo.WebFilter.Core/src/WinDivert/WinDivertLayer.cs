namespace MelroZo.WebFilter.Core.WinDivert;

/// <summary>
/// WinDivert katmanı — NETWORK, NETWORK_FORWARD, FLOW, SOCKET, REFLECT.
/// </summary>
public enum WinDivertLayer : int
{
    /// <summary>NETWORK.</summary>
    Network = 0,
    /// <summary>NETWORK_FORWARD.</summary>
    NetworkForward = 1,
    /// <summary>FLOW.</summary>
    Flow = 2,
    /// <summary>SOCKET.</summary>
    Socket = 3,
    /// <summary>REFLECT.</summary>
    Reflect = 4,
}
