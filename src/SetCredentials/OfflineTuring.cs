using SwivelSettings;
using System.Windows.Media;

namespace SetCredentials
{
    /// <summary>
    /// Manages all turing activities for a specific user (username owned by manager)
    /// </summary>
    public class OfflineTuring
    {
        /// <summary>
        /// Username this turing applies to
        /// </summary>
        public string Username { get; }

        /// <summary>
        /// Security string applicable to this turing
        /// </summary>
        public CacheString SecurityString { get; private set; }

        private CredentialCache cache;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="username">Username this turing is being generated for</param>
        public OfflineTuring(string username)
        {
            Username = username;
            cache = CredentialCache.GetCacheForUser(username);
        }

        /// <summary>
        /// End the turing session
        /// </summary>
        public void EndSession()
        {
            // The next GetTuring call draws a fresh string regardless.
            SecurityString = null;
        }

        /// <summary>
        /// Get turing image for this user
        /// </summary>
        /// <returns>Newly generated image for this user</returns>
        public ImageSource GetTuring()
        {
            // Every call consumes a new string from the cache and replaces SecurityString, so it
            // always matches the last image returned. A null cache or string yields the bare
            // frame.
            SecurityString = cache == null ? null : cache.NextString();
            return OfflineTuringGenerator.Instance.ImageFromString(SecurityString == null ? null : SecurityString.SecurityString);
        }
    }
}
