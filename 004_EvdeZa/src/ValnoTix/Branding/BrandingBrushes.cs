/*
 * Turns branding color strings and logo bytes into frozen WPF objects for the UI. Color text is
 * parsed by BrandingSettings.TryParseColor, so it accepts the same formats that BrandingSettings
 * stores. Two fixed status brushes are built once and handed out by GetBrushForState.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValnoTix.Storage.Branding;

namespace ValnoTix.Branding
{
    internal static class BrandingBrushes
    {
        internal static SolidColorBrush CreateBrush(string text)
        {
            Color color;
            // Returns null rather than a default brush, so callers can tell that the text was not
            // a color.
            if (!TryParseBrandingColor(text, out color)) return null;
            SolidColorBrush brush = new SolidColorBrush(color);
            // A frozen brush cannot be modified and can be shared across threads.
            brush.Freeze();
            return brush;
        }

        internal static bool TryParseBrandingColor(string text, out Color color)
        {
            // The out value is Transparent whenever parsing fails.
            color = Colors.Transparent;
            byte a, r, g, b;
            if (!BrandingSettings.TryParseColor(text, out a, out r, out g, out b)) return false;
            color = Color.FromArgb(a, r, g, b);
            return true;
        }

        internal static Brush GetBrushForState(bool wasSuccessful)
        {
            return wasSuccessful ? SuccessBrush : FailureBrush;
        }

        private static Brush MakeGradientlessBrush(byte a, byte r, byte g, byte b)
        {
            System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        internal static BitmapImage LoadLogoImage(BrandingSettings settings)
        {
            try
            {
                byte[] data = settings.GetLogoPng();
                if (data == null) return null;
                BitmapImage image = new BitmapImage();
                using (MemoryStream ms = new MemoryStream(data))
                {
                    image.BeginInit();
                    // Only the width is set, so WPF scales the height to keep the aspect ratio.
                    image.DecodePixelWidth = 128;
                    // OnLoad reads the whole stream during EndInit, which lets the MemoryStream be
                    // disposed as soon as the using block ends.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                }
                image.Freeze();
                return image;
            }
            catch { return null; }
        }

        /// <summary>
        /// These static initializers run in textual order when the class is first used, and
        /// MakeGradientlessBrush needs no other static state.
        /// </summary>
        private static readonly Brush SuccessBrush = MakeGradientlessBrush(255, 31, 35, 40);
        private static readonly Brush FailureBrush = MakeGradientlessBrush(255, 130, 84, 180);
    }
}
