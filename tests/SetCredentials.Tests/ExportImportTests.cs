/*
 * Tests the round trip of offline credentials through a zip, and the error texts for bad input.
 * The first test writes strings and an OATH seed for two users and snapshots every data file. It
 * then saves each user into one zip, clears the data, loads the zip, writes each user back and
 * compares the files with the snapshot. The constructor runs before each test, so every test
 * starts with empty data and no zip. Both tests share the data folder from LoginSettings and one
 * fixed zip path.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using cydalix.acd;
using SwivelSettings;
using Xunit;

namespace SetCredentials.Tests
{
    /// <summary>
    /// Export and import of offline credentials through OfflineSettings, as the two windows call it
    /// </summary>
    public class ExportImportTests
    {
        private readonly string zipFile = Path.Combine(Path.GetTempPath(), "setcredentials-test.zip");

        public ExportImportTests()
        {
            TestData.Clear();
            File.Delete(zipFile);
        }

        /// <summary>
        /// Keys are paths relative to the data root, such as "Strings/erin.cache", and values are
        /// file texts. Comparing two snapshots therefore checks both the names and the contents.
        /// </summary>
        private static Dictionary<string, string> DataFiles()
        {
            string root = LoginSettings.GetDataFolder("");
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetRelativePath(root, f), File.ReadAllText);
        }

        private void MakeZip(params string[] entries)
        {
            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    {
                        // OATH entries are left empty and every other entry gets one "string,hash"
                        // line. The empty gina entry is what produces "Unable to load offline
                        // OATH" later in the test.
                        writer.Write(entry.StartsWith("OATH") ? "" : "0123456789,abc");
                    }
                }
            }
        }

        [Fact]
        public void ExportedUsersImportAsTheSameFiles()
        {
            // The second literal is dom\ain_user. PathFor lower-cases it and turns "_" into "_u",
            // giving dom\ain_uuser. It then turns "\" into "_b", giving dom_bain_uuser.cache. The
            // round trip therefore also covers escaped file names.
            string[] users = { "erin", "dom\\ain_user" };
            foreach (var user in users)
            {
                CredentialCache.GetCacheForUser(user).ReplaceCredentials(new List<CacheString> { new CacheString(null, "5092718364", "ab12") });
                // This returns null unless AllowOfflineAuthentication is true in settings.xml, so
                // the test depends on that setting.
                OfflineOathSettings oath = OfflineOathSettings.GetOfflineOathForUser(user);
                oath.Seed = "3132333435";
                oath.Store();
            }
            Dictionary<string, string> before = DataFiles();

            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var user in users)
                {
                    OfflineSettings settings = OfflineSettings.SettingsForUser(user);
                    settings.SaveToZip(zip);
                    Assert.True(settings.Valid && settings.HasStrings && settings.HasOath, settings.Error);
                }
            }
            // The data is cleared so that every file compared at the end can only have come from
            // the zip.
            TestData.Clear();

            Dictionary<string, OfflineSettings> loaded = OfflineSettings.LoadCredentialsFromFile(zipFile);
            // The keys come back as the original user names, including the one with a backslash
            // and an underscore, not as the escaped file names.
            Assert.Equal(users.OrderBy(u => u), loaded.Keys.OrderBy(u => u));
            foreach (var settings in loaded.Values)
            {
                settings.WriteToStorage();
                Assert.True(settings.Valid, settings.Error);
            }
            Assert.Equal(before, DataFiles());
        }

        [Fact]
        public void ErrorsThatTheWindowsShow()
        {
            OfflineSettings nothing = OfflineSettings.SettingsForUser("frank");
            Assert.False(nothing.Valid);
            Assert.Equal("Unable to load offline credentials for frank", nothing.Error);

            // A missing zip gives a single result under the key "".
            OfflineSettings missing = OfflineSettings.LoadCredentialsFromFile(zipFile)[""];
            Assert.False(missing.Valid);
            Assert.Equal("The file " + zipFile + " does not exist", missing.Error);

            // One nested entry makes the whole load fail under the key "", with no per-user
            // results.
            MakeZip("Strings/erin.cache", "Strings/x/erin.cache");
            Dictionary<string, OfflineSettings> deep = OfflineSettings.LoadCredentialsFromFile(zipFile);
            Assert.Equal(new[] { "" }, deep.Keys);
            Assert.Equal("Unexpected entry in zip: \"Strings/x/erin.cache\"", deep[""].Error);

            // ZipFile.Open in Create mode throws when the file already exists, so the zip from the
            // previous step must be deleted first.
            File.Delete(zipFile);
            MakeZip("Strings/erin.cache", "Other/erin.cache", "OATH/gina.cache");
            Dictionary<string, OfflineSettings> unknown = OfflineSettings.LoadCredentialsFromFile(zipFile);
            Assert.False(unknown["erin"].Valid);
            Assert.Equal("Unrecognized file type \"Other\"", unknown["erin"].Error);
            Assert.Equal("Unable to load offline OATH", unknown["gina"].Error);
        }
    }
}
