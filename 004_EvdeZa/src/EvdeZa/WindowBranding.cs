using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using ValnoTix.Branding;
using ValnoTix.Storage.Branding;

namespace EvdeZa
{
    /// <summary>
    /// Branding for the refresh windows: the Branding node found in the agent's pipe replies, and
    /// the brushes and logo made from it.
    /// </summary>
    internal static class WindowBranding
    {
        private static readonly ManualResetEventSlim brandingFound = new ManualResetEventSlim(false);
        private static BrandingSettings branding;

        /// <summary>
        /// Takes a pipe reply as it was read (null or not XML counts as nothing) and keeps the
        /// first Branding node in it; a later reply with branding replaces the earlier one.
        /// </summary>
        internal static void ReadBrandingFromReply(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return;

            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                BrandingSettings settings = BrandingSettings.FromBrandingNode(doc.SelectSingleNode("//" + BrandingSettings.NodeName));
                if (settings == null)
                    return;

                branding = settings;
                brandingFound.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hands the branding to apply on the window's UI thread as soon as a reply has carried
        /// it; when none has within the timeout, apply is never called and the XAML colours stay.
        /// </summary>
        internal static void ApplyWhenFound(Window window, Action<BrandingSettings> apply, int timeoutMilliseconds)
        {
            Task.Run(() =>
            {
                if (!brandingFound.Wait(timeoutMilliseconds))
                    return;

                BrandingSettings settings = branding;
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        apply(settings);
                    }
                    catch
                    {
                    }
                }));
            });
        }

        /// <summary>
        /// The background gradient's colours run diagonally at even offsets; null when a colour
        /// cannot be parsed.
        /// </summary>
        internal static LinearGradientBrush CreateBackgroundBrush(BrandingSettings settings)
        {
            string[] colors = settings.GetBackgroundGradient();
            LinearGradientBrush brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            for (int i = 0; i < colors.Length; i++)
            {
                Color color;
                if (!BrandingBrushes.TryParseBrandingColor(colors[i], out color))
                    return null;
                brush.GradientStops.Add(new GradientStop(color, colors.Length > 1 ? (double)i / (colors.Length - 1) : 0));
            }

            brush.Freeze();
            return brush;
        }

        internal static SolidColorBrush CreateBrush(string color)
        {
            return BrandingBrushes.CreateBrush(color);
        }

        internal static BitmapImage LoadLogoImage(BrandingSettings settings)
        {
            return BrandingBrushes.LoadLogoImage(settings);
        }

        internal static Brush GetStatusBrush(bool wasSuccessful)
        {
            return BrandingBrushes.GetBrushForState(wasSuccessful);
        }
    }
}
