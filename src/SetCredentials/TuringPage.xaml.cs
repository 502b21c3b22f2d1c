/*
 * Window that shows a turing image beside the main window. The image is either generated offline
 * through OfflineTuringGenerator or fetched by CoreConnector after it starts a session for the
 * user. On the offline path the security string is kept so the owner can read it through
 * GetCachedString. SendMessage shows the image the connector returns instead. Owner must be the
 * MainWindow before any call, because the username and the close notification go through it.
 */
using SwivelSettings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using cydalix.acd;

namespace SetCredentials
{
    /// <summary>
    /// Interaction logic for TuringPage.xaml
    /// </summary>
    public partial class TuringPage : Window
    {
        private readonly CoreConnector coreConnector = new CoreConnector();

        /// <summary>
        /// Set only on the offline path. An online show leaves the previous value, so
        /// GetCachedString can still return an earlier offline string.
        /// </summary>
        private CacheString currentString = null;

        private MainWindow Master
        {
            get
            {
                return (MainWindow)Owner;
            }
        }

        /// <summary>
        /// Get cached string information for this Form
        /// </summary>
        /// <returns>CacheString object (null if no cache string generated yet)</returns>
        public CacheString GetCachedString()
        {
            return currentString;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public TuringPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Show turing
        /// </summary>
        public void ShowTuring(bool offline = false)
        {
            string username = Master.Username;
            ImageSource image;

            if (offline)
            {
                // Get turing from offline generator
                var turing = OfflineTuringGenerator.Instance.GetTuring(username);
                // Each OfflineTuring.GetTuring call draws a new string from the user's credential
                // cache, so SecurityString is read after it.
                image = turing.GetTuring();
                currentString = turing.SecurityString;
            }
            else
            {
                // Start a session
                string sessionKey = coreConnector.StartSession(username);
                // If no session starts, the user sees a message and the window is not shown.
                if (string.IsNullOrEmpty(sessionKey))
                {
                    MessageBox.Show("Unable to start session for user \"" + username + "\"");
                    return;
                }

                // Get the Turing
                image = coreConnector.GetTuringImage(sessionKey);
            }

            if (image != null)
            {
                imgTuring.Source = image;
                SetPosition();
                Show();
                // Sends focus back to the main window after showing this one.
                Owner.Activate();
            }
            else
            {
                MessageBox.Show("Unable to show Turing", "TURing");
            }
        }

        /// <summary>
        /// Send the message to the user
        /// </summary>
        public void SendMessage()
        {
            string username = Master.Username;
            ImageSource image = coreConnector.SendMessage(username);

            if (image != null)
            {
                imgTuring.Source = image;
                SetPosition();
                Show();
                Owner.Activate();
            }
            else
            {
                MessageBox.Show("Unable to send message", "Message On Demand");
            }
        }

        /// <summary>
        /// Set positioning for Turing
        /// </summary>
        private void SetPosition()
        {
            // Example: owner Left 100 and Width 400 give right = 500. With this window 300 wide on
            // a 1920 screen, 800 < 1440, so Left becomes 520. Otherwise the window goes 20 to the
            // left of the owner. It is always centred vertically on the owner.
            double top = Owner.Top,
                left = Owner.Left,
                right = left + Owner.Width,
                screenWidth = SystemParameters.VirtualScreenWidth;

            if (right + Width < screenWidth * 0.75)
            {
                Left = right + 20;
            }
            else
            {
                Left = left - Width - 20;
            }
            Top = top + (Owner.Height - Height) / 2;
        }

        /// <summary>
        /// Wipe up once closed
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
        private void TuringClosed(object sender, System.EventArgs e)
        {
            // Tells the main window that this page has closed.
            Master.CloseTuring();
        }
    }
}
