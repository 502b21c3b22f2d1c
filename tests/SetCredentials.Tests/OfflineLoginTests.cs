/*
 * Covers the offline login paths. Cached strings are taken in file order, and separate cache
 * objects for one user share one file. A string's Login checks a code against its stored hash. An
 * OATH seed imported from XML and stored is read back and checked with TOTP. The log folder exists
 * once it is asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using OtpNet;
using SwivelSettings;
using Xunit;

namespace SetCredentials.Tests
{
    /// <summary>
    /// Offline login with cached strings or an OATH seed, and the logs folder, as MainWindow uses them
    /// </summary>
    public class OfflineLoginTests
    {
        /// <summary>
        /// The seed is hex text, as OfflineOathSettings stores it and Convert.FromHexString reads
        /// it.
        /// </summary>
        private const string SEED = "3132333435363738393031323334353637383930";

        public OfflineLoginTests()
        {
            TestData.Clear();
        }

        [Fact]
        public void CachedStringsAreHandedOutOnceEachThenNull()
        {
            var strings = new List<CacheString>
            {
                new CacheString(null, "0123456789", TestData.Hash("1234", "0123456789")),
                new CacheString(null, "9876543210", TestData.Hash("2345", "9876543210")),
            };
            var cache = CredentialCache.GetCacheForUser("carol");
            cache.ReplaceCredentials(strings);
            Assert.True(cache.HasStrings);

            CacheString first = cache.NextString();
            // A new cache object for the same user reads the same file, so it gets the second line
            // rather than the first again.
            CacheString second = CredentialCache.GetCacheForUser("carol").NextString();
            Assert.Equal("0123456789", first.SecurityString);
            Assert.Equal("9876543210", second.SecurityString);
            Assert.Null(cache.NextString());
            Assert.False(cache.HasStrings);

            // This passes only if TestData.Hash gives the lower-case hex SHA-256 of code followed
            // by string, which is what Login computes.
            Assert.True(first.Login("1234"));
            Assert.False(first.Login("2345"));
            Assert.True(second.Login("2345"));
        }

        [Fact]
        public void StoredOathSeedAcceptsTheCurrentCodeOnly()
        {
            var xml = new XmlDocument();
            xml.LoadXml("<OfflineOATH><Seed>" + SEED + "</Seed></OfflineOATH>");
            OfflineOathSettings settings = OfflineOathSettings.GetOfflineOathForUser("dave");
            settings.ImportFromXml(xml.DocumentElement);
            settings.Store();
            Assert.Equal(SEED, OfflineOathSettings.GetOfflineOathForUser("dave").Seed);

            string code = new Totp(Convert.FromHexString(SEED)).ComputeTotp();
            // Adding 500000 modulo 1000000 gives another six-digit value, for example 123456
            // becomes 623456. The D6 format keeps leading zeros, so 34 becomes "000034".
            string wrong = ((int.Parse(code) + 500000) % 1000000).ToString("D6");
            Assert.True(OfflineOathAuthenticator.GetOfflineOathForUser("dave").Authenticate(code));
            Assert.False(OfflineOathAuthenticator.GetOfflineOathForUser("dave").Authenticate(wrong));
            // erin has no seed file after the clear, so the seed is "" and Authenticate returns
            // false before any TOTP check.
            Assert.False(OfflineOathAuthenticator.GetOfflineOathForUser("erin").Authenticate(code));
        }

        [Fact]
        public void LogLocationIsAnExistingFolder()
        {
            // LogLocation is null when the folder cannot be created, and Directory.Exists returns
            // false for null, so the assertion fails in that case.
            Assert.True(Directory.Exists(Logger.Instance.LogLocation));
        }
    }
}
