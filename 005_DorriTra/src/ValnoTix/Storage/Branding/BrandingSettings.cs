using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ValnoTix.Storage.Branding
{
    /// <summary>
    /// Wrapper-level branding configuration.
    ///
    /// Storage format — Machine_Groups.xml, node ValnoTix/Settings/Branding:
    /// <![CDATA[
    /// <Branding>
    ///   <BackgroundColor>#0F172A</BackgroundColor>
    ///   <TextColor>#F1F5F9</TextColor>
    ///   <AccentColor>#3B82F6</AccentColor>
    ///   <ShowLogoCircle>false</ShowLogoCircle>
    ///   <LogoBase64>...</LogoBase64>   <!-- omitted entirely when no logo set -->
    /// </Branding>
    /// ]]>
    ///
    /// <para><b>Thread safety:</b> instances are immutable and can be shared
    /// freely. Parsing happens in one place (<see cref="FromBrandingNode"/>)
    /// and serialisation in one place (<see cref="ToXmlElement"/>) so the
    /// format is unambiguous on both producing and consuming sides.</para>
    /// </summary>
    public sealed partial class BrandingSettings
    {
        /// <summary>XML element name used inside the Settings node.</summary>
        public const string NodeName = "Branding";

        /// <summary>Default background colour.</summary>
        public const string DefaultBackgroundColor = "#FF0F172A";
        /// <summary>Default text colour.</summary>
        public const string DefaultTextColor = "#FFF1F5F9";
        /// <summary>Default accent colour.</summary>
        public const string DefaultAccentColor = "#FF3B82F6";

        /// <summary>Canvas size for the logo. 128x128 px.</summary>
        public const int LogoCanvasSize = 128;

        /// <summary>
        /// Hard cap on the LogoBase64 string length we WILL write to
        /// Machine_Groups.xml. ~65 KB of base64 ≈ 48 KB of PNG.
        /// </summary>
        public const int MaxStoredLogoBase64Length = 65536;

        /// <summary>
        /// Hard cap on the LogoBase64 string length we CONSUME. Longer
        /// values are ignored so an oversized logo cannot exhaust memory.
        /// Set 4x the write cap.
        /// </summary>
        public const int MaxReadLogoBase64Length = 262144;

        /// <summary>
        /// Hard cap on image dimensions the branding system will accept.
        /// </summary>
        public const int MaxLogoDimension = 512;

        private readonly byte[] logoPng;
        private readonly string bgColor;
        private readonly string textColor;
        private readonly string accentColor;
        private readonly bool showCircle;

        /// <summary>Create a settings instance. Colors are normalised to ARGB hex.</summary>
        public BrandingSettings(
            string backgroundColor,
            string textColor,
            string accentColor,
            bool showLogoCircle,
            byte[] logoPng)
        {
            // Normalise colors at construction: canonical form is "#AARRGGBB".
            this.bgColor = NormalizeColor(backgroundColor, DefaultBackgroundColor);
            this.textColor = NormalizeColor(textColor, DefaultTextColor);
            this.accentColor = NormalizeColor(accentColor, DefaultAccentColor);
            this.showCircle = showLogoCircle;
            // Defensive copy so caller can't mutate our buffer later.
            this.logoPng = (logoPng != null && IsValidLogoPng(logoPng))
                ? (byte[])logoPng.Clone()
                : null;
        }

        /// <summary>Default branding — all fallback color constants, no logo.</summary>
        public static BrandingSettings CreateDefault()
        {
            return new BrandingSettings(
                DefaultBackgroundColor,
                DefaultTextColor,
                DefaultAccentColor,
                false,
                null);
        }

        /// <summary>Background colour as "#AARRGGBB".</summary>
        public string BackgroundColor { get { return bgColor; } }
        /// <summary>Text colour as "#AARRGGBB".</summary>
        public string TextColor { get { return textColor; } }
        /// <summary>Accent colour as "#AARRGGBB".</summary>
        public string AccentColor { get { return accentColor; } }
        /// <summary>True to show a circular backdrop behind the logo.</summary>
        public bool ShowLogoCircle { get { return showCircle; } }
        /// <summary>True if a logo PNG is set.</summary>
        public bool HasLogo { get { return logoPng != null; } }
        /// <summary>Raw logo PNG bytes, or null. Returns a defensive copy.</summary>
        public byte[] GetLogoPng()
        {
            return logoPng != null ? (byte[])logoPng.Clone() : null;
        }

        /// <summary>Immutable-update: return a copy with a new background colour.</summary>
        public BrandingSettings WithBackgroundColor(string color)
        {
            // Passing the private array is fine because the constructor clones it again; the new
            // instance never shares a buffer with this one.
            return new BrandingSettings(color, this.TextColor, this.AccentColor, this.ShowLogoCircle, this.logoPng);
        }

        /// <summary>Immutable-update: return a copy with a new text colour.</summary>
        public BrandingSettings WithTextColor(string color)
        {
            return new BrandingSettings(this.BackgroundColor, color, this.AccentColor, this.ShowLogoCircle, this.logoPng);
        }

        /// <summary>Immutable-update: return a copy with a new accent colour.</summary>
        public BrandingSettings WithAccentColor(string color)
        {
            return new BrandingSettings(this.BackgroundColor, this.TextColor, color, this.ShowLogoCircle, this.logoPng);
        }

        /// <summary>Immutable-update: toggle the circle backdrop on or off.</summary>
        public BrandingSettings WithShowLogoCircle(bool show)
        {
            return new BrandingSettings(this.BackgroundColor, this.TextColor, this.AccentColor, show, this.logoPng);
        }

        /// <summary>Immutable-update: set or clear the logo PNG.</summary>
        public BrandingSettings WithLogo(byte[] logoPng)
        {
            return new BrandingSettings(this.BackgroundColor, this.TextColor, this.AccentColor, this.ShowLogoCircle, logoPng);
        }

        // ------------------------------------------------------------------
        // Serialisation
        // ------------------------------------------------------------------

        /// <summary>
        /// Read the Branding child of a Settings node. Returns null if the
        /// node is missing or unparseable.
        /// </summary>
        public static BrandingSettings FromGlobalNode(XmlNode globalNode)
        {
            try
            {
                // Any exception, including one from SelectSingleNode, becomes null. Callers cannot
                // tell a missing node from a broken one.
                return FromBrandingNode(globalNode != null ? globalNode.SelectSingleNode(NodeName) : null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parse a Branding node and return the values. Returns null if the node is
        /// missing, null, or wholly unparseable. Individual fields that fail
        /// to parse fall back to their <see cref="DefaultBackgroundColor"/> etc.
        /// so a single bad value doesn't lose the whole config. The node can
        /// be either the ValnoTix/Settings/Branding node from
        /// Machine_Groups.xml or the root of a standalone Branding document.
        /// </summary>
        public static BrandingSettings FromBrandingNode(XmlNode brandingNode)
        {
            if (brandingNode == null)
                return null;

            try
            {
                bool showLogoCircle = false;
                // Child lookups are relative to the node passed in, so the same code reads both
                // the embedded node and a standalone document root.
                XmlNode showCircleNode = brandingNode.SelectSingleNode("ShowLogoCircle");
                string showCircleText = showCircleNode == null ? null : showCircleNode.InnerText;
                bool parsedShowCircle;
                // bool.TryParse accepts "true" or "false" in any letter case. A missing, empty or
                // other value leaves the circle off.
                if (bool.TryParse(showCircleText == null ? null : showCircleText.Trim(), out parsedShowCircle))
                    showLogoCircle = parsedShowCircle;

                XmlNode backgroundNode = brandingNode.SelectSingleNode("BackgroundColor");
                string backgroundText = backgroundNode == null ? null : backgroundNode.InnerText;
                XmlNode textNode = brandingNode.SelectSingleNode("TextColor");
                string textText = textNode == null ? null : textNode.InnerText;
                XmlNode accentNode = brandingNode.SelectSingleNode("AccentColor");
                string accentText = accentNode == null ? null : accentNode.InnerText;
                XmlNode logoNode = brandingNode.SelectSingleNode("LogoBase64");
                string logoText = logoNode == null ? null : logoNode.InnerText;

                return new BrandingSettings(
                    backgroundText,
                    textText,
                    accentText,
                    showLogoCircle,
                    ParseLogoBase64(logoText));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parse a Machine_Groups.xml snapshot and return Branding from its
        /// ValnoTix/Settings/Branding node. Returns null if absent/invalid.
        /// </summary>
        public static BrandingSettings FromMachineGroupsXml(string machineGroupsXml)
        {
            if (string.IsNullOrWhiteSpace(machineGroupsXml))
                return null;

            try
            {
                // With no resolver, external DTDs and entities are not fetched while loading.
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(machineGroupsXml);
                return FromBrandingNode(
                    doc.SelectSingleNode("/ValnoTix/Settings/Branding"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parse a standalone branding XML document
        /// <![CDATA[<Branding>...</Branding>]]>. Returns null
        /// if the input is empty or structurally broken.
        /// </summary>
        public static BrandingSettings FromXmlString(string brandingXml)
        {
            if (string.IsNullOrWhiteSpace(brandingXml))
                return null;

            try
            {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(brandingXml);
                // The root must be named exactly "Branding" (case-sensitive). Any other root
                // yields null rather than defaults.
                XmlElement root = doc.DocumentElement != null &&
                    doc.DocumentElement.Name == NodeName
                    ? doc.DocumentElement
                    : null;
                return FromBrandingNode(root);
            }
            catch
            {
                return null;
            }
        }

        private static byte[] ParseLogoBase64(string raw)
        {
            // The cap is checked on the untrimmed text, so surrounding whitespace counts toward
            // MaxReadLogoBase64Length. Oversized input is never decoded.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxReadLogoBase64Length)
                return null;
            try
            {
                // Malformed base64 throws, and the catch turns that into "no logo" instead of
                // losing the other fields.
                byte[] decoded = Convert.FromBase64String(raw.Trim());
                return IsValidLogoPng(decoded) ? decoded : null;
            }
            catch { return null; }
        }

        /// <summary>Serialise to an XmlElement so callers can splice it into a larger doc.</summary>
        public XmlElement ToXmlElement(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement(NodeName);
            AddChild(doc, root, "BackgroundColor", BackgroundColor);
            AddChild(doc, root, "TextColor", TextColor);
            AddChild(doc, root, "AccentColor", AccentColor);
            // Booleans are written in lowercase, which bool.TryParse on the read side accepts.
            AddChild(doc, root, "ShowLogoCircle", ShowLogoCircle ? "true" : "false");
            // LogoBase64 is left out entirely when there is no logo, and readers treat its absence
            // as "no logo".
            if (logoPng != null)
                AddChild(doc, root, "LogoBase64", Convert.ToBase64String(logoPng));
            return root;
        }

        /// <summary>
        /// Insert or replace the Branding block inside a Settings node. The caller
        /// owns the XmlDocument and the destination node; we only touch the
        /// Branding child of that node.
        /// </summary>
        public void WriteTo(XmlNode globalNode)
        {
            if (globalNode == null) throw new ArgumentNullException("globalNode");

            // Clearing first keeps at most one Branding child after the append, even if duplicates
            // were present before.
            RemoveFrom(globalNode);

            // Figure out which XmlDocument owns the target node so we can
            // CreateElement on the right factory (works for both XmlDocument
            // and XmlElement destinations).
            XmlDocument doc = globalNode as XmlDocument ?? globalNode.OwnerDocument;
            // The element is created by the node's owning document. Appending an element created
            // by another document would throw.
            globalNode.AppendChild(ToXmlElement(doc));
        }

        /// <summary>
        /// Remove a child Branding node from a Settings node, if present.
        /// No-op if the node doesn't exist.
        /// </summary>
        public static void RemoveFrom(XmlNode globalNode)
        {
            if (globalNode == null) return;
            XmlNodeList existing = globalNode.SelectNodes("Branding");
            if (existing == null) return;
            foreach (XmlNode child in existing)
                globalNode.RemoveChild(child);
        }

        /// <summary>
        /// Serialise to a compact XML string.
        /// </summary>
        public string ToXmlString()
        {
            // No XML declaration is added, so the output is just the Branding element, which
            // FromXmlString reads back.
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(ToXmlElement(doc));
            return doc.OuterXml;
        }

        /// <summary>Length (in characters) of the base64-encoded logo, or 0 if no logo.</summary>
        public int LogoBase64Length
        {
            // Padded base64 length without encoding anything: 10 bytes gives ((10 + 2) / 3) * 4 =
            // 16 characters. This can be checked against MaxStoredLogoBase64Length before writing.
            get { return logoPng != null ? ((logoPng.Length + 2) / 3) * 4 : 0; }
        }

        private static void AddChild(XmlDocument doc, XmlElement parent, string name, string value)
        {
            XmlElement n = doc.CreateElement(name);
            n.InnerText = value;
            parent.AppendChild(n);
        }
        // ------------------------------------------------------------------
        // Colour parsing/normalisation helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Parse a "#AARRGGBB" (preferred), "#RRGGBB", "#ARGB" or "#RGB" string. Returns
        /// false on any malformed input. Never throws.
        /// </summary>
        public static bool TryParseColor(string text, out byte a, out byte r, out byte g, out byte b)
        {
            // Every output is 255 unless the whole parse succeeds, so callers that ignore the
            // result get opaque white.
            a = r = g = b = 255;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1);
            // Short forms are expanded digit by digit: "#ABC" becomes "AABBCC", then "FFAABBCC".
            // "#8ABC" becomes "88AABBCC", with alpha 0x88.
            if (s.Length == 3 || s.Length == 4)
            {
                // Short forms: double each hex digit.
                StringBuilder sb = new StringBuilder(s.Length * 2);
                for (int i = 0; i < s.Length; i++) { char c = s[i]; sb.Append(c).Append(c); }
                s = sb.ToString();
            }
            // Six digits mean no alpha was given, so full opacity is prepended. Lengths 1, 2, 5, 7
            // and 9 or more fail.
            if (s.Length == 6)
            {
                // No alpha given: full opacity.
                s = "FF" + s;
            }
            if (s.Length != 8)
            {
                return false;
            }

            uint parsed;
            // Any non-hex character, including a sign or a second "#", makes TryParse fail, and
            // the method then returns false.
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
                return false;
            // The packed value is 0xAARRGGBB, so alpha is the top byte.
            a = (byte)(parsed >> 24);
            r = (byte)(parsed >> 16);
            g = (byte)(parsed >> 8);
            b = (byte)parsed;
            return true;
        }

        /// <summary>
        /// Return the canonical "#AARRGGBB" form of a color. Falls back to the
        /// supplied default on any parse failure.
        /// </summary>
        public static string NormalizeColor(string text, string fallback)
        {
            byte a, r, g, b;
            if (TryParseColor(text, out a, out r, out g, out b))
                return ToHex(a, r, g, b);
            return fallback;
        }

        /// <summary>Format as "#AARRGGBB" uppercase.</summary>
        public static string ToHex(byte a, byte r, byte g, byte b)
        {
            // The invariant culture and X2 give two uppercase digits per channel, so the output
            // always has 9 characters and string comparisons against it are stable.
            return String.Format(CultureInfo.InvariantCulture,
                "#{0:X2}{1:X2}{2:X2}{3:X2}", a, r, g, b);
        }


        // ------------------------------------------------------------------
        // Derived colours
        // ------------------------------------------------------------------
        // Derived colours are computed from the base colours at runtime and
        // are never serialised.
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns the 4-stop background gradient as an array of
        /// ARGB hex strings.
        ///
        /// Order: left (start), lefter, right, righter (end).
        ///
        /// If BackgroundColor is the default preset, returns its fixed
        /// gradient. Otherwise derives tints/shades from the base colour.
        /// </summary>
        public string[] GetBackgroundGradient()
        {
            // The default preset gets a fixed gradient instead of the derived one. The comparison
            // relies on BackgroundColor already being in canonical "#AARRGGBB" form.
            if (string.Equals(BackgroundColor, "#FF0F172A", StringComparison.OrdinalIgnoreCase))
                return new[] { "#FF0F172A", "#FF162033", "#FF2C3950", "#FF42506C" };

            byte br, bg, bb, ba;
            // The result is ignored because the constructor stores only normalised colours or the
            // defaults, and both always parse.
            TryParseColor(BackgroundColor, out ba, out br, out bg, out bb);

            // Light backgrounds (luminance above 0.5) are mixed toward black and dark ones toward
            // white, so the gradient always moves away from the base tone.
            byte target = (Luminance(br, bg, bb) > 0.5) ? (byte)0 : (byte)255;

            // The first stop is the unchanged base, and the others move 18 %, 36 % and 54 % toward
            // the target. Alpha is kept. For a base of #FF000000 the target is white, which gives
            // #FF2E2E2E, #FF5C5C5C and #FF8A8A8A.
            return new[]
            {
                BackgroundColor,
                MixChannel(ba, br, bg, bb, target, 0.18),
                MixChannel(ba, br, bg, bb, target, 0.36),
                MixChannel(ba, br, bg, bb, target, 0.54),
            };
        }

        /// <summary>
        /// "Mute this text colour by ~30 % toward the background".
        /// Returned as ARGB hex.
        /// </summary>
        public string GetSecondaryTextColor()
        {
            byte a, r, g, b;
            TryParseColor(TextColor, out a, out r, out g, out b);
            // Only alpha is reduced and RGB stays as is, so the colour fades toward whatever is
            // drawn behind it. The cast truncates: alpha 255 becomes 178 (0xB2), not 179.
            return ToHex((byte)(a * 0.7), r, g, b);
        }

        /// <summary>
        /// Accent-hover: the accent colour pushed toward white. Returned
        /// as ARGB hex.
        /// </summary>
        public string GetAccentHoverColor()
        {
            byte a, r, g, b;
            TryParseColor(AccentColor, out a, out r, out g, out b);
            // For the default accent #FF3B82F6, each channel moves 15 % toward 255, which gives
            // #FF5895F7.
            return MixChannel(a, r, g, b, 255, 0.15);
        }

        /// <summary>
        /// Accent-pressed: the accent colour pushed toward black. Returned
        /// as ARGB hex.
        /// </summary>
        public string GetAccentPressedColor()
        {
            byte a, r, g, b;
            TryParseColor(AccentColor, out a, out r, out g, out b);
            // For the default accent #FF3B82F6, each channel moves 8 % toward 0, which gives
            // #FF3678E2.
            return MixChannel(a, r, g, b, 0, 0.08);
        }

        private static string MixChannel(byte a, byte r, byte g, byte b, byte target, double ratio)
        {
            return ToHex(a,
                MixComponent(r, target, ratio),
                MixComponent(g, target, ratio),
                MixComponent(b, target, ratio));
        }

        private static byte MixComponent(byte from, byte target, double ratio)
        {
            // With a ratio between 0 and 1 the result stays between from and target. The clamp
            // only matters for ratios outside that range. Math.Round uses banker's rounding, so an
            // exact .5 goes to the even value.
            double c = from + (target - from) * ratio;
            if (c < 0) c = 0;
            if (c > 255) c = 255;
            return (byte)Math.Round(c);
        }        private static double Luminance(byte r, byte g, byte b)
        {
            // The weights sum to 1, so the result runs from 0 (black) to 1 (white).
            return (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        }
    }
}
