/*
 * Renders offline turing images and keeps one OfflineTuring per lowercased username. On first
 * access to Instance, the constructor takes the backgrounds and fonts folders from LoginSettings,
 * or from subfolders beside the executing assembly, and loads background paths and typefaces from
 * list files in them. ImageFromString draws a fixed frame resource, a randomly chosen background
 * in the frame's band, and then each character of the security string in a randomly chosen
 * typeface, and renders the result to a bitmap. GetTuring and ClearTuring manage the per-user
 * cache that OfflineTuring sessions come from.
 */
using SwivelSettings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Typeface = System.Windows.Media.Typeface;
using Image = System.Windows.Controls.Image;
using FontStyle = System.Windows.FontStyle;
using System.Text;
using System.Globalization;
using FontStyles = System.Windows.FontStyles;

namespace SetCredentials
{
    /// <summary>
    /// Offline turing generator (manages cache of turing objects per username)
    /// </summary>
    class OfflineTuringGenerator
    {
        /// <summary>
        /// One Random is shared by every image request, so each pick does not start again from a
        /// fresh time-based seed.
        /// </summary>
        private static readonly Random Randomizer = new Random();

        /// <summary>
        /// Minimum output size. The bitmap is the larger of these values and the frame image's own
        /// size.
        /// </summary>
        private const int TURING_WIDTH = 300;
        private const int TURING_HEIGHT = 80;
        /// <summary>
        /// The background fills a 280x32 rectangle at (10,38). That spans x 10 to 290 and y 38 to
        /// 70, so 10+280+10 = 300 and 38+32+10 = 80 match the minimum canvas.
        /// </summary>
        private const int TURING_OFFSET_LEFT = 10;
        private const int TURING_OFFSET_TOP = 38;
        private const int TURING_OFFSET_RIGHT = 10;
        private const int TURING_OFFSET_BOTTOM = 10;
        private const int TURING_FRAME_WIDTH = 280;
        private const int TURING_FRAME_HEIGHT = 32;
        /// <summary>
        /// Character centres start at (22,56) and move 28 to the right per character, so the fourth
        /// character is centred at x = 22+3*28 = 106.
        /// </summary>
        private const int DIGIT_LEFT = 22;
        private const int DIGIT_TOP = 56;
        private const int DIGIT_OFFSET = 28;
        /// <summary>
        /// Used when fonts.lst gives no positive size, and for the Arial fallback.
        /// </summary>
        private const int TURING_FONT_SIZE = 24;

        private readonly string BACKGROUNDS_FOLDER;
        private readonly string FONTS_FOLDER;

        /// <summary>
        /// Parallel to fontSizes: LoadFonts adds to both together, so index i in each list
        /// describes the same font, and it leaves at least one entry.
        /// </summary>
        private List<Typeface> typefaces = new List<Typeface>();
        private List<int> fontSizes = new List<int>();
        /// <summary>
        /// Full paths of background files that existed when loaded. The list may be empty, in which
        /// case no background is drawn.
        /// </summary>
        private List<string> backgrounds = new List<string>();

        /// <summary>
        /// Created lazily by Instance, which also runs the folder and list loading in the
        /// constructor.
        /// </summary>
        private static OfflineTuringGenerator instance = null;
        public static OfflineTuringGenerator Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new OfflineTuringGenerator();
                }
                return instance;
            }
        }

        /// <summary>
        /// Keys are lowercased usernames.
        /// </summary>
        private Dictionary<string, OfflineTuring> turingCache = new Dictionary<string, OfflineTuring>();

        /// <summary>
        /// Private constructor to prevent other instances from being created
        /// </summary>
        private OfflineTuringGenerator()
        {
            // Turns the assembly's CodeBase URI into a local path and takes its folder, which is
            // the base for the fallback folders.
            var bindir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            LoginSettings settings = LoginSettings.Instance;

            // A null or empty setting falls back to the folder beside the assembly.
            BACKGROUNDS_FOLDER = settings.BackgroundsFolder;
            if (string.IsNullOrEmpty(BACKGROUNDS_FOLDER))
            {
                BACKGROUNDS_FOLDER = bindir + "\\backgrounds";
            }
            FONTS_FOLDER = settings.FontsFolder;
            if (string.IsNullOrEmpty(FONTS_FOLDER))
            {
                FONTS_FOLDER = bindir + "\\fonts";
            }

            LoadBackgrounds();
            LoadFonts();
        }

        /// <summary>
        /// Load available fonts
        /// </summary>
        private void LoadFonts()
        {
            // Each non-blank line needs at least five comma-separated fields; shorter lines are
            // skipped. Field 0 is ignored, then come name, weight, style and size. The weight and
            // style tests are exact and case-sensitive, so "Bold" or " bold" gives normal weight.
            string listFile = FONTS_FOLDER + "\\fonts.lst";
            if (File.Exists(listFile))
            {
                using (StreamReader reader = new StreamReader(listFile, Encoding.UTF8))
                {
                    // Font names resolve against the application's Resources pack folder through
                    // "./#Name". The fonts folder itself supplies only the list file.
                    Uri resourceLocator = new Uri("pack://application:,,,/Resources/");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim() == "")
                        {
                            continue;
                        }

                        string[] parts = line.Split(',');
                        if (parts.Length >= 5)
                        {
                            string fontName = parts[1];
                            string fontWeight = parts[2];
                            string fontStyle = parts[3];
                            bool isBold = "bold".Equals(fontWeight);
                            bool isItalic = "italic".Equals(fontStyle);

                            // Non-numeric, zero or negative sizes fall back to 24.
                            if (!int.TryParse(parts[4], out int fontSize) || fontSize <= 0)
                            {
                                fontSize = TURING_FONT_SIZE;
                            }

                            Typeface typeface = new Typeface(new FontFamily(resourceLocator, "./#" + fontName), 
                                isItalic ? FontStyles.Italic : FontStyles.Normal, 
                                isBold ? FontWeights.Bold : FontWeights.Normal, 
                                FontStretches.Normal);

                            typefaces.Add(typeface);
                            fontSizes.Add(fontSize);
                        }
                    }
                }
            }

            // Makes sure there is at least one typeface, which ImageFromString needs for
            // Randomizer.Next(typefaces.Count).
            if (typefaces.Count == 0)
            {
                var typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                typefaces.Add(typeface);
                fontSizes.Add(TURING_FONT_SIZE);
            }
        }

        /// <summary>
        /// Load available backgrounds
        /// </summary>
        private void LoadBackgrounds()
        {
            // Each non-blank line is a file name relative to the backgrounds folder. Lines naming
            // files that do not exist are dropped, and without the list file there are no
            // backgrounds.
            string listFile = BACKGROUNDS_FOLDER + "\\backgrounds.lst";
            if (File.Exists(listFile))
            {
                using (StreamReader reader = new StreamReader(listFile))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (!"".Equals(line.Trim()))
                        {
                            line = BACKGROUNDS_FOLDER + "\\" + line;
                            if (File.Exists(line))
                            {
                                backgrounds.Add(line);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get offline turing (cached per user)
        /// </summary>
        /// <param name="username">User to get turing for</param>
        /// <returns>New or cached offline turing</returns>
        public OfflineTuring GetTuring(string username)
        {
            // Null or empty names get no turing.
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }

            // Lowercasing with the current culture makes "ABC" and "abc" share one cached entry.
            username = username.ToLower();
            // Returns the same instance, so its SecurityString stays in place between calls.
            if (turingCache.ContainsKey(username))
            {
                return turingCache[username];
            }

            var newTuring = new OfflineTuring(username);
            turingCache[username] = newTuring;
            return newTuring;
        }

        /// <summary>
        /// Clear cached turing for username
        /// </summary>
        /// <param name="username">User whose turing to clear</param>
        public void ClearTuring(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return;
            }

            // Lowercased the same way as in GetTuring so the keys match.
            username = username.ToLower();
            if (turingCache.ContainsKey(username))
            {
                turingCache.Remove(username);
            }
        }

        /// <summary>
        /// Generate image for the given security string value
        /// </summary>
        /// <param name="securityString">Security string to convert to image</param>
        /// <returns>Generated image for the security string value</returns>
        public ImageSource ImageFromString(string securityString)
        {
            // The background is chosen before the empty check, so Randomizer advances even when
            // only the frame is returned.
            var frame = new BitmapImage(new Uri("pack://application:,,,/Resources/turing.bmp"));
            BitmapImage background = backgrounds.Count == 0 ? null : new BitmapImage(new Uri(backgrounds[Randomizer.Next(backgrounds.Count)]));

            // With no string, the bare frame is returned and no text is drawn.
            if (string.IsNullOrEmpty(securityString))
            {
                return frame;
            }

            // One index picks both typeface and size, because the two lists are parallel.
            var fontIndex = Randomizer.Next(typefaces.Count);
            var typeface = typefaces[fontIndex];
            var fontSize = fontSizes[fontIndex];

            var drawing = new DrawingVisual();
            // Frame sizes are in device-independent units, which match pixels at the 96 DPI used
            // below.
            var width = Math.Max(TURING_WIDTH, frame.Width);
            var height = Math.Max(TURING_HEIGHT, frame.Height);

            using (DrawingContext drawingContext = drawing.RenderOpen())
            {
                // The frame is drawn first, so the background and the text are layered on top of
                // it.
                drawingContext.DrawImage(frame, new Rect(0, 0, frame.Width, frame.Height));
                if (background != null)
                {
                    drawingContext.DrawImage(background, new Rect(TURING_OFFSET_LEFT, TURING_OFFSET_TOP, TURING_FRAME_WIDTH, TURING_FRAME_HEIGHT));
                }

                double digitLeft = DIGIT_LEFT,
                    digitTop = DIGIT_TOP;

                foreach (var ch in securityString)
                {
                    FormattedText text = new FormattedText(ch.ToString(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black);
                    // Subtracting half the measured size centres each glyph on its point.
                    drawingContext.DrawText(text, new Point(digitLeft - text.Width / 2, digitTop - text.Height / 2));
                    // There is no wrapping. With 10 characters the next centre would be 22+10*28 =
                    // 302, past the 300-pixel minimum width, and anything outside the target
                    // bitmap is clipped.
                    digitLeft += DIGIT_OFFSET;
                }
            }

            // At 96 DPI one unit maps to one pixel. Pbgra32 is the pixel format RenderTargetBitmap
            // accepts.
            RenderTargetBitmap target = new RenderTargetBitmap(
                (int)width,
                (int)height,
                96,
                96,
                PixelFormats.Pbgra32
           );

            target.Render(drawing);
            return target;
        }
    }
}
