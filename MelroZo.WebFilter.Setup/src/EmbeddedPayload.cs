using System.IO.Compression;
namespace MelroZo.WebFilter.Setup;

/// <summary>Publish sirasinda Setup icine gomulen payload.zip (Server\, Admin\, Client\) — bir kez acilir.</summary>
internal static class EmbeddedPayload
{
    public static string EnsureExtracted(Action<string>? progress)
    {
        var asm = typeof(EmbeddedPayload).Assembly;
        using var zip = asm.GetManifestResourceStream("payload.zip");
        if (zip is null)
            return AppContext.BaseDirectory; // gomulu payload yok: Setup'in yanindaki klasorlere bakilir

        var dir = Path.Combine(Path.GetTempPath(), "MelroZoWebFiltre.Setup", asm.ManifestModule.ModuleVersionId.ToString("N"));
        var marker = Path.Combine(dir, ".extracted");
        if (File.Exists(marker))
            return dir;

        progress?.Invoke("Kurulum dosyalari aciliyor...");
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        ZipFile.ExtractToDirectory(zip, dir);
        File.WriteAllText(marker, DateTime.Now.ToString("O"));
        return dir;
    }
}
