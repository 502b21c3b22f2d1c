using System.Xml;

namespace SwivelSettings
{
    /// <summary>
    /// A user's OATH seed for offline login, kept as hex text
    /// </summary>
    public class OfflineOathSettings
    {
        internal const string OATH_FOLDER = "OATH";

        private readonly string filename;

        /// <summary>
        /// The seed as hex text, "" when the user has none
        /// </summary>
        public string Seed { get; set; }

        private OfflineOathSettings(string username)
        {
            filename = UserFile.PathFor(OATH_FOLDER, username);
            Seed = UserFile.Read(filename);
        }

        /// <summary>
        /// Get the offline OATH settings of a user
        /// </summary>
        /// <param name="username">The user</param>
        /// <returns>The user's settings, or null when offline login is not allowed</returns>
        public static OfflineOathSettings GetOfflineOathForUser(string username)
        {
            return LoginSettings.Instance.AllowOfflineAuthentication ? new OfflineOathSettings(username) : null;
        }

        /// <summary>
        /// Take the seed from the server's OfflineOATH element
        /// </summary>
        /// <param name="el">The OfflineOATH element, with the seed in its Seed child</param>
        public void ImportFromXml(XmlElement el)
        {
            Seed = el["Seed"]?.InnerText ?? "";
        }

        /// <summary>
        /// Keep the seed for offline login
        /// </summary>
        public void Store()
        {
            UserFile.Write(filename, Seed);
        }
    }
}
