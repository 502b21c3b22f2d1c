using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SwivelSettings;
using Xunit;

// The tests share one data folder and the stand-in's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetCredentials.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// Empty the data folder of settings.xml
        /// </summary>
        public static void Clear()
        {
            string root = LoginSettings.GetDataFolder("");
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The hash a cached string carries for its one-time code
        /// </summary>
        public static string Hash(string otc, string securityString)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(otc + securityString)));
        }
    }
}
