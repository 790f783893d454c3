/*
 * Turns branding colour strings and logo bytes into frozen WPF brushes and images, and holds two
 * fixed status brushes. Colour parsing goes through BrandingSettings.TryParseColor. ToSolidBrush
 * returns null for a string that does not parse, and callers use that null to reject a branding
 * set. Every brush and image returned is frozen, so it can be shared across elements and threads.
 */
using System.IO;
using SWM = System.Windows.Media;
using ValnoTix.Storage.Branding;

namespace ValnoTix.Branding
{
    internal static partial class BrandingHelpers
    {
        /// <summary>
        /// Built once by the static initializer and frozen. GetStatusBrush hands out these same
        /// instances on every call.
        /// </summary>
        private static readonly SWM.Brush positiveStatusBrush = CreateFrozenBrush((byte)NumericSource.ju(47), (byte)NumericSource.ju(48), (byte)NumericSource.ju(49), (byte)NumericSource.ju(50));
        private static readonly SWM.Brush negativeStatusBrush = CreateFrozenBrush((byte)NumericSource.ju(47), (byte)NumericSource.ju(51), (byte)NumericSource.ju(52), (byte)NumericSource.ju(37));

        internal static SWM.SolidColorBrush ToSolidBrush(string color)
        {
            SWM.Color parsedColor;

            if ((!TryParseColor(color, out parsedColor)))
            {
                return null;
            }

            SWM.SolidColorBrush brush = new SWM.SolidColorBrush(parsedColor);

            brush.Freeze();

            return brush;
        }

        internal static bool TryParseColor(string color, out SWM.Color result)
        {
            // result stays Transparent when parsing fails, so a caller that ignores the return
            // value gets an invisible colour.
            result = SWM.Colors.Transparent;

            byte alpha;
            byte red;
            byte green;
            byte blue;

            if ((BrandingSettings.TryParseColor(color, out alpha, out red, out green, out blue) == false))
            {
                return false;
            }

            result = SWM.Color.FromArgb(alpha, red, green, blue);

            return true;
        }

        internal static SWM.Brush GetStatusBrush(bool success)
        {
            if ((success == false))
            {
                return negativeStatusBrush;
            }

            return positiveStatusBrush;
        }

        private static SWM.Brush CreateFrozenBrush(byte alpha, byte red, byte green, byte blue)
        {
            SWM.SolidColorBrush brush = new SWM.SolidColorBrush(SWM.Color.FromArgb(alpha, red, green, blue));

            brush.Freeze();

            return brush;
        }

        /// <summary>
        /// Returns null when there are no logo bytes or when reading or decoding them throws.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapImage LoadLogoImage(BrandingSettings settings)
        {
            try
            {
                byte[] logoPng = settings.GetLogoPng();

                if ((logoPng != null))
                {
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();

                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(logoPng))
                    {
                        image.BeginInit();

                        // OnLoad reads the whole stream during EndInit, so the stream can be
                        // disposed when the using block ends.
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;

                        // Decodes at 48 pixels wide. No DecodePixelHeight is set, so the height
                        // keeps the image's proportions.
                        image.DecodePixelWidth = 48;

                        image.StreamSource = stream;

                        image.EndInit();
                    }

                    // Frozen after loading, so the image can be used from other threads.
                    image.Freeze();

                    return image;
                }
            }
            catch { }

            return null;
        }
    }
}
