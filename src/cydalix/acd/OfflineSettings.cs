using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace cydalix.acd
{
    /// <summary>
    /// The settings for all offline credentials for a single user (single channel, OATH, Mobile)
    /// </summary>
    internal class OfflineSettings
    {
        private const string EXTN = ".cache";
        private const string MOBILE_FOLDER = "MobileApp";
        private const string MOBILE_FOLDER_LOWER = "mobileapp";
        private const string OATH_FOLDER = "OATH";
        private const string OATH_FOLDER_LOWER = "oath";
        private const string STRINGS_FOLDER = "Strings";
        private const string STRINGS_FOLDER_LOWER = "strings";

        //The username for these cache credentials
        private string username;
        //A file name that can be used to hold these cache credentials
        private string cacheFilename;

        private byte[] mobileStrings;
        private byte[] offlineOath;
        private byte[] offlineStrings;

        /// <summary>
        /// All three cache types live in separate data folders named by the type constants.
        /// </summary>
        private static string GetOfflineFolder(string name)
        {
            return SwivelSettings.LoginSettings.GetDataFolder(name);
        }

        /// <summary>
        /// Get the filename for the given username
        /// </summary>
        /// <param name="username">The username to use</param>
        /// <returns>a file name with no extension</returns>
        private static string GetFilenameForUser(string username)
        {
            // Each character that Windows does not allow in file names becomes an underscore
            // followed by a letter, so the username can be used as a cache file name. "_" itself
            // is escaped first, so the underscores of the later escapes stay as they are.
            var sb = new StringBuilder(username);
            return sb.Replace("_", "_u")
                     .Replace("\"", "_s")
                     .Replace("\\", "_b")
                     .Replace("/", "_f")
                     .Replace(":", "_c")
                     .Replace("*", "_a")
                     .Replace("?", "_q")
                     .Replace("<", "_l")
                     .Replace(">", "_g")
                     .Replace("|", "_p")
                     .ToString();
        }

        /// <summary>
        /// Get the username or a given file name
        /// </summary>
        /// <param name="filename">A filename, created with GetFilenameForUser()</param>
        /// <returns>A username, used to create the filename</returns>
        private static string GetUsernameForFileName(string filename)
        {
            // Accepts a full path, as returned by Directory.GetFiles, or a bare name. Only the
            // part after the last backslash is used.
            if (String.IsNullOrEmpty(filename)) return "";
            if (filename.IndexOf('\\') >= 0)
            {
                filename = filename.Substring(filename.LastIndexOf('\\') + 1);
            }
            if (filename.EndsWith(EXTN))
            {
                filename = filename.Substring(0, filename.LastIndexOf(EXTN, StringComparison.InvariantCulture));
            }
            var sb = new StringBuilder(filename);
            // The result is lower-cased, so usernames read from files or archives are always lower
            // case. They are compared and used as dictionary keys in that form.
            return sb.Replace("_s", "\"")
                .Replace("_b", "\\")
                .Replace("_f", "/")
                .Replace("_c", ":")
                .Replace("_a", "*")
                .Replace("_q", "?")
                .Replace("_l", "<")
                .Replace("_g", ">")
                .Replace("_p", "|")
                .Replace("_u", "_")
                .ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Set the cache filename for the current username
        /// </summary>
        private void SetCacheFilename()
        {
            cacheFilename = OfflineSettings.GetFilenameForUser(Username) + EXTN;
        }

        /// <summary>
        /// The underlying username represented by this object
        /// </summary>
        public string Username
        {
            get
            {
                return username;
            }
            // A non-empty username resets Valid to true and clears Error. Code that needs an
            // invalid state must set Valid and Error after assigning Username.
            private set
            {
                username = value;
                if (!String.IsNullOrEmpty(username))
                {
                    Valid = true;
                    Error = "";
                }
            }
        }

        /// <summary>
        /// Get the error, if any, that occured during data load
        /// </summary>
        public string Error
        {
            get;
            private set;
        }

        /// <summary>
        /// True if this cache object is valid
        /// </summary>
        public bool Valid
        {
            get;
            private set;
        }

        /// <summary>
        /// True if these cached credentials have mobile app strings
        /// </summary>
        public bool HasMobile
        {
            get
            {
                return mobileStrings != null;
            }
        }

        /// <summary>
        /// True if these cached credentials have oath
        /// </summary>
        public bool HasOath
        {
            get
            {
                return offlineOath != null;
            }
        }

        /// <summary>
        /// True if these cached credentials have single channel strings
        /// </summary>
        public bool HasStrings
        {
            get
            {
                return offlineStrings != null;
            }
        }



        /// <summary>
        /// Create an empty offline settings object that has no username and is not valid
        /// </summary>
        private OfflineSettings()
        {
            // Username is set last here. An empty value leaves the invalid state set just above.
            Valid = false;
            Error = "No username given";
            Username = "";
        }

        /// <summary>
        /// Get the settings for the given username
        /// </summary>
        /// <param name="username">The username whose settings should be checked</param>
        /// <returns>An offline settings object</returns>
        public static OfflineSettings SettingsForUser(string username)
        {
            var settings = new OfflineSettings();
            settings.CheckSettingsForUser(username);
            return settings;
        }

        /// <summary>
        /// Load offline credentials from a given file
        /// </summary>
        /// <param name="filename">The name of the file to read</param>
        /// <returns>A dictionary of username -> offline settings</returns>
        public static Dictionary<string, OfflineSettings> LoadCredentialsFromFile(string filename)
        {
            Dictionary<string, OfflineSettings> list = new Dictionary<string, OfflineSettings>();
            // Every failure is returned as a dictionary with one invalid entry under the empty
            // key, never as null.
            if (!System.IO.File.Exists(filename))
            {
                var settings = new OfflineSettings
                {
                    Valid = false,
                    Error = "The file " + filename + " does not exist",
                };
                list[""] = settings;
                return list;
            }
            try
            {
                using (var fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        //get all the entries
                        foreach (var entry in zip.Entries)
                        {
                            var name = entry.FullName;
                            // Entries must be exactly "type/file", for example
                            // "Strings/bob.cache", splitting on either slash. Any other depth
                            // discards everything loaded so far.
                            var split = name.Split(new char[] { '/', '\\' });
                            //check they meet the required path
                            if (split.Length != 2)
                            {
                                var settings = new OfflineSettings
                                {
                                    Valid = false,
                                    Error = "Unexpected entry in zip: \"" + name + "\"",
                                };
                                list.Clear();
                                list[""] = settings;
                                return list;
                            }
                            var type = split[0];
                            var userFilename = split[1];
                            // The extension is removed here without regard to case.
                            // GetUsernameForFileName only strips a lower-case ".cache".
                            if (userFilename.EndsWith(EXTN, true, CultureInfo.InvariantCulture))
                            {
                                userFilename = userFilename.Substring(0, userFilename.Length - EXTN.Length);
                            }
                            var username = GetUsernameForFileName(userFilename);
                            OfflineSettings offlineSettings;
                            // The Strings, MobileApp and OATH entries for one user merge into one
                            // object, because the key is the lower-cased username.
                            if (list.ContainsKey(username))
                            {
                                offlineSettings = list[username];
                            }
                            else
                            {
                                // Username is assigned inside the initializer, so the object
                                // starts valid until an entry fails to load.
                                offlineSettings = new OfflineSettings() { Username = username };
                                list[username] = offlineSettings;
                            }
                            offlineSettings.LoadFromZipEntry(entry, type);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                var settings = new OfflineSettings
                {
                    Valid = false,
                    Error = error.Message
                };
                // A failure part-way through drops the users already read, so a damaged archive is
                // never half imported.
                list.Clear();
                list[""] = settings;
                return list;

            }
            return list;
        }

        /// <summary>
        /// Load data from a single entry in a zip file
        /// </summary>
        /// <param name="zipEntry">The zip entry to load from</param>
        /// <param name="type">the type of the zip entry (sisngleline, oath, mobile</param>
        private void LoadFromZipEntry(System.IO.Compression.ZipArchiveEntry zipEntry, string type)
        {
            using (var fs = zipEntry.Open())
            {
                // Folder names are compared without regard to case, for example "OATH" and "oath"
                // both load as OATH.
                switch (type.ToLower(CultureInfo.InvariantCulture))
                {
                    case STRINGS_FOLDER_LOWER:
                        // The length is the uncompressed size recorded in the archive. A
                        // zero-length entry returns null and marks the user invalid.
                        offlineStrings = LoadFromStream(fs, (int)zipEntry.Length);
                        if (offlineStrings == null)
                        {
                            Valid = false;
                            // Error may already hold the exception message from LoadFromStream. It
                            // is appended after the prefix, for example "Unable to load offline
                            // strings: <message>".
                            var error = Error;
                            Error = "Unable to load offline strings";
                            if (!String.IsNullOrEmpty(error))
                            {
                                Error = Error + ": " + error;
                            }
                            return;
                        }
                        break;
                    case MOBILE_FOLDER_LOWER:
                        mobileStrings = LoadFromStream(fs, (int)zipEntry.Length);
                        if (mobileStrings == null)
                        {
                            Valid = false;
                            var error = Error;
                            Error = "Unable to load mobile strings";
                            if (!String.IsNullOrEmpty(error))
                            {
                                Error = Error + ": " + error;
                            }
                            return;
                        }
                        break;
                    case OATH_FOLDER_LOWER:
                        this.offlineOath = LoadFromStream(fs, (int)zipEntry.Length);
                        if (offlineOath == null)
                        {

                            Valid = false;
                            var error = Error;
                            Error = "Unable to load offline OATH";
                            if (!String.IsNullOrEmpty(error))
                            {
                                Error = Error + ": " + error;
                            }
                            return;
                        }
                        break;
                    // An unknown folder marks the user invalid but does not stop the other entries
                    // from loading. Nothing ever sets Valid back to true afterwards.
                    default:
                        Valid = false;
                        Error = "Unrecognized file type \"" + type + "\"";
                        break;
                }
            }
        }

        /// <summary>
        /// LOad the cache data from a given folder type
        /// </summary>
        /// <param name="type">The type of the folder to load from</param>
        /// <returns>The Data from the cache file</returns>
        private byte[] LoadFromCache(string type)
        {
            // A missing folder or file returns null, meaning that credential type is absent. Read
            // errors from ReadAllBytes are not caught here.
            string folder = OfflineSettings.GetOfflineFolder(type);
            if (!Directory.Exists(folder)) return null;
            var filename = Path.Combine(folder, this.cacheFilename);
            if (!System.IO.File.Exists(filename)) return null;
            return System.IO.File.ReadAllBytes(filename);
        }

        /// <summary>
        /// Get data from a stream
        /// </summary>
        /// <param name="stream">The stream to read from</param>
        /// <param name="length">The expected length of the stream</param>
        /// <returns>The cache data found in the stream</returns>
        private byte[] LoadFromStream(Stream stream, int length)
        {
            if (length <= 0) return null;
            try
            {
                byte[] cache = new byte[length];
                int offset = 0;
                // Read may return fewer bytes than requested, so the loop keeps reading until the
                // length is reached. If the stream ends early, the remaining bytes stay zero.
                while (offset < length)
                {
                    int read = stream.Read(cache, offset, length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                return cache;
            }
            catch (Exception error)
            {
                // Only Error is set here. The caller sets Valid to false when it sees null.
                this.Error = error.Message;
                return null;
            }
        }

        /// <summary>
        /// Get all usernames from the cache for a given cache type
        /// </summary>
        /// <param name="usernames">The list of usernames to extend with this type</param>
        /// <param name="type">The type of caches to look for</param>
        private static void AddUsernames(List<string> usernames, string type)
        {
            var folder = OfflineSettings.GetOfflineFolder(type);
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*" + EXTN))
                {
                    var username = GetUsernameForFileName(file);
                    // One user can have files in several folders. The name is kept once, so the
                    // user is loaded once.
                    if (!usernames.Contains(username))
                    {
                        usernames.Add(username);
                    }
                }
            }
        }

        /// <summary>
        /// Add any offline settings objects, for all usernames, if there are offline settings for that username
        /// </summary>
        /// <param name="list">The list to add the offline settings to</param>
        public static void AddAllOfflineSettings(List<OfflineSettings> list)
        {
            List<String> usernames = new List<string>();
            AddUsernames(usernames, STRINGS_FOLDER);
            AddUsernames(usernames, MOBILE_FOLDER);
            AddUsernames(usernames, OATH_FOLDER);
            // Each user is loaded again from all three folders, and users with unreadable files
            // come back invalid but are still added.
            foreach (var username in usernames)
            {
                var add = OfflineSettings.SettingsForUser(username);
                if (add != null)
                {
                    list.Add(add);
                }
            }
        }

        /// <summary>
        /// Write all non-null cache data, onto the local file storage. If the data cannot be stored, set the Valid and Error fields
        /// </summary>
        public void WriteToStorage()
        {
            if (!Valid) return;

            // Objects read from an archive never get cacheFilename set, so it is built here from
            // the lower-cased username.
            SetCacheFilename();
            if (HasStrings)
            {
                WriteToCache(STRINGS_FOLDER, this.offlineStrings);
                // Writing stops at the first failure, so later credential types are not written.
                // Files already written stay in place.
                if (!Valid) return;
            }
            if (HasMobile)
            {
                WriteToCache(MOBILE_FOLDER, this.mobileStrings);
                if (!Valid) return;
            }
            if (HasOath)
            {
                WriteToCache(OATH_FOLDER, this.offlineOath);
            }
        }

        /// <summary>
        /// Save the settings to a given zip file
        /// </summary>
        /// <param name="zipArchive">The zip archive to store the setting data into</param>
        public void SaveToZip(ZipArchive zipArchive)
        {
            // cacheFilename is only set by CheckSettingsForUser, so this expects an object created
            // by SettingsForUser.
            if (!Valid) return;

            try
            {
                if (HasStrings)
                {
                    // Entry names follow the "type/file" layout that LoadCredentialsFromFile
                    // requires.
                    using (var stream = zipArchive.CreateEntry(STRINGS_FOLDER + "/" + this.cacheFilename).Open())
                    {
                        stream.Write(offlineStrings, 0, offlineStrings.Length);
                    }
                }
                if (HasMobile)
                {
                    using (var stream = zipArchive.CreateEntry(MOBILE_FOLDER + "/" + this.cacheFilename).Open())
                    {
                        stream.Write(mobileStrings, 0, mobileStrings.Length);
                    }

                }
                if (HasOath)
                {
                    using (var stream = zipArchive.CreateEntry(OATH_FOLDER + "/" + this.cacheFilename).Open())
                    {
                        stream.Write(offlineOath, 0, offlineOath.Length);
                    }

                }

            }
            catch (Exception error)
            {
                // Entries already created for this user stay in the archive when a later one
                // fails.
                this.Error = error.Message;
                this.Valid = false;
            }
        }

        /// <summary>
        /// Check the settings for a user and update valid and error
        /// </summary>
        private void CheckSettingsForUser(string username)
        {
            // Username must be set before Valid is computed. Its setter resets Valid to true.
            this.Username = username;
            this.SetCacheFilename();

            this.offlineStrings = LoadFromCache(STRINGS_FOLDER);
            this.mobileStrings = LoadFromCache(MOBILE_FOLDER);
            this.offlineOath = LoadFromCache(OATH_FOLDER);

            // A user is valid if at least one of the three cache files exists. The error below
            // covers the case where none do.
            this.Valid = HasMobile || HasStrings || HasOath;
            if (!Valid)
            {
                Error = "Unable to load offline credentials for " + Username;
            }
        }

        /// <summary>
        /// Write cache data to a file
        /// </summary>
        /// <param name="type">The type of cache data</param>
        /// <param name="cache">The data to store</param>
        private void WriteToCache(string type, byte[] cache)
        {

            var folder = OfflineSettings.GetOfflineFolder(type);
            if (!Directory.Exists(folder))
            {
                try
                {
                    // A folder that cannot be created marks this object invalid, and nothing is
                    // written for this type.
                    Directory.CreateDirectory(folder);
                }
                catch(Exception error)
                {
                    Error = error.Message;
                    Valid = false;
                    return;
                }
            }

            var file = Path.Combine(folder, this.cacheFilename);
            try
            {
                // FileMode.Create replaces any existing cache file for this user and type.
                using (var fs = new FileStream(file, FileMode.Create))
                {
                    fs.Write(cache, 0, cache.Length);
                }
            }
            catch (Exception error)
            {
                Valid = false;
                Error = error.Message;
            }
        }
    }
}
