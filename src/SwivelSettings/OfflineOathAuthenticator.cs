using System;
using OtpNet;

namespace SwivelSettings
{
    /// <summary>
    /// Checks a TOTP code against a user's stored OATH seed (HMAC-SHA1, 6 digits, 30 s steps)
    /// </summary>
    public class OfflineOathAuthenticator
    {
        private readonly string seed;

        private OfflineOathAuthenticator(string username)
        {
            seed = UserFile.Read(UserFile.PathFor(OfflineOathSettings.OATH_FOLDER, username)).Trim();
        }

        /// <summary>
        /// Get the authenticator of a user
        /// </summary>
        /// <param name="username">The user</param>
        /// <returns>An authenticator over the user's stored seed</returns>
        public static OfflineOathAuthenticator GetOfflineOathForUser(string username)
        {
            return new OfflineOathAuthenticator(username);
        }

        /// <summary>
        /// Check a code against the current time step and the one either side of it
        /// </summary>
        /// <param name="otc">The code the user typed</param>
        /// <returns>True when the code fits; false when the user has no seed</returns>
        public bool Authenticate(string otc)
        {
            if (String.IsNullOrEmpty(seed))
            {
                return false;
            }
            var totp = new Totp(Convert.FromHexString(seed));
            return totp.VerifyTotp(otc, out long step, new VerificationWindow(1, 1));
        }
    }
}
