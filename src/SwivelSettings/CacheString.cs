namespace SwivelSettings
{
    /// <summary>
    /// A security string kept for offline login, with the hash of its one-time code
    /// </summary>
    public class CacheString
    {
        /// <summary>
        /// The security string the user is shown
        /// </summary>
        public string SecurityString { get; }

        /// <summary>
        /// The hash that a one-time code must give, kept with the string in the cache
        /// </summary>
        internal string Hash { get; }

        /// <summary>
        /// Create a cached string
        /// </summary>
        /// <param name="cache">The cache the string was taken from; null for a string from the server</param>
        /// <param name="securityString">The security string</param>
        /// <param name="hash">The lower-case hex SHA-256 of the one-time code followed by the string</param>
        public CacheString(CredentialCache cache, string securityString, string hash)
        {
            SecurityString = securityString;
            Hash = hash;
        }

        /// <summary>
        /// Check a one-time code against this string
        /// </summary>
        /// <param name="otc">The one-time code the user typed</param>
        /// <returns>True when the code is the one this string was cached for</returns>
        public bool Login(string otc)
        {
            return new Crypto().HashID(otc + SecurityString).Equals(Hash);
        }
    }
}
