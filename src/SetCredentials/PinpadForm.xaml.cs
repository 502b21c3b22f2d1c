using System.Windows;
using System.Windows.Controls;
using cydalix.acd;
using SwivelSettings;

namespace SetCredentials
{
    /// <summary>
    /// Interaction logic for PinpadForm.xaml
    /// </summary>
    public partial class PinpadForm : Window
    {
        /// <summary>
        /// Local interface to core function
        /// </summary>
        private readonly CoreConnector connector;

        /// <summary>
        /// Local instance of offline pinpad display manager
        /// </summary>
        private OfflinePinpad pinpadSource;

        /// <summary>
        /// Main window container
        /// </summary>
        private MainWindow Master
        {
            get
            {
                // Owner must be set to the MainWindow before ShowPinpad, a click or closing runs,
                // since all of them go through this cast.
                return (MainWindow)Owner;
            }
        }

        /// <summary>
        /// Get cached string information for this Form
        /// </summary>
        /// <returns>CacheString object (null if no cache string generated yet)</returns>
        public CacheString GetCachedString()
        {
            // Online sessions leave pinpadSource null, so this returns null then.
            return pinpadSource == null ? null : pinpadSource.CacheString;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PinpadForm()
        {
            InitializeComponent();
            connector = new CoreConnector();
        }

        /// <summary>
        /// Show the pinpad form
        /// </summary>
        public void ShowPinpad(bool offline = false)
        {
            if (offline)
            {
                // A new OfflinePinpad is made on each show, which starts a session and consumes
                // one cached string each time.
                pinpadSource = new OfflinePinpad(Master.Username);
                pinpadSource.StartSession();

                pinpad0.Source = pinpadSource.GetDigit(0);
                pinpad1.Source = pinpadSource.GetDigit(1);
                pinpad2.Source = pinpadSource.GetDigit(2);
                pinpad3.Source = pinpadSource.GetDigit(3);
                pinpad4.Source = pinpadSource.GetDigit(4);
                pinpad5.Source = pinpadSource.GetDigit(5);
                pinpad6.Source = pinpadSource.GetDigit(6);
                pinpad7.Source = pinpadSource.GetDigit(7);
                pinpad8.Source = pinpadSource.GetDigit(8);
                pinpad9.Source = pinpadSource.GetDigit(9);
            }
            else
            {
                pinpadSource = null;
                string securityString = connector.StartSession(Master.Username);
                // With no session string, a fixed filler string is passed so that the ten image
                // requests still go out.
                if (string.IsNullOrEmpty(securityString))
                {
                    securityString = "xxxxxxxxxxxxxxxxxxxxxxx";
                }

                pinpad0.Source = connector.GetPinpadImage(securityString, "0");
                pinpad1.Source = connector.GetPinpadImage(securityString, "1");
                pinpad2.Source = connector.GetPinpadImage(securityString, "2");
                pinpad3.Source = connector.GetPinpadImage(securityString, "3");
                pinpad4.Source = connector.GetPinpadImage(securityString, "4");
                pinpad5.Source = connector.GetPinpadImage(securityString, "5");
                pinpad6.Source = connector.GetPinpadImage(securityString, "6");
                pinpad7.Source = connector.GetPinpadImage(securityString, "7");
                pinpad8.Source = connector.GetPinpadImage(securityString, "8");
                pinpad9.Source = connector.GetPinpadImage(securityString, "9");
            }
            SetPosition();
            Show();
        }

        /// <summary>
        /// Interpret a pinpad button click
        /// </summary>
        /// <param name="sender">Button pressed</param>
        /// <param name="e">Unused</param>
        private void PinpadClick(object sender, RoutedEventArgs e)
        {
            object pinpadIndex = ((Button)sender)?.Tag;
            if (pinpadIndex != null)
            {
                AddDigit(pinpadIndex);
            }
        }

        /// <summary>
        /// Add current digit to OTC calculation
        /// </summary>
        /// <param name="pinpadIndex">Object containing digit pressed</param>
        private void AddDigit(object pinpadIndex)
        {
            if (pinpadIndex != null && !string.IsNullOrEmpty(pinpadIndex.ToString()))
            {
                // The digit sent is the button's fixed Tag, not the digit drawn in its image.
                Master.AddOtcDigit(pinpadIndex.ToString()[0]);
            }
        }

        /// <summary>
        /// Refresh this pinpad
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PinpadRefresh(object sender, RoutedEventArgs e)
        {
            // The main window shows the pad on its own path, online or offline, and keeps the string shown.
            Master.ShowPinpad();
        }

        /// <summary>
        /// Clear the existing OTC
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PinpadClear(object sender, RoutedEventArgs e)
        {
            Master.ClearOtc();
        }

        /// <summary>
        /// Set the position of this Pinpad window
        /// </summary>
        private void SetPosition()
        {
            double top = Owner.Top,
                left = Owner.Left,
                right = left + Owner.Width,
                screenWidth = SystemParameters.VirtualScreenWidth;

            // The pinpad goes 20 units right of the owner while its right edge stays under three
            // quarters of the virtual screen width, and 20 units left of the owner otherwise. For
            // example, an owner at 100 and 400 wide on a 1920 screen gives 500 + 220 < 1440, so
            // Left = 520.
            if (right + Width < screenWidth * 0.75)
            {
                Left = right + 20;
            }
            else
            {
                Left = left - Width - 20;
            }
            // This centres the pinpad vertically on the owner: a 300-high owner puts it 10 below
            // the owner's top.
            Top = top + (Owner.Height - Height) / 2;
        }

        /// <summary>
        /// Wipe up once closed
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
        private void PinpadClosed(object sender, System.EventArgs e)
        {
            Master.ClosePinpad();
        }
    }
}
