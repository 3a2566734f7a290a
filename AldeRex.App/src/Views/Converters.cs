using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AldeRex.App.Views;

/// <summary>A view model's tone name (Ok, Warn, Bad, …) as the brush it is drawn with.</summary>
public sealed class ToneBrush : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => (value as string) switch
    {
        "Ok" or "Good" or "Win" or "Low" => Brushes.SeaGreen,
        "Warn" or "Partial" => Brushes.DarkOrange,
        "Bad" or "Alert" or "High" => Brushes.Crimson,
        "Info" => Brushes.SteelBlue,
        "Faint" or "Unknown" => Brushes.Gray,
        "Trailer" => Brushes.MediumPurple,
        _ => Application.Current.Resources["Ink"],
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>The head bytes of a photo as an image; nothing when they do not decode.</summary>
public sealed class BytesImage : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] bytes) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            return image;
        }
        // The head of a recovered photo may be cut short or damaged.
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException) { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
