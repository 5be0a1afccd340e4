namespace MelroZo.WebFilter.Admin;

/// <summary>Yüklü Admin sürümü (derleme sürümünden, örn. "1.6.17").</summary>
public static class AppVersion
{
    public static string Current { get; } = Format(typeof(AppVersion).Assembly.GetName().Version);

    private static string Format(Version? v) => v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
}
