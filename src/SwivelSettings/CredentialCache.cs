using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SwivelSettings
{
    /// <summary>
    /// A user's security strings for offline login, one "securityString,hash" line each
    /// </summary>
    public class CredentialCache
    {
        private const string STRINGS_FOLDER = "Strings";

        private readonly string filename;

        private CredentialCache(string filename)
        {
            this.filename = filename;
        }

        /// <summary>
        /// Get the string cache of a user
        /// </summary>
        /// <param name="username">The user whose strings are cached</param>
        /// <returns>The user's cache, which may hold no strings</returns>
        public static CredentialCache GetCacheForUser(string username)
        {
            return new CredentialCache(UserFile.PathFor(STRINGS_FOLDER, username));
        }

        /// <summary>
        /// True when at least one string is left
        /// </summary>
        public bool HasStrings
        {
            get
            {
                return UserFile.Read(filename).Length > 0;
            }
        }

        /// <summary>
        /// Replace all the cached strings with the given ones
        /// </summary>
        /// <param name="strings">The strings to keep</param>
        public void ReplaceCredentials(List<CacheString> strings)
        {
            UserFile.Write(filename, string.Concat(strings.Select(s => s.SecurityString + "," + s.Hash + "\n")));
        }

        /// <summary>
        /// Take the first string off the cache for good
        /// </summary>
        /// <returns>The string, or null when none is left</returns>
        public CacheString NextString()
        {
            if (!File.Exists(filename))
            {
                return null;
            }
            // The file stays locked from the read to the write, so no two callers get one string.
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var lines = new StreamReader(fs).ReadToEnd().Split('\n').Where(l => l.Length > 0).ToList();
                if (lines.Count == 0)
                {
                    return null;
                }
                fs.SetLength(0);
                using (var writer = new StreamWriter(fs))
                {
                    writer.Write(string.Concat(lines.Skip(1).Select(l => l + "\n")));
                }
                string[] parts = lines[0].Split(',');
                return new CacheString(this, parts[0], parts.Length > 1 ? parts[1] : "");
            }
        }
    }
}
