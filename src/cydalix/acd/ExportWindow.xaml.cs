/*
 * Exports cached offline credentials to a zip archive the user picks. ExportClick gathers
 * OfflineSettings, either for one typed username or for every user found in the local cache
 * folders. It then picks a default file name and lets each settings object write its own entries
 * into the archive. Per-user results are shown in the txtInfo label through Message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace cydalix.acd
{
    /// <summary>
    /// Interaction logic for ExportWindow.xaml
    /// </summary>
    public partial class ExportWindow : Window
    {
        /// <summary>
        /// Create an export window to export offline credentials
        /// </summary>
        public ExportWindow()
        {
            InitializeComponent();
            Message = "Please enter a username to export the credentials.\nLeave username blank to export all credentials.";
        }

        private void ExportClick(object sender, RoutedEventArgs e)
        {
            string username = txtUsername.Text;
            List<OfflineSettings> list = new List<OfflineSettings>();
            // A blank username exports everyone: AddAllOfflineSettings collects usernames from the
            // .cache files in the Strings, MobileApp and OATH folders, so the list is empty only
            // when none of them holds such a file.
            if (String.IsNullOrEmpty(username))
            {
                OfflineSettings.AddAllOfflineSettings(list);
                if (list.Count == 0)
                {
                    Message = "No offline credentials found";
                    return;
                }
            }
            else
            {
                // SettingsForUser reads whatever cache files the user has; with none, the returned
                // object is not Valid and its Error is reported after the save step below.
                OfflineSettings settings = OfflineSettings.SettingsForUser(username);
                if (settings == null)
                {
                    Message = "No offline credentials found for user " + username;
                    return;
                }
                list.Add(settings);
            }

            var fileDlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Zip Files|*.zip|All Files|*.*"
            };
            // One user gives a default name built from that username, e.g. "alice" becomes
            // "alice.zip"; several users share one fixed name.
            if (list.Count == 1)
                fileDlg.FileName = list[0].Username + ".zip";
            else
            {
                fileDlg.FileName = "acdoffline.zip";
            }

            StringBuilder sb = new StringBuilder();
            if (fileDlg.ShowDialog(this) == true)
            {
                var filename = fileDlg.FileName;
                try
                {
                    // FileMode.Create replaces an existing file. SaveToZip adds entries as
                    // "<folder>/<user>.cache", the two-part path that LoadCredentialsFromFile
                    // requires on import.
                    using (var fs = new System.IO.FileStream(filename, System.IO.FileMode.Create))
                    {
                        using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
                        {
                            foreach (var settings in list)
                            {
                                settings.SaveToZip(zip);
                                // SaveToZip skips settings that are already invalid and turns its
                                // own write errors into a cleared Valid, so this one check reports
                                // both cases.
                                if (!settings.Valid)
                                {
                                    sb.Append(settings.Error + "\n");
                                }
                                else
                                {
                                    sb.Append("Offline Credentials for " + settings.Username + " added\n");
                                }
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    sb.Append(error.Message + "\n");
                }
            }
            // When the save dialog is cancelled the builder is empty, so the label is cleared.
            Message = sb.ToString();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private string Message
        {
            get { return txtInfo.Content.ToString(); }
            set { txtInfo.Content = value; }
        }
    }
}
