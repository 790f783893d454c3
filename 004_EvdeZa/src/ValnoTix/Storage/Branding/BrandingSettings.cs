/*
 * Holds branding values that cannot change after construction: three colors stored as "#AARRGGBB",
 * a logo-circle flag and an optional PNG logo. The constructor normalizes the colors, falling back
 * to the defaults, and drops a logo that fails IsValidLogoPng. The With methods and the XML
 * readers all build their results through that constructor. The readers accept a global node, a
 * MachineGroups document or a standalone Branding string, and return null on any failure instead
 * of throwing. ToXmlElement and WriteTo write the same element layout back out. The gradient,
 * secondary and hover/pressed colors are derived from the stored colors by linear mixing.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Text;

namespace ValnoTix.Storage.Branding
{
    public sealed partial class BrandingSettings
    {
        public const string NodeName = "Branding";
        /// <summary>
        /// The defaults are already in normalized form, so passing them through NormalizeColor
        /// returns them unchanged.
        /// </summary>
        public const string DefaultBackgroundColor = "#FF0F172A";
        public const string DefaultTextColor = "#FFF1F5F9";
        public const string DefaultAccentColor = "#FF3B82F6";
        public const int LogoCanvasSize = 128;
        public const int MaxStoredLogoBase64Length = 65536;
        /// <summary>
        /// Limit on the raw LogoBase64 text, checked in ParseLogoBase64 before any trimming or
        /// decoding.
        /// </summary>
        public const int MaxReadLogoBase64Length = 262144;
        public const int MaxLogoDimension = 512;
        /// <summary>
        /// This array is cloned on the way in and on the way out, so no caller ever holds a
        /// reference to it.
        /// </summary>
        private readonly byte[] _logoPng;
        private readonly string _backgroundColor;
        private readonly string _textColor;
        private readonly string _accentColor;
        private readonly bool _showLogoCircle;

        /// <summary>
        /// Invalid colors fall back to the defaults without any error, and an invalid logo becomes
        /// "no logo".
        /// </summary>
        public BrandingSettings(string backgroundColor, string textColor, string accentColor, bool showLogoCircle, byte[] logoPng)
        {
            _backgroundColor = NormalizeColor(backgroundColor, DefaultBackgroundColor);
            _textColor = NormalizeColor(textColor, DefaultTextColor);
            _accentColor = NormalizeColor(accentColor, DefaultAccentColor);
            _showLogoCircle = showLogoCircle;
            _logoPng = (IsValidLogoPng(logoPng) ? (byte[])logoPng.Clone() : null);
        }

        public static BrandingSettings CreateDefault()
        {
            return new BrandingSettings(
                DefaultBackgroundColor,
                DefaultTextColor,
                DefaultAccentColor,
                true,
                null);
        }

        public string BackgroundColor { get { return _backgroundColor; } }
        public string TextColor { get { return _textColor; } }
        public string AccentColor { get { return _accentColor; } }
        public bool ShowLogoCircle { get { return _showLogoCircle; } }
        public bool HasLogo { get { return _logoPng != null; } }

        public byte[] GetLogoPng()
        {
            return _logoPng == null ? null : (byte[])_logoPng.Clone();
        }

        /// <summary>
        /// The stored colors are already normalized, so they pass through unchanged, while the logo
        /// is checked and cloned again.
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

        /// <summary>
        /// Any failure, including a missing Branding child, gives null.
        /// </summary>
        public static BrandingSettings FromGlobalNode(XmlNode globalNode)
        {
            try { return FromBrandingNode(globalNode != null ? globalNode.SelectSingleNode(NodeName) : null); }
            catch { return null; }
        }

        public static BrandingSettings FromBrandingNode(XmlNode brandingNode)
        {
            if (brandingNode == null) return null;
            try
            {
                // Missing, empty or non-boolean text leaves the flag true. bool.TryParse ignores
                // case, so "TRUE" also counts.
                bool showLogoCircle = true;
                XmlNode showNode = brandingNode.SelectSingleNode("ShowLogoCircle");
                string showRaw = showNode == null ? null : showNode.InnerText;
                string showText = showRaw == null ? null : showRaw.Trim();
                bool parsedBool;
                if (bool.TryParse(showText, out parsedBool)) showLogoCircle = parsedBool;
                XmlNode backgroundNode = brandingNode.SelectSingleNode("BackgroundColor");
                // A missing element gives null, which the constructor replaces with the default
                // color.
                string background = backgroundNode == null ? null : backgroundNode.InnerText;
                XmlNode textColorNode = brandingNode.SelectSingleNode("TextColor");
                string textColor = textColorNode == null ? null : textColorNode.InnerText;
                XmlNode accentColorNode = brandingNode.SelectSingleNode("AccentColor");
                string accentColor = accentColorNode == null ? null : accentColorNode.InnerText;
                XmlNode logoBase64Node = brandingNode.SelectSingleNode("LogoBase64");
                string logoBase64 = logoBase64Node == null ? null : logoBase64Node.InnerText;
                bool finalShow = showLogoCircle;
                string finalBackground = background;
                string finalTextColor = textColor;
                string finalAccentColor = accentColor;
                string finalBase64 = logoBase64;
                // An unreadable logo only clears the logo; the colors and flag are still returned.
                return new BrandingSettings(finalBackground, finalTextColor, finalAccentColor,
                    finalShow, ParseLogoBase64(finalBase64));
            }
            catch { return null; }
        }

        public static BrandingSettings FromMachineGroupsXml(string machineGroupsXml)
        {
            if (string.IsNullOrWhiteSpace(machineGroupsXml)) return null;
            try
            {
                // With no resolver, external DTDs and entities are not fetched while loading.
                XmlDocument doc = new XmlDocument() { XmlResolver = null };
                doc.LoadXml(machineGroupsXml);
                return FromBrandingNode(doc.SelectSingleNode("/MachineGroups/Branding"));
            }
            catch { return null; }
        }

        public static BrandingSettings FromXmlString(string brandingXml)
        {
            if (string.IsNullOrWhiteSpace(brandingXml)) return null;
            try
            {
                XmlDocument doc = new XmlDocument() { XmlResolver = null };
                doc.LoadXml(brandingXml);
                // Any other root name gives null here, which makes FromBrandingNode return null.
                XmlElement root = doc.DocumentElement != null && doc.DocumentElement.Name == NodeName
                    ? doc.DocumentElement : null;
                return FromBrandingNode(root);
            }
            catch { return null; }
        }
        private static byte[] ParseLogoBase64(string encoded)
        {
            // The length limit applies before Trim, so surrounding whitespace counts toward it.
            if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > MaxReadLogoBase64Length) return null;
            try
            {
                // Malformed base64 throws a FormatException, which the catch turns into null.
                byte[] png = Convert.FromBase64String(encoded.Trim());
                return IsValidLogoPng(png) ? png : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing logo writes no LogoBase64 element at all, and reading that back gives a
        /// settings object without a logo.
        /// </summary>
        public XmlElement ToXmlElement(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("Branding");
            AppendChildText(doc, root, "BackgroundColor", BackgroundColor);
            AppendChildText(doc, root, "TextColor", TextColor);
            AppendChildText(doc, root, "AccentColor", AccentColor);
            AppendChildText(doc, root, "ShowLogoCircle", ShowLogoCircle ? "true" : "false");
            if (_logoPng != null)
                AppendChildText(doc, root, "LogoBase64", Convert.ToBase64String(_logoPng));
            return root;
        }

        public void WriteTo(XmlNode globalNode)
        {
            if (globalNode == null) throw new ArgumentNullException("globalNode");
            // Existing Branding children are removed before the new one is appended, so writing
            // twice still leaves one Branding element.
            RemoveFrom(globalNode);
            // When the node is the document itself, its OwnerDocument is null, so the node is used
            // as the document.
            XmlDocument ownerDoc = globalNode as XmlDocument;
            if (ownerDoc == null) ownerDoc = globalNode.OwnerDocument;
            globalNode.AppendChild(ToXmlElement(ownerDoc));
        }

        public static void RemoveFrom(XmlNode globalNode)
        {
            if (globalNode == null) return;
            XmlNodeList existing = globalNode.SelectNodes("Branding");
            if (existing == null) return;
            foreach (XmlNode n in existing) globalNode.RemoveChild(n);
        }
        public string ToXmlString()
        {
            // OuterXml here has no XML declaration, only the Branding element.
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(ToXmlElement(doc));
            return doc.OuterXml;
        }

        public int LogoBase64Length
        {
            get
            {
                // Base64 produces 4 characters for every started group of 3 bytes. For 100 bytes
                // that is (102 / 3) * 4 = 136.
                return _logoPng != null
                    ? (_logoPng.Length + 2) / 3 * 4 : 0;
            }
        }

        private static void AppendChildText(XmlDocument doc, XmlElement parent, string name, string value)
        {
            XmlElement child = doc.CreateElement(name);
            child.InnerText = value;
            parent.AppendChild(child);
        }
        /// <summary>
        /// Accepts an optional "#" followed by 3, 4, 6 or 8 hex digits. Short forms double each
        /// digit, and a 6-digit form gains an "FF" alpha. For example "#1E9" becomes "11EE99", then
        /// "FF11EE99". A 4-digit form is alpha first: "8F00" becomes "88FF0000".
        /// </summary>
        public static bool TryParseColor(string text, out byte a, out byte r, out byte g, out byte b)
        {
            a = r = g = b = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string working = text.Trim();
            if (working.StartsWith("#", StringComparison.Ordinal)) working = working.Substring(1);
            if (working.Length == 3 || working.Length == 4)
            {
                StringBuilder expanded = new StringBuilder(working.Length * 2);
                string src = working;
                for (int i = 0; i < src.Length; i++) { char ch = src[i]; expanded.Append(ch).Append(ch); }
                working = expanded.ToString();
            }
            if (working.Length == 6) working = "FF" + working;
            if (working.Length != 8) return false;
            uint value;
            // AllowHexSpecifier takes bare hex digits only, so a sign, an "0x" prefix or inner
            // spaces make parsing fail.
            if (!uint.TryParse(working, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                return false;
            // The digits are read as AARRGGBB, so alpha sits in the top byte.
            a = (byte)((value >> 24) & 0xFF);
            r = (byte)((value >> 16) & 0xFF);
            g = (byte)((value >> 8) & 0xFF);
            b = (byte)(value & 0xFF);
            return true;
        }

        public static string NormalizeColor(string text, string fallback)
        {
            byte a, r, g, b;
            // "#abc" normalizes to "#FFAABBCC". The fallback is returned as given, without being
            // checked.
            return TryParseColor(text, out a, out r, out g, out b) ? ToHex(a, r, g, b) : fallback;
        }
        public static string ToHex(byte a, byte r, byte g, byte b)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", a, r, g, b);
        }
        public string[] GetBackgroundGradient()
        {
            // The default background gets a fixed four-stop list instead of computed shades. The
            // comparison ignores case even though stored colors are uppercase.
            if (string.Equals(BackgroundColor, DefaultBackgroundColor, StringComparison.OrdinalIgnoreCase))
                return new[] { DefaultBackgroundColor, "#FF172033", "#FF111827", "#FF0B1120" };

            byte a, r, g, b;
            // The result can be ignored because the constructor guarantees a parseable stored
            // color.
            TryParseColor(BackgroundColor, out a, out r, out g, out b);
            // Light backgrounds are shaded toward black and dark ones toward white. For white, the
            // first red stop is 255 - 255 * 0.035 = 246.075, which rounds to 246 (F6).
            byte target = (byte)(GetLuminance(r, g, b) > 0.5 ? 0 : 255);
            return new[]
            {
                BackgroundColor,
                Shade(a, r, g, b, target, 0.035),
                Shade(a, r, g, b, target, 0.070),
                Shade(a, r, g, b, target, 0.110)
            };
        }

        public string GetSecondaryTextColor()
        {
            byte a, r, g, b;
            TryParseColor(TextColor, out a, out r, out g, out b);
            // Only alpha changes: 255 * 0.80 gives 204, and the cast truncates, so 128 gives 102.
            return ToHex((byte)(a * 0.80), r, g, b);
        }

        public string GetAccentHoverColor()
        {
            byte a, r, g, b;
            TryParseColor(AccentColor, out a, out r, out g, out b);
            // Moves 15% toward white with alpha unchanged. For the default accent, red becomes 59
            // + 196 * 0.15 = 88.4, which rounds to 88, so the result is "#FF5895F7".
            return Shade(a, r, g, b, 255, 0.15);
        }
        public string GetAccentPressedColor()
        {
            byte a, r, g, b;
            TryParseColor(AccentColor, out a, out r, out g, out b);
            // Moves each channel 15% toward black with alpha unchanged.
            return Shade(a, r, g, b, 0, 0.15);
        }

        private static string Shade(byte a, byte r, byte g, byte b, byte target, double amount)
        {
            return ToHex(a, Mix(r, target, amount), Mix(g, target, amount), Mix(b, target, amount));
        }

        private static byte Mix(byte from, byte to, double amount)
        {
            // Linear interpolation, where amount 0 keeps from and 1 gives to. The clamp guards
            // amounts outside 0 to 1, and Math.Round rounds exact halves to even.
            double value = from + ((to - from) * amount);
            if (value < 0) value = 0;
            if (value > 255) value = 255;
            return (byte)Math.Round(value);
        }

        private static double GetLuminance(byte r, byte g, byte b)
        {
            // Weighted sum in the range 0 to 1 with green counted most. Mid gray 128 gives about
            // 0.502, just above the 0.5 threshold in GetBackgroundGradient.
            return (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        }
    }
}
