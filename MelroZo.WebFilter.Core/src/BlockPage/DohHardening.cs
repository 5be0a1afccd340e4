using Microsoft.Win32;

namespace MelroZo.WebFilter.Core.BlockPage;

/// <summary>
/// HOSTS/DNS bypass kapatma: DoH off + Dnscache parametreleri.
/// Chrome/Edge/Yandex ve aynı policy ağacını kullanan familya atlanmasın diye
/// "DNS over HTTPS" kapatılır ve sistem Dnscache'inde DoH otomatik açılmaz.
/// </summary>
public static class DohHardening
{
    /// <summary>
    /// Must match BrowserFamilyFilter.ChromiumPolicyRoots. A browser listed in only one of them
    /// gets the family policies without the DoH and QUIC settings, or the reverse.
    /// </summary>
    private static readonly string[] ChromiumRoots =
    [
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\Opera Software\Opera",
        @"SOFTWARE\Policies\Opera Software\Opera GX",
        @"SOFTWARE\Policies\Yandex\YandexBrowser",
        @"SOFTWARE\Policies\BraveSoftware\Brave",
        @"SOFTWARE\Policies\Chromium",
    ];

    /// <summary>
    /// Runs on every BrowserFamilyFilter.Apply, on and off. Nothing here removes these values
    /// again. Each root is written independently, so one failure does not stop the rest.
    /// </summary>
    public static void Apply()
    {
        // Windows Dnscache: yerleşik otomatik DoH kapalı.
        try
        {
            using var svc = Registry.LocalMachine.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters");
            if (svc != null)
                svc.SetValue("EnableAutoDoh", 0, RegistryValueKind.DWord);
        }
        catch { /* no admin / policy blocked */ }

        foreach (var root in ChromiumRoots)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(root);
                if (key is null) continue;
                key.SetValue("DnsOverHttpsMode", "off", RegistryValueKind.String);
                // QUIC/HTTP3 bypass: QUIC (UDP 443) kapatılınca tarayıcı HTTP/2'ye düşer ve
                // filtre tüm trafiği görebilir.
                key.SetValue("QuicAllowed", 0, RegistryValueKind.DWord);
            }
            catch { /* HKLM yazılamaz / GPO engeli */ }
        }
    }
}
