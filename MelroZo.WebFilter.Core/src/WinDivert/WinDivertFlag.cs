namespace MelroZo.WebFilter.Core.WinDivert;

/// <summary>
/// WinDivert open flag'leri.
/// </summary>
[Flags]
public enum WinDivertFlag : ulong
{
    /// <summary>
    /// Bit values must equal WinDivert's open flags and combine with OR, e.g. Sniff | RecvOnly is
    /// 0x0005.
    /// </summary>
    None = 0,
    /// <summary>Paketleri değiştirmeden kopyasını gör.</summary>
    Sniff = 0x0001,
    /// <summary>Eşleşen paketleri düşür.</summary>
    Drop = 0x0002,
    /// <summary>Yalnız alma.</summary>
    RecvOnly = 0x0004,
    /// <summary>Yalnız gönderme.</summary>
    SendOnly = 0x0008,
    /// <summary>Driver yüklü değilse kurma.</summary>
    NoInstall = 0x0010,
    /// <summary>IP fragment'larını da yakala.</summary>
    Fragments = 0x0020,
}
