using System.Windows;
using System.Windows.Media;

namespace Loura.Core.WPF
{
    public class ScreenManager
    {
    }

    public class DialogService
    {
    }

    public static class FontsAndColorsHelper
    {
        /// <summary>
        /// Puts the program's default font family and its base brushes into the application's resources.
        /// </summary>
        public static void Initialize()
        {
            ResourceDictionary resources = Application.Current.Resources;
            resources["DefaultFontFamily"] = new FontFamily("Segoe UI");
            resources["BackgroundBrush"] = Brushes.White;
            resources["ForegroundBrush"] = Brushes.Black;
            resources["AccentBrush"] = new SolidColorBrush(Color.FromRgb(0x00, 0x5A, 0x9C));
        }
    }
}
