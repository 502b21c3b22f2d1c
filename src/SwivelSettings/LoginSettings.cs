using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace SwivelSettings
{
    /// <summary>
    /// The program's settings, read once from settings.xml beside the program. The root element has
    /// one child per property, named as the property; a missing file or element keeps the default.
    /// </summary>
    public class LoginSettings
    {
        private const string SETTINGS_FILE = "settings.xml";

        private static LoginSettings instance = null;

        /// <summary>
        /// The settings read from settings.xml
        /// </summary>
        public static LoginSettings Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LoginSettings(Path.Combine(AppContext.BaseDirectory, SETTINGS_FILE));
                }
                return instance;
            }
        }

        private string onlineId = "";
        private int httpTimeout = 30;

        public string SwivelIP { get; private set; } = "";
        public int SwivelPort { get; private set; }
        public string SwivelContext { get; private set; } = "";
        public bool SwivelSSL { get; private set; }
        public bool SwivelAllowSelfCert { get; private set; }
        public string SwivelSecret { get; private set; } = "";

        /// <summary>
        /// Bit set of protocols: 1 SSL 3, 2 TLS 1.0, 4 TLS 1.1, 8 TLS 1.2; 0 the system default
        /// </summary>
        public int SecurityProtocol { get; private set; }

        /// <summary>
        /// Timeout of a server request in seconds; a value that is not above 0 keeps the default
        /// </summary>
        public int HttpTimeout
        {
            get { return httpTimeout; }
            private set { if (value > 0) httpTimeout = value; }
        }

        /// <summary>
        /// turing, pinpad, smsondemand, push or biometric
        /// </summary>
        public string SelectedCredential { get; private set; } = "";
        public bool PasswordCaching { get; private set; }
        public bool AllowOfflineAuthentication { get; private set; }
        public int CachedStringCount { get; private set; }

        /// <summary>
        /// The id this machine gives the server; the machine name when the setting is empty
        /// </summary>
        public string OnlineId
        {
            get { return String.IsNullOrEmpty(onlineId) ? Environment.MachineName : onlineId; }
            private set { onlineId = value; }
        }

        public string BackgroundsFolder { get; private set; } = "";
        public string FontsFolder { get; private set; } = "";

        /// <summary>
        /// The root of the data folders, relative to the program's folder unless rooted
        /// </summary>
        private string DataFolder { get; set; } = "data";

        private LoginSettings(string filename)
        {
            if (!File.Exists(filename))
            {
                return;
            }
            var doc = new XmlDocument();
            doc.Load(filename);
            foreach (var property in typeof(LoginSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var element = doc.DocumentElement?[property.Name];
                if (element != null)
                {
                    property.SetValue(this, Convert.ChangeType(element.InnerText.Trim(), property.PropertyType));
                }
            }
        }

        /// <summary>
        /// Get the data folder of the given name. The folder is not created.
        /// </summary>
        /// <param name="name">The name of the folder, for example "Strings"</param>
        /// <returns>The full path of the folder</returns>
        public static string GetDataFolder(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, Instance.DataFolder, name);
        }
    }
}
