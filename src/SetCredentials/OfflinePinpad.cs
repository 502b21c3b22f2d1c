using SwivelSettings;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SetCredentials
{
    /// <summary>
    /// Manages offline pinpad display
    /// </summary>
    public class OfflinePinpad
    {
        /// <summary>
        /// Current pinpad images
        /// </summary>
        private static readonly Uri[] PINPAD_IMAGES = new Uri[]
        {
            new Uri("pack://application:,,,/Resources/0.png"),
            new Uri("pack://application:,,,/Resources/1.png"),
            new Uri("pack://application:,,,/Resources/2.png"),
            new Uri("pack://application:,,,/Resources/3.png"),
            new Uri("pack://application:,,,/Resources/4.png"),
            new Uri("pack://application:,,,/Resources/5.png"),
            new Uri("pack://application:,,,/Resources/6.png"),
            new Uri("pack://application:,,,/Resources/7.png"),
            new Uri("pack://application:,,,/Resources/8.png"),
            new Uri("pack://application:,,,/Resources/9.png")
        };

        /// <summary>
        /// Blank pinpad
        /// </summary>
        private static readonly Uri BLANK_PINPAD = new Uri("pack://application:,,,/Resources/pinpadBlank.png");

        /// <summary>
        /// Credential cache for this user
        /// </summary>
        private readonly CredentialCache credentialCache;

        /// <summary>
        /// Username for this pinpad session
        /// </summary>
        public string Username { get; private set; }

        /// <summary>
        /// Cached data for this session
        /// </summary>
        public CacheString CacheString { get; private set; }

        /// <summary>
        /// Create new offline pinpad instance for the given user
        /// </summary>
        /// <param name="username">User to get pinpad for</param>
        public OfflinePinpad(string username)
        {
            Username = username;
            credentialCache = CredentialCache.GetCacheForUser(username);
        }

        /// <summary>
        /// Start of a pinpad session
        /// </summary>
        public void StartSession()
        {
            // Each call consumes the next string from the user's cache, so a new session changes
            // every digit shown.
            CacheString = credentialCache.NextString();
        }

        /// <summary>
        /// Get the image for the specified pinpad
        /// </summary>
        /// <param name="index">Which pinpad to fetch image for</param>
        /// <returns>Image to use for this pinpad</returns>
        public ImageSource GetDigit(int index)
        {
            // If the cache gave no string, every call retries, so ten digits may ask the cache up
            // to ten times.
            if (CacheString == null)
            {
                StartSession();
            }

            // A digit that is absent from the string, or a missing string, shows the blank pad.
            var uri = BLANK_PINPAD;
            if (CacheString != null)
            {
                var pinpad = CacheString.SecurityString;
                if (pinpad != null && pinpad.Length >= index)
                {
                    // Only the first character of the index text is looked up, so the index is
                    // meant to be 0 to 9.
                    var current = pinpad.IndexOf(index.ToString()[0]);
                    if (current >= 0)
                    {
                        // The image shown is position + 1 of that digit in the security string,
                        // wrapping to 0.png past the end. For "5092718364", index 0 sits at
                        // position 1, so 2.png is shown; index 4 sits last, so 0.png.
                        current += 1;
                        if (current >= pinpad.Length)
                        {
                            current = 0;
                        }
                        uri = PINPAD_IMAGES[current];
                    }
                }
            }

            return new BitmapImage(uri);
        }
    }
}
