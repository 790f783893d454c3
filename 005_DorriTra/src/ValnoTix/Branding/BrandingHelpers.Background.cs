using SWM = System.Windows.Media;
using ValnoTix.Storage.Branding;

namespace ValnoTix.Branding
{
    internal static partial class BrandingHelpers
    {
        /// <summary>
        /// The background gradient's colours run diagonally at even offsets. Returns null when a
        /// colour cannot be parsed, so the caller keeps its default colours.
        /// </summary>
        internal static SWM.LinearGradientBrush CreateBackgroundBrush(BrandingSettings settings)
        {
            string[] colors = settings.GetBackgroundGradient();

            SWM.LinearGradientBrush brush = new SWM.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1)
            };

            for (int i = 0; i < colors.Length; i++)
            {
                SWM.Color color;

                if ((!TryParseColor(colors[i], out color)))
                {
                    return null;
                }

                brush.GradientStops.Add(new SWM.GradientStop(color, colors.Length > 1 ? (double)i / (colors.Length - 1) : 0));
            }

            brush.Freeze();

            return brush;
        }
    }
}
