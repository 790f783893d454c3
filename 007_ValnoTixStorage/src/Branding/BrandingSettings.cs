/*
 * Holds one set of branding values (background, text and accent colours, a logo-circle flag and an
 * optional PNG logo) as an immutable object and converts it to and from a Branding XML element.
 * Every instance, including each one made by the With methods and the XML readers, passes through
 * the constructor, which normalizes colours to #AARRGGBB (falling back to the defaults) and
 * discards a logo that fails IsValidLogoPng. The XML readers return null instead of throwing on
 * any failure, while WriteTo replaces existing Branding children of a global node. The colour
 * helpers derive gradient, secondary-text and accent-state shades from the normalized colours.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ValnoTix.Storage.Branding
{
    public sealed partial class BrandingSettings
    {
        public const string NodeName = "Branding";
        public const string DefaultBackgroundColor = "#FF0F172A";
        public const string DefaultTextColor = "#FFF1F5F9";
        public const string DefaultAccentColor = "#FF3B82F6";
        public const int LogoCanvasSize = 128;

        /// <summary>
        /// Limit on the logo's Base64 length, computed from the byte count with padding; 65536
        /// characters allows at most 49152 PNG bytes.
        /// </summary>
        public const int MaxStoredLogoBase64Length = 64 * 1024;

        /// <summary>
        /// Checked against the raw XML text before decoding. The decoded bytes must still pass
        /// IsValidLogoPng, so text between the stored limit and this limit decodes but yields no
        /// logo.
        /// </summary>
        public const int MaxReadLogoBase64Length = 256 * 1024;

        public const int MaxLogoDimension = 512;

        /// <summary>
        /// Cloned on the way in and on the way out, so no caller holds a reference to this array.
        /// </summary>
        private readonly byte[] _logoPng;

        public BrandingSettings(string backgroundColor,
                                string textColor,
                                string accentColor,
                                bool showLogoCircle,
                                byte[] logoPng)
        {
            BackgroundColor = NormalizeColor(backgroundColor, DefaultBackgroundColor);
            TextColor = NormalizeColor(textColor, DefaultTextColor);
            AccentColor = NormalizeColor(accentColor, DefaultAccentColor);
            ShowLogoCircle = showLogoCircle;
            // A null or invalid logo becomes "no logo" rather than an exception. The clone means
            // later changes to the caller's array do not affect this instance.
            _logoPng = IsValidLogoPng(logoPng) ? (byte[])logoPng.Clone() : null;
        }

        public static BrandingSettings CreateDefault()
        {
            return new BrandingSettings(DefaultBackgroundColor,
                                        DefaultTextColor,
                                        DefaultAccentColor,
                                        showLogoCircle: true,
                                        logoPng: null);
        }

        public string BackgroundColor { get; private set; }
        public string TextColor { get; private set; }
        public string AccentColor { get; private set; }
        public bool ShowLogoCircle { get; private set; }

        public bool HasLogo
        {
            get { return _logoPng != null; }
        }

        public byte[] GetLogoPng()
        {
            return _logoPng != null ? (byte[])_logoPng.Clone() : null;
        }

        #region Immutable updates

        /// <summary>
        /// Because the value goes back through the constructor, an unparseable colour falls back to
        /// the default, not to the current colour. For example, "xyz" expands to "xxyyzz", fails
        /// the hex parse and gives DefaultAccentColor for the accent.
        /// </summary>
        public BrandingSettings WithBackgroundColor(string color)
        {
            return new BrandingSettings(color, TextColor, AccentColor, ShowLogoCircle, _logoPng);
        }

        public BrandingSettings WithTextColor(string color)
        {
            return new BrandingSettings(BackgroundColor, color, AccentColor, ShowLogoCircle, _logoPng);
        }

        public BrandingSettings WithAccentColor(string color)
        {
            return new BrandingSettings(BackgroundColor, TextColor, color, ShowLogoCircle, _logoPng);
        }

        public BrandingSettings WithShowLogoCircle(bool show)
        {
            return new BrandingSettings(BackgroundColor, TextColor, AccentColor, show, _logoPng);
        }

        public BrandingSettings WithLogo(byte[] logoPng)
        {
            return new BrandingSettings(BackgroundColor, TextColor, AccentColor, ShowLogoCircle, logoPng);
        }

        #endregion

        #region XML conversion

        /// <summary>
        /// A null global node, or a global node without a Branding child, ends as null through
        /// FromBrandingNode. Exceptions raised by the lookup are also turned into null.
        /// </summary>
        public static BrandingSettings FromGlobalNode(XmlNode globalNode)
        {
            try
            {
                return FromBrandingNode(globalNode == null
                    ? null
                    : globalNode.SelectSingleNode("Branding"));
            }
            catch
            {
                return null;
            }
        }

        public static BrandingSettings FromBrandingNode(XmlNode brandingNode)
        {
            if (brandingNode == null)
                return null;

            try
            {
                // ShowLogoCircle defaults to true when the element is missing or its text is not
                // "true" or "false" (any case).
                bool showLogo = true;
                var showLogoNode = brandingNode.SelectSingleNode("ShowLogoCircle");
                string showLogoText = showLogoNode == null ? null : showLogoNode.InnerText;
                showLogoText = showLogoText == null ? null : showLogoText.Trim();
                if (bool.TryParse(showLogoText, out bool parsedShowLogo))
                    showLogo = parsedShowLogo;

                // Missing colour elements give null text, and the constructor replaces null with
                // the default colour.
                var backgroundNode = brandingNode.SelectSingleNode("BackgroundColor");
                string background = backgroundNode == null ? null : backgroundNode.InnerText;

                var textNode = brandingNode.SelectSingleNode("TextColor");
                string text = textNode == null ? null : textNode.InnerText;

                var accentNode = brandingNode.SelectSingleNode("AccentColor");
                string accent = accentNode == null ? null : accentNode.InnerText;

                bool resolvedShowLogo = showLogo;
                var logoNode = brandingNode.SelectSingleNode("LogoPng");
                // A missing or unusable LogoPng element leaves the result without a logo instead
                // of failing the whole read.
                string logo = logoNode == null ? null : logoNode.InnerText;

                return new BrandingSettings(background,
                                            text,
                                            accent,
                                            resolvedShowLogo,
                                            DecodeLogo(logo));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a machine groups XML document and extracts Data/Global/Branding.
        /// </summary>
        public static BrandingSettings FromMachineGroupsXml(string machineGroupsXml)
        {
            if (string.IsNullOrWhiteSpace(machineGroupsXml))
                return null;

            try
            {
                var document = new XmlDocument();
                // With no resolver, external resources referenced by the input text are not
                // fetched during LoadXml.
                document.XmlResolver = null;
                document.LoadXml(machineGroupsXml);

                // An absolute path. If Data, Global or Branding is missing, the node is null and
                // the result is null.
                return FromBrandingNode(document.SelectSingleNode("/Data/Global/Branding"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a branding XML document whose root element is <c>&lt;Branding&gt;</c>.
        /// </summary>
        public static BrandingSettings FromXmlString(string brandingXml)
        {
            if (string.IsNullOrWhiteSpace(brandingXml))
                return null;

            try
            {
                var document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(brandingXml);

                // The root must be named exactly "Branding" (ordinal, case-sensitive). Any other
                // root gives null.
                XmlElement brandingNode = document.DocumentElement != null
                    && string.Equals(document.DocumentElement.Name, NodeName, StringComparison.Ordinal)
                    ? document.DocumentElement
                    : null;

                return FromBrandingNode(brandingNode);
            }
            catch
            {
                return null;
            }
        }

        private static byte[] DecodeLogo(string value)
        {
            // The length test runs before decoding, so oversized text is never converted.
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaxReadLogoBase64Length)
                return null;

            try
            {
                byte[] bytes = Convert.FromBase64String(value.Trim());
                return IsValidLogoPng(bytes) ? bytes : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The element is created in doc but not attached; callers append it themselves. The
        /// colours written are already normalized. LogoPng is omitted when there is no logo, and
        /// ShowLogoCircle is written in lower case, which the reader's bool.TryParse accepts.
        /// </summary>
        public XmlElement ToXmlElement(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("Branding");

            AppendNode(doc, element, "BackgroundColor", BackgroundColor);
            AppendNode(doc, element, "TextColor", TextColor);
            AppendNode(doc, element, "AccentColor", AccentColor);
            AppendNode(doc, element, "ShowLogoCircle", ShowLogoCircle ? "true" : "false");

            if (_logoPng != null)
                AppendNode(doc, element, "LogoPng", Convert.ToBase64String(_logoPng));

            return element;
        }

        private static void AppendNode(XmlDocument doc, XmlElement parent, string name, string value)
        {
            XmlElement item = doc.CreateElement(name);
            item.InnerText = value;
            parent.AppendChild(item);
        }

        public void WriteTo(XmlNode globalNode)
        {
            if (globalNode == null)
                throw new ArgumentNullException("globalNode");

            // Removing first leaves exactly one Branding child after each write, so repeated
            // writes do not pile up elements.
            RemoveFrom(globalNode);

            // An XmlDocument's OwnerDocument is null, so when the global node is the document
            // itself it is used directly.
            XmlDocument doc = globalNode as XmlDocument ?? globalNode.OwnerDocument;
            globalNode.AppendChild(ToXmlElement(doc));
        }

        public static void RemoveFrom(XmlNode globalNode)
        {
            if (globalNode == null)
                return;

            // Matches only direct children named Branding. Deeper Branding elements are left in
            // place.
            XmlNodeList branding = globalNode.SelectNodes("Branding");
            if (branding == null)
                return;

            foreach (XmlNode node in branding)
                globalNode.RemoveChild(node);
        }

        /// <summary>
        /// Serializes the settings as an XML document with <c>&lt;Branding&gt;</c> as root element.
        /// </summary>
        public string ToXmlString()
        {
            var document = new XmlDocument();
            document.AppendChild(ToXmlElement(document));
            // No XML declaration is added, so the string starts with the Branding element.
            return document.OuterXml;
        }

        public int LogoBase64Length
        {
            get
            {
                if (_logoPng == null)
                    return 0;

                // Padded Base64 length, matching the formula in IsValidLogoPng. For example, 100
                // bytes gives (102 / 3) * 4 = 136 characters.
                return ((_logoPng.Length + 2) / 3) * 4;
            }
        }

        #endregion

        #region Color helpers

        /// <summary>
        /// Accepts an optional leading "#" followed by 3, 4, 6 or 8 hex digits; any other length
        /// fails. Short forms double each digit, so "#1E3" becomes "11EE33" and then "FF11EE33".
        /// Six digits get an opaque FF alpha. All four outputs are zero when it returns false.
        /// </summary>
        public static bool TryParseColor(string text, out byte a, out byte r, out byte g, out byte b)
        {
            a = r = g = b = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string hex = text.Trim();
            if (hex.StartsWith("#", StringComparison.Ordinal))
                hex = hex.Substring(1);

            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new StringBuilder(hex.Length * 2);
                foreach (char c in hex)
                    expanded.Append(c).Append(c);
                hex = expanded.ToString();
            }

            if (hex.Length == 6)
                hex = "FF" + hex;

            if (hex.Length != 8)
                return false;

            if (!uint.TryParse(hex,
                               NumberStyles.AllowHexSpecifier,
                               CultureInfo.InvariantCulture,
                               out uint value))
                return false;

            // The value is laid out as 0xAARRGGBB. Each shift moves one channel to the low byte,
            // and the byte cast drops the higher bits.
            a = (byte)(value >> 24);
            r = (byte)(value >> 16);
            g = (byte)(value >> 8);
            b = (byte)value;
            return true;
        }

        /// <summary>
        /// The result is always uppercase "#AARRGGBB", for example "abc" becomes "#FFAABBCC". The
        /// fallback is returned as given, without parsing.
        /// </summary>
        public static string NormalizeColor(string text, string fallback)
        {
            byte a, r, g, b;
            return TryParseColor(text, out a, out r, out g, out b)
                ? ToHex(a, r, g, b)
                : fallback;
        }

        public static string ToHex(byte a, byte r, byte g, byte b)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", a, r, g, b);
        }

        public string[] GetBackgroundGradient()
        {
            // The default background gets a fixed palette instead of computed shades.
            if (string.Equals(BackgroundColor, DefaultBackgroundColor, StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    DefaultBackgroundColor,
                    "#FF1E3A5F",
                    "#FF0F172A",
                    "#FF07101E"
                };
            }

            byte a, r, g, b;
            // The return value can be ignored because BackgroundColor was normalized by the
            // constructor and always parses.
            TryParseColor(BackgroundColor, out a, out r, out g, out b);

            // Light backgrounds are shaded toward black and dark ones toward white. For example,
            // #FF808080 has luminance 128/255 ≈ 0.502, so it mixes toward 0, and the 0.10 step
            // gives 128 − 12.8 = 115.2, rounded to 0x73.
            byte midpoint = Luminance(r, g, b) > 0.5 ? (byte)0 : (byte)255;

            return new[]
            {
                BackgroundColor,
                Mix(a, r, g, b, midpoint, 0.10),
                Mix(a, r, g, b, midpoint, 0.24),
                Mix(a, r, g, b, midpoint, 0.38)
            };
        }

        public string GetSecondaryTextColor()
        {
            byte a, r, g, b;
            TryParseColor(TextColor, out a, out r, out g, out b);
            // Only alpha is reduced, and the cast truncates. An opaque text colour gets 255 × 0.78
            // = 198.9, giving 198 (0xC6).
            return ToHex((byte)(a * 0.78), r, g, b);
        }

        public string GetAccentHoverColor()
        {
            byte a, r, g, b;
            TryParseColor(AccentColor, out a, out r, out g, out b);
            // Moves 15% toward white and keeps alpha. The default accent #FF3B82F6 becomes
            // #FF5895F7 (R: 59 + 196 × 0.15 = 88.4, rounded to 88).
            return Mix(a, r, g, b, 255, 0.15);
        }

        public string GetAccentPressedColor()
        {
            byte a, r, g, b;
            TryParseColor(AccentColor, out a, out r, out g, out b);
            // Moves 16% toward black. The default accent becomes #FF326DCF (R: 59 × 0.84 = 49.56,
            // rounded to 50).
            return Mix(a, r, g, b, 0, 0.16);
        }

        private static string Mix(byte sourceA,
                                  byte sourceR,
                                  byte sourceG,
                                  byte sourceB,
                                  byte targetRgb,
                                  double amount)
        {
            return ToHex(sourceA,
                         MixChannel(sourceR, targetRgb, amount),
                         MixChannel(sourceG, targetRgb, amount),
                         MixChannel(sourceB, targetRgb, amount));
        }

        private static byte MixChannel(byte source, byte target, double amount)
        {
            // Linear interpolation, clamped to 0..255. Math.Round rounds a .5 result to the
            // nearest even integer, so 2.5 becomes 2.
            double value = source + (target - source) * amount;
            if (value < 0.0)
                value = 0.0;
            if (value > 255.0)
                value = 255.0;
            return (byte)Math.Round(value);
        }

        /// <summary>
        /// True for a PNG (signature, then an IHDR chunk) whose sides are 1..MaxLogoDimension
        /// pixels and whose Base64 form fits MaxStoredLogoBase64Length.
        /// </summary>
        public static bool IsValidLogoPng(byte[] png)
        {
            // Twenty-four bytes is the smallest length holding the signature, the chunk length,
            // the chunk type and the width and height fields. Testing length first keeps every
            // index below in range.
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (png == null || png.Length < 24 || (png.Length + 2) / 3 * 4 > MaxStoredLogoBase64Length)
                return false;

            for (int i = 0; i < signature.Length; i++)
            {
                if (png[i] != signature[i])
                    return false;
            }

            // The chunk type sits at offset 12, after the 4-byte length at offset 8, so IHDR must
            // be the first chunk. Width and height follow at offsets 16 and 20.
            if (Encoding.ASCII.GetString(png, 12, 4) != "IHDR")
                return false;

            long width = ReadBigEndian(png, 16);
            long height = ReadBigEndian(png, 20);
            return width >= 1 && width <= MaxLogoDimension && height >= 1 && height <= MaxLogoDimension;
        }

        private static long ReadBigEndian(byte[] bytes, int offset)
        {
            // Built as a long so a set top bit cannot make the value negative. Widths up to
            // 4294967295 then simply fail the range test.
            return ((long)bytes[offset] << 24) | ((long)bytes[offset + 1] << 16) | ((long)bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private static double Luminance(byte r, byte g, byte b)
        {
            // Weighted sum using the BT.601 luma coefficients, divided by 255 to give a value from
            // 0 to 1.
            return (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        }

        #endregion
    }
}
