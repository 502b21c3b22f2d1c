using System;
using System.IO;

namespace SwivelSettings
{
    /// <summary>
    /// Where the program's logs are kept
    /// </summary>
    public class Logger
    {
        private const string LOGS_FOLDER = "Logs";

        private static Logger instance = null;

        /// <summary>
        /// The program's logger
        /// </summary>
        public static Logger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Logger();
                }
                return instance;
            }
        }

        /// <summary>
        /// The logs data folder, created when missing; null when it cannot be created
        /// </summary>
        public string LogLocation
        {
            get
            {
                try
                {
                    return Directory.CreateDirectory(LoginSettings.GetDataFolder(LOGS_FOLDER)).FullName;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
