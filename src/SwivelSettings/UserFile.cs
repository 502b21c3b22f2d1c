using System.IO;
using System.Text;

namespace SwivelSettings
{
    /// <summary>
    /// The per-user files of the data folders, named as the offline export and import name them
    /// </summary>
    internal static class UserFile
    {
        private const string EXTN = ".cache";
        private const string SPECIALS = "\"\\/:*?<>|";
        private const string LETTERS = "sbfcaqlgp";

        /// <summary>
        /// Get the path of a user's file in a data folder
        /// </summary>
        /// <param name="folder">The name of the data folder</param>
        /// <param name="username">The user, lower-cased and escaped for the file name</param>
        /// <returns>The full path of the file</returns>
        public static string PathFor(string folder, string username)
        {
            // "_" is escaped first, so the escapes that follow keep their underscore.
            var sb = new StringBuilder(username.ToLowerInvariant()).Replace("_", "_u");
            for (int i = 0; i < SPECIALS.Length; i++)
            {
                sb.Replace(SPECIALS[i].ToString(), "_" + LETTERS[i]);
            }
            return Path.Combine(LoginSettings.GetDataFolder(folder), sb.Append(EXTN).ToString());
        }

        /// <summary>
        /// Write text to a file, creating its folder when missing
        /// </summary>
        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// The text of a file, or "" when there is none
        /// </summary>
        public static string Read(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
