/*
 * Loads offline credentials from a zip archive the user picks and writes the valid ones into the
 * local cache folders. LoadSettings runs when the window first shows and again on each load click.
 * It fills the shared settings dictionary, keyed by username, lists each entry's status in the
 * txtInfo label, and enables Store only when at least one entry is valid. StoreSettings then reads
 * that same dictionary and reports what each valid entry wrote.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace cydalix.acd
{
    /// <summary>
    /// Interaction logic for ImportWindow.xaml
    /// </summary>
    public partial class ImportWindow : Window
    {
        private string FileName
        {
            get { return txtFileName.Content.ToString(); }
            set { txtFileName.Content = value; }
        }

        private string Info
        {
            get { return txtInfo.Content.ToString(); }
            set{ txtInfo.Content = value; }
        }

        public ImportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null until a file has been loaded; each confirmed file choice replaces it entirely.
        /// </summary>
        private Dictionary<string, OfflineSettings> settings;

        private void LoadSettings()
        {
            var fileDlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Zip Files|*.zip|All Files|*.*"
            };
            if (fileDlg.ShowDialog(this) == true)
            {
                FileName = fileDlg.FileName;
                settings = OfflineSettings.LoadCredentialsFromFile(FileName);
                // An archive with no entries yields an empty dictionary. A missing file, an
                // unreadable archive or an entry not shaped "folder/file" instead comes back as a
                // single invalid entry keyed by an empty username, which the loop below reports.
                if (settings == null || settings.Count == 0)
                {
                    Info = "The file \"" + FileName + "\" did not contain any offline credentials";
                    return;
                }
                StringBuilder sb = new StringBuilder();
                bool valid = false;
                foreach (var setting in settings.Values)
                {
                    if (setting.Valid)
                    {
                        valid = true;
                        sb.Append("Offline credentials for \"" + setting.Username + "\" are valid\n");
                    }
                    else
                    {
                        sb.Append("Offline credentials for \"" + setting.Username + "\" have an error: " + setting.Error + "\n");
                    }
                }
                // Store is offered when any entry is valid; invalid entries are listed here and
                // skipped when storing.
                if (valid)
                {
                    btnStore.IsEnabled = true;
                    sb.Append("Click \"Store\" to update the valid offline credentials");
                }
                else
                {
                    sb.Append("No valid offline credentials found");
                    btnStore.IsEnabled = false;
                }
                Info = sb.ToString();
            }
            else
            {
                // A cancelled dialog keeps any earlier load and the current button state; Store is
                // disabled only when nothing has been loaded.
                if (settings == null)
                {
                    btnStore.IsEnabled = false;
                }
            }
        }

        private void StoreSettings(object sender, RoutedEventArgs e)
        {
            if (settings == null || settings.Count == 0)
            {
                Info = "No offline credentials have been loaded yet";
                return;
            }
            StringBuilder sb = new StringBuilder();
            foreach (var setting in settings.Values)
            {
                if (setting.Valid)
                {
                    // WriteToStorage writes the Strings, MobileApp and OATH data in that order; a
                    // failed write clears Valid and stops the remaining writes, so Valid is
                    // checked again to tell success from failure.
                    setting.WriteToStorage();
                    if (setting.Valid)
                    {
                        sb.Append("Stored offline credentials for user \"" + setting.Username + "\": ");
                        // started puts ", " only between parts, e.g. strings plus OATH gives
                        // "single channel, OATH seed".
                        bool started = false;
                        if (setting.HasStrings)
                        {
                            sb.Append("single channel");
                            started = true;
                        }
                        if (setting.HasMobile)
                        {
                            if (started)
                                sb.Append(", ");
                            sb.Append("mobile app strings");
                            started = true;
                        }
                        if (setting.HasOath)
                        {
                            if (started)
                                sb.Append(", ");
                            sb.Append("OATH seed");
                        }
 
                        sb.Append("\n");
                    }
                    else
                    {
                        sb.Append("Storing offline credentials for user \"" + setting.Username + " gave an error: " + setting.Error + "\n");
                    }
                }
            }
            Info = sb.ToString();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void LoadSettingsClick(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Opens the file dialog as soon as the window is shown, with this window as its owner.
            if (this.IsVisible)
            {
                LoadSettings();
            }
        }
    }
}
