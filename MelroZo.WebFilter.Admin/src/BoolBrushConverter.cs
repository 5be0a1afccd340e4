using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MelroZo.WebFilter.Admin;

/// <summary>bool → fırça; ThemeService renkleri tema değişince günceller (OnlineBrushConverter vb. App.xaml'da).</summary>
public sealed class BoolBrushConverter : IValueConverter
{
    public Brush TrueBrush { get; set; } = Brushes.SeaGreen;
    public Brush FalseBrush { get; set; } = Brushes.IndianRed;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? TrueBrush : FalseBrush;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
