/*
 * Defines a fixed catalogue of colour themes and a static service that writes the chosen theme's
 * colours into the WPF application's resource dictionary, so controls bound to those keys restyle.
 * ThemeCatalog holds six ThemeDefinition entries and resolves an id to one of them, falling back
 * to the first. ThemeService.LoadSaved reads a stored id from a text file and hands it to Apply.
 * Apply updates brushes, derived colours, a side gradient and three converters, optionally writes
 * the id back, and raises ThemeChanged. ThemeCardVm turns a definition into brushes for a picker
 * card, with the border marking the selected one.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace MelroZo.WebFilter.Admin;

/// <summary>
/// Raw colour roles for one theme. IsDark defaults to false and decides which derived colours
/// ThemeService.Apply computes for the keys with no field of their own.
/// </summary>
public sealed class ThemeDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required Color Bg { get; init; }
    public required Color Panel { get; init; }
    public required Color Line { get; init; }
    public required Color Text { get; init; }
    public required Color Muted { get; init; }
    public required Color Accent { get; init; }
    public required Color AccentHover { get; init; }
    /// <summary>
    /// SideTop and SideBottom are the two ends of the side gradient. SideTop alone also fills the
    /// solid StudioSide brush and the card preview.
    /// </summary>
    public required Color SideTop { get; init; }
    public required Color SideBottom { get; init; }
    public required Color NavText { get; init; }
    public required Color NavMuted { get; init; }
    public required Color Ok { get; init; }
    public required Color Danger { get; init; }
    public required Color InputBg { get; init; }
    public required Color Chip { get; init; }
    public required Color ButtonFg { get; init; }
    public bool IsDark { get; init; }
}

public static class ThemeCatalog
{
    /// <summary>
    /// Order matters: index 0 ("studio") is the initial Current and the fallback for any id that
    /// Get cannot match.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> All { get; } =
    [
        new()
        {
            // Ids are what gets saved to disk and matched later. Renaming one makes an existing
            // saved preference fall back to the first theme.
            Id = "studio",
            Name = "Studio Açık",
            Description = "Krem zemin · petrol yan menü",
            Bg = Rgb(243, 239, 232), Panel = Rgb(255, 253, 249), Line = Rgb(226, 216, 203),
            Text = Rgb(28, 42, 50), Muted = Rgb(107, 124, 134),
            Accent = Rgb(14, 95, 122), AccentHover = Rgb(10, 74, 96),
            SideTop = Rgb(14, 95, 122), SideBottom = Rgb(10, 69, 88),
            NavText = Rgb(215, 240, 248), NavMuted = Rgb(143, 196, 212),
            Ok = Rgb(47, 143, 91), Danger = Rgb(179, 58, 43),
            InputBg = Rgb(243, 246, 249), Chip = Rgb(226, 216, 203),
            ButtonFg = Colors.White
        },
        new()
        {
            Id = "gece",
            Name = "Gece",
            Description = "Koyu panel · mint vurgu",
            Bg = Rgb(11, 18, 24), Panel = Rgb(20, 30, 40), Line = Rgb(42, 58, 72),
            Text = Rgb(232, 241, 246), Muted = Rgb(138, 160, 176),
            Accent = Rgb(42, 212, 167), AccentHover = Rgb(31, 168, 135),
            SideTop = Rgb(12, 26, 34), SideBottom = Rgb(7, 16, 22),
            NavText = Rgb(200, 232, 222), NavMuted = Rgb(106, 144, 136),
            Ok = Rgb(62, 232, 184), Danger = Rgb(232, 93, 93),
            InputBg = Rgb(11, 20, 27), Chip = Rgb(30, 44, 56),
            ButtonFg = Rgb(6, 36, 28),
            IsDark = true
        },
        new()
        {
            Id = "deniz",
            Name = "Deniz",
            Description = "Açık mavi · lacivert menü",
            Bg = Rgb(232, 241, 248), Panel = Rgb(255, 255, 255), Line = Rgb(197, 216, 232),
            Text = Rgb(18, 43, 63), Muted = Rgb(90, 117, 140),
            Accent = Rgb(27, 108, 168), AccentHover = Rgb(20, 85, 134),
            SideTop = Rgb(18, 58, 92), SideBottom = Rgb(11, 36, 60),
            NavText = Rgb(214, 232, 245), NavMuted = Rgb(138, 180, 208),
            Ok = Rgb(42, 157, 106), Danger = Rgb(194, 59, 59),
            InputBg = Rgb(242, 247, 251), Chip = Rgb(208, 224, 236),
            ButtonFg = Colors.White
        },
        new()
        {
            Id = "orman",
            Name = "Orman",
            Description = "Yeşil ton · doğal panel",
            Bg = Rgb(237, 243, 236), Panel = Rgb(251, 253, 250), Line = Rgb(208, 222, 208),
            Text = Rgb(26, 46, 34), Muted = Rgb(95, 117, 102),
            Accent = Rgb(47, 111, 78), AccentHover = Rgb(36, 88, 61),
            SideTop = Rgb(30, 77, 54), SideBottom = Rgb(18, 50, 36),
            NavText = Rgb(216, 240, 226), NavMuted = Rgb(143, 196, 168),
            Ok = Rgb(60, 163, 106), Danger = Rgb(179, 58, 43),
            InputBg = Rgb(240, 245, 240), Chip = Rgb(213, 228, 214),
            ButtonFg = Colors.White
        },
        new()
        {
            Id = "komur",
            Name = "Kömür",
            Description = "Grafit arayüz · sarı vurgu",
            Bg = Rgb(22, 24, 28), Panel = Rgb(34, 37, 43), Line = Rgb(58, 63, 72),
            Text = Rgb(238, 240, 243), Muted = Rgb(154, 161, 172),
            Accent = Rgb(230, 184, 53), AccentHover = Rgb(201, 156, 34),
            SideTop = Rgb(28, 31, 36), SideBottom = Rgb(16, 18, 21),
            NavText = Rgb(240, 230, 200), NavMuted = Rgb(168, 158, 122),
            Ok = Rgb(107, 196, 122), Danger = Rgb(224, 106, 92),
            InputBg = Rgb(26, 29, 34), Chip = Rgb(50, 54, 62),
            ButtonFg = Rgb(26, 22, 8),
            IsDark = true
        },
        new()
        {
            Id = "buz",
            Name = "Buz",
            Description = "Soğuk gri · cam mavi",
            Bg = Rgb(238, 242, 246), Panel = Rgb(255, 255, 255), Line = Rgb(213, 222, 231),
            Text = Rgb(30, 42, 54), Muted = Rgb(106, 123, 140),
            Accent = Rgb(61, 139, 184), AccentHover = Rgb(47, 114, 152),
            SideTop = Rgb(44, 62, 80), SideBottom = Rgb(26, 39, 52),
            NavText = Rgb(224, 236, 244), NavMuted = Rgb(154, 180, 200),
            Ok = Rgb(47, 158, 122), Danger = Rgb(192, 69, 69),
            InputBg = Rgb(244, 247, 250), Chip = Rgb(220, 228, 236),
            ButtonFg = Colors.White
        }
    ];

    /// <summary>
    /// The match ignores case, so "GECE" resolves to the gece theme. A null, empty or unknown id
    /// gets All[0] instead of null, so callers never need a null check.
    /// </summary>
    public static ThemeDefinition Get(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>
    /// Color.FromRgb sets alpha to 255, so every catalogue colour is fully opaque.
    /// </summary>
    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
}

public static class ThemeService
{
    /// <summary>
    /// The file sits under the machine-wide common application data folder, so all users of the
    /// machine share one saved theme.
    /// </summary>
    private static readonly string PrefPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MelroZoWebFiltre", "admin-theme.txt");

    public static ThemeDefinition Current { get; private set; } = ThemeCatalog.All[0];

    /// <summary>
    /// Raised with a null sender after resources are updated. Loading a saved theme raises it too,
    /// because LoadSaved goes through Apply.
    /// </summary>
    public static event EventHandler<ThemeDefinition>? ThemeChanged;

    /// <summary>
    /// Never writes the file (save: false). Trim removes a trailing newline or spaces, and any read
    /// failure falls back to the studio theme.
    /// </summary>
    public static void LoadSaved()
    {
        try
        {
            if (File.Exists(PrefPath))
            {
                var id = File.ReadAllText(PrefPath).Trim();
                Apply(id, save: false);
            }
            else
            {
                // With no saved file, Current is reapplied so the resource keys still get filled
                // at startup.
                Apply(Current.Id, save: false);
            }
        }
        catch
        {
            Apply("studio", save: false);
        }
    }

    /// <summary>
    /// Current is set before the Application check. Without a running application or its resources,
    /// the method returns early: no brushes, no save and no event.
    /// </summary>
    public static void Apply(string themeId, bool save = true)
    {
        var theme = ThemeCatalog.Get(themeId);
        Current = theme;

        var app = Application.Current;
        if (app?.Resources is null) return;

        SetBrush(app, "StudioBg", theme.Bg);
        SetBrush(app, "StudioPanel", theme.Panel);
        SetBrush(app, "StudioLine", theme.Line);
        SetBrush(app, "StudioText", theme.Text);
        SetBrush(app, "StudioMuted", theme.Muted);
        SetBrush(app, "StudioAccent", theme.Accent);
        SetBrush(app, "StudioAccentHover", theme.AccentHover);
        SetBrush(app, "StudioSide", theme.SideTop);
        SetBrush(app, "StudioOk", theme.Ok);
        SetBrush(app, "StudioDanger", theme.Danger);
        SetBrush(app, "StudioInputBg", theme.InputBg);
        SetBrush(app, "StudioChip", theme.Chip);
        // The dark themes lift the panel slightly toward the text colour. The light themes pull it
        // toward the background. Example for studio: Panel (255,253,249) mixed with Bg
        // (243,239,232) at 0.62 gives R 255-7.44=247.56, rounded to 248, so the result is
        // (248,244,238).
        SetBrush(app, "StudioAlt", theme.IsDark ? Mix(theme.Panel, theme.Text, 0.06) : Mix(theme.Panel, theme.Bg, 0.62));
        SetBrush(app, "StudioHeader", theme.IsDark ? Mix(theme.Panel, theme.Accent, 0.28) : Mix(theme.Panel, theme.Accent, 0.14));
        // For dark themes the warning colour is a blend of the accent and a fixed amber. For light
        // themes it is a fixed colour no matter which theme is active.
        SetBrush(app, "StudioWarn", theme.IsDark ? Mix(theme.Accent, Color.FromRgb(230, 193, 90), 0.45) : Color.FromRgb(201, 138, 32));
        // The four Nv/Amd badge colours depend only on IsDark, not on the individual theme.
        SetBrush(app, "StudioNvBg", theme.IsDark ? Color.FromRgb(20, 53, 40) : Color.FromRgb(229, 246, 236));
        SetBrush(app, "StudioNvFg", theme.IsDark ? Color.FromRgb(125, 206, 160) : Color.FromRgb(27, 122, 67));
        SetBrush(app, "StudioAmdBg", theme.IsDark ? Color.FromRgb(58, 34, 32) : Color.FromRgb(253, 236, 234));
        SetBrush(app, "StudioAmdFg", theme.IsDark ? Color.FromRgb(240, 168, 160) : Color.FromRgb(179, 58, 43));
        SetBrush(app, "StudioButtonFg", theme.ButtonFg);
        SetBrush(app, "StudioNavText", theme.NavText);
        SetBrush(app, "StudioNavMuted", theme.NavMuted);

        // A new gradient brush replaces the old one on every call. An angle of 90 runs from
        // SideTop at the top to SideBottom at the bottom.
        app.Resources["StudioSideGradient"] = new LinearGradientBrush(theme.SideTop, theme.SideBottom, 90);

        // The converter instances are changed in place, so XAML that references them keeps the
        // same objects. A converter missing from the resources is simply skipped.
        if (app.Resources["OnlineBrushConverter"] is BoolBrushConverter onlineConv)
        {
            onlineConv.TrueBrush = new SolidColorBrush(theme.Ok);
            onlineConv.FalseBrush = new SolidColorBrush(theme.Danger);
        }

        if (app.Resources["HealthyBrushConverter"] is BoolBrushConverter healthConv)
        {
            healthConv.TrueBrush = new SolidColorBrush(theme.Ok);
            healthConv.FalseBrush = new SolidColorBrush(theme.Danger);
        }

        // The mapping is inverted here: true shows the danger colour and false shows ordinary
        // text.
        if (app.Resources["SlowNetBrushConverter"] is BoolBrushConverter slowConv)
        {
            slowConv.TrueBrush = new SolidColorBrush(theme.Danger);
            slowConv.FalseBrush = new SolidColorBrush(theme.Text);
        }

        // Save failures are swallowed. The theme is still applied and the event still fires, but
        // it will not persist to the next start.
        if (save)
        {
            try
            {
                // Creates the MelroZoWebFiltre folder if it is missing, so the first save works.
                Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!);
                File.WriteAllText(PrefPath, theme.Id);
            }
            catch { /* yoksay */ }
        }

        ThemeChanged?.Invoke(null, theme);
    }

    /// <summary>
    /// Linear blend per channel: t=0 returns a and t=1 returns b. With t between 0 and 1 each
    /// channel stays within byte range, and alpha is reset to opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
    {
        byte Blend(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromRgb(Blend(a.R, b.R), Blend(a.G, b.G), Blend(a.B, b.B));
    }

    private static void SetBrush(Application app, string key, Color color)
    {
        // An unfrozen brush that already exists is recoloured in place, so every consumer holding
        // that object updates, including StaticResource references. A frozen, missing or non-solid
        // entry is replaced, and only DynamicResource consumers see the replacement.
        if (app.Resources[key] is SolidColorBrush existing && !existing.IsFrozen)
        {
            existing.Color = color;
        }
        else
        {
            app.Resources[key] = new SolidColorBrush(color);
        }
    }
}

/// <summary>
/// View model for one theme preview card in a picker. Its brushes are snapshots and do not track
/// later theme changes.
/// </summary>
public sealed class ThemeCardVm
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required Color SideTop { get; init; }
    public required Color Accent { get; init; }
    public required Brush PanelBrush { get; init; }
    public required Brush TextBrush { get; init; }
    public required Brush MutedBrush { get; init; }
    public required Brush BorderBrush { get; init; }

    /// <summary>
    /// Creates fresh brushes on every call. The border uses the accent colour when selected and the
    /// line colour otherwise, so changing the selection means rebuilding the cards.
    /// </summary>
    public static ThemeCardVm From(ThemeDefinition t, bool selected) => new()
    {
        Id = t.Id,
        Name = t.Name,
        Description = t.Description,
        SideTop = t.SideTop,
        Accent = t.Accent,
        PanelBrush = new SolidColorBrush(t.Panel),
        TextBrush = new SolidColorBrush(t.Text),
        MutedBrush = new SolidColorBrush(t.Muted),
        BorderBrush = new SolidColorBrush(selected ? t.Accent : t.Line)
    };
}
