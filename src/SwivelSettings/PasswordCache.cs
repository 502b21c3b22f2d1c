namespace SwivelSettings
{
    /// <summary>
    /// A user's cached password, as the server sent it
    /// </summary>
    public class PasswordCache
    {
        private const string PASSWORD_FOLDER = "Password";

        private readonly string filename;

        /// <summary>
        /// The cached password
        /// </summary>
        public string Password { get; set; }

        private PasswordCache(string username)
        {
            filename = UserFile.PathFor(PASSWORD_FOLDER, username);
            Password = UserFile.Read(filename);
        }

        /// <summary>
        /// Get the password cache of a user
        /// </summary>
        /// <param name="username">The user</param>
        /// <returns>The user's password cache</returns>
        public static PasswordCache GetCacheForUser(string username)
        {
            return new PasswordCache(username);
        }

        /// <summary>
        /// Keep the password
        /// </summary>
        public void Store()
        {
            UserFile.Write(filename, Password);
        }
    }
}
