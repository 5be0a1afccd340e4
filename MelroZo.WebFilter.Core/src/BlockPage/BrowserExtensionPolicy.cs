using Microsoft.Win32;

namespace MelroZo.WebFilter.Core.BlockPage;

/// <summary>
/// MelroZo tarayıcı eklentisi: Chromium "ExtensionInstallForcelist" ilkesiyle zorla kurulur,
/// kapatılınca bizim girişimiz listeden silinir (başka girişlere dokunulmaz).
/// </summary>
public static class BrowserExtensionPolicy
{
    private static readonly string[] ChromiumRoots =
    [
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
    ];

    /// <summary>"eklenti-kimliği;güncelleme-adresi". Eklenti paketi bu depoda yok; kimliği dağıtım verir.</summary>
    public static string? ForcelistEntry { get; set; }

    public static void ApplyForceInstall(bool enabled)
    {
        var entry = ForcelistEntry?.Trim();
        if (string.IsNullOrEmpty(entry)) return;
        var id = entry.Split(';')[0];

        foreach (var root in ChromiumRoots)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(root + @"\ExtensionInstallForcelist");
                if (key is null) continue;

                // Chromium listeyi "1", "2", ... adlı değerlerden boşluksuz okur.
                var others = key.GetValueNames()
                    .Select(n => key.GetValue(n) as string)
                    .Where(v => !string.IsNullOrEmpty(v) && !v.StartsWith(id + ";", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var n in key.GetValueNames())
                    key.DeleteValue(n, false);
                if (enabled) others.Add(entry);
                for (var i = 0; i < others.Count; i++)
                    key.SetValue((i + 1).ToString(), others[i]!, RegistryValueKind.String);
            }
            catch { /* HKLM yazılamaz / GPO engeli */ }
        }
    }
}
