namespace MelroZo.WebFilter.Core;

/// <summary>
/// Veritabanı dahil tüm veri yazımları ProgramData altında toplanır;
/// program klasörü ayarlarla kirlenmez ve kurulum C:\ProgramData'ya bakar.
/// </summary>
public static class AppPaths
{
    public static string DataDirectory
    {
        get
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MelroZoWebFiltre");
            // Runs on every read, so callers never create the folder themselves; an existing
            // folder is left untouched.
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Reading DataDirectory here also creates the folder.
    /// </summary>
    public static string DatabasePath => System.IO.Path.Combine(DataDirectory, "filter.db");
}
