/*
 * Drives a login window that checks a user's one-time code either against the server through
 * CoreConnector or offline against locally cached data. Leaving the username box or clicking
 * refresh picks a second-factor display from the selected credential setting. The turing and
 * pinpad windows are created on first use, owned by this window, and reused until closed. The
 * flags coreTested, coreConnected and offline are shared by every path: CheckConnectionStatus
 * reads them before any server work, and it may run TestConnection or switch to offline mode. A
 * successful online login writes the offline stores (security strings, OATH seed, cached password)
 * from the server's reply.
 */
using System;
using System.Windows;
using cydalix.acd;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Text;
using SwivelSettings;

namespace SetCredentials
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// One connector serves the whole window. Its error state is cleared whenever GetLastError
		/// is read, so each result must be read once, right after the call that set it.
		/// </summary>
		private readonly CoreConnector connector = new CoreConnector();

		/// <summary>
		/// coreTested becomes true after any TestConnection run, failed or not. coreConnected is
		/// true only when the last test got no error. Together they let CheckConnectionStatus tell
		/// "never tried" apart from "tried and failed".
		/// </summary>
		private bool coreTested = false;
		private bool coreConnected = false;

		/// <summary>
		/// Selects local checking in Login and is passed to the turing and pinpad windows.
		/// OfflineChanged and CheckConnectionStatus keep chkOffline in step with it.
		/// </summary>
		private bool offline = false;

		private TuringPage turing = null;
		private PinpadForm pinpad = null;

		// Store this here so we can re-access it after the frames have gone
		private CacheString currentString = null;

		public string Username
		{
			get
			{
				return txtUsername.Text;
			}
		}

		public MainWindow()
		{
			InitializeComponent();
			// Hidden rather than Collapsed, so the layout keeps the space for the password row
			// when caching is off.
			if (LoginSettings.Instance.PasswordCaching)
			{
				lblPassword.Visibility = Visibility.Visible;
				txtPassword.Visibility = Visibility.Visible;
			}
			else
			{
				lblPassword.Visibility = Visibility.Hidden;
				txtPassword.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Checks run in order: username, then code, then connection. The code box is cleared only
		/// after a login attempt, so a cancelled connection prompt keeps the typed code.
		/// </summary>
		private void BtnLogin_Click(object sender, RoutedEventArgs e)
		{
			if (String.IsNullOrEmpty(txtUsername.Text))
			{
				ShowAlert("Please enter a username");
			}
			else if (String.IsNullOrEmpty(txtOtc.Password))
			{
				ShowAlert("Please enter your one-time code");
			}
			else if (CheckConnectionStatus())
			{
				Login(txtUsername.Text, txtOtc.Password, txtPassword.Password);
                txtOtc.Password = "";
            }
        }

		/// <summary>
		/// Returns true at once when offline or already connected. If no test has run yet, it runs
		/// a silent test and returns true whatever the outcome. After a failed test it asks the
		/// user: Cancel returns false, Yes switches to offline, and No offers a retest. It returns
		/// true even if the retest fails or the second answer is No.
		/// </summary>
		private bool CheckConnectionStatus()
		{
			if (!offline)
			{
				if (!coreConnected)
				{
					if (coreTested)
					{
						// We are not ok to continue
						MessageBoxResult res = MessageBox.Show("Use offline authentication?", "Not connected to Sentry", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
						if (res == MessageBoxResult.Cancel)
						{
							return false;
						}
						else if (res == MessageBoxResult.Yes)
						{
							offline = true;
							chkOffline.IsChecked = true;
							return true;
						}
						else
						{
							res = MessageBox.Show("Test connection again?", "Not connected to Sentry", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
							if (res == MessageBoxResult.Cancel)
							{
								return false;
							}
							else if (res == MessageBoxResult.Yes)
							{
								TestConnection();
							}
						}
					}
					else
					{
						// We've not connected, and not tested connection
						TestConnection(false);
					}
				}
			}
			return true;
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			CloseTuring();
			ClosePinpad();
			this.Close();
		}

		/// <summary>
		/// Leaving the username box can contact the server, for example to start a turing session
		/// or send a message.
		/// </summary>
		private void TxtUsername_LostFocus(object sender, RoutedEventArgs e)
		{
			ShowTwoFactor();
		}

		private void ShowTwoFactor()
		{
			// Any value not listed here, including null, shows nothing.
			switch (LoginSettings.Instance.SelectedCredential)
			{
				case "turing":
					ShowTuring();
					break;
				case "pinpad":
					ShowPinpad();
					break;
				case "smsondemand":
					SendMessage();
					break;
				case "push":
					ShowAlert("Push not currently supported");
					break;
				case "biometric":
					ShowAlert("Biometric not currently supported");
					break;

				default:
					break;
			}
		}

		public void ClearOtc()
		{
			txtOtc.Password = "";
		}

		/// <summary>
		/// The keypad windows build the code through these public methods rather than by touching
		/// the password box.
		/// </summary>
		public void AddOtcDigit(char digit)
		{
			txtOtc.Password += digit.ToString();
		}

		public void DeleteLastOtcDigit()
		{
			// Guard so that deleting from an empty code leaves it empty instead of throwing.
			if (txtOtc.Password.Length > 0)
			{
				txtOtc.Password = txtOtc.Password.Substring(0, txtOtc.Password.Length - 1);
			}
		}

		private void ShowAlert(string text)
		{
			MessageBox.Show(text);
		}

		private void ShowTuring()
		{
			if (CheckConnectionStatus())
			{
				if (turing == null)
				{
					turing = new TuringPage
					{
						Owner = this
					};
				}

				// The same window instance is reshown on later calls, so its state carries over
				// between refreshes.
				turing.ShowTuring(offline);

				// Store this for later
				if (offline)
				{
					// Taken right after showing, so Login can check the code offline. An online
					// show leaves any earlier value in place.
					currentString = turing.GetCachedString();
				}
			}
		}

		private void SendMessage()
		{
			// Message-on-demand needs the server, so it is refused offline before any connection
			// check.
			if (offline)
			{
				ShowAlert("Message on-demand not supported offline");
			}
			else
			{
				if (CheckConnectionStatus())
				{
					if (turing == null)
					{
						turing = new TuringPage
						{
							Owner = this
						};
					}

					turing.SendMessage();
				}
			}
		}

		public void CloseTuring()
		{
			if (turing != null)
			{
				if (turing.IsVisible)
				{
					turing.Close();
				}
				// Dropping the reference makes the next show build a fresh window.
				turing = null;
			}
		}

		public void ClosePinpad()
		{
			if (pinpad != null) {
				if (pinpad.IsVisible)
				{
					pinpad.Close();
				}
				pinpad = null;
			}
		}

		public void ShowPinpad()
		{
			if (CheckConnectionStatus())
			{
				if (pinpad == null)
				{
					pinpad = new PinpadForm
					{
						Owner = this
					};
				}

				pinpad.ShowPinpad(offline);

				// Store this for later
				if (offline)
				{
					currentString = pinpad.GetCachedString();
				}
			}
		}

		/// <summary>
		/// Offline checks use this order: the string captured from the turing or pinpad window,
		/// then the user's offline OATH settings, and otherwise a not-available message. Online,
		/// empty containers go to the connector, which fills them from the reply, and the stores
		/// are then updated from them.
		/// </summary>
		private void Login (string username, string otc, string password)
		{
			string result;

			// Looked up before branching because both paths need it. Offline it tells whether OATH
			// checking is possible; online the connector may overwrite its seed.
			OfflineOathSettings offlineOATH = OfflineOathSettings.GetOfflineOathForUser(username);

			if (offline)
			{
				if (currentString == null)
				{
					if (offlineOATH != null)
					{
						result = OfflineOathAuthenticator.GetOfflineOathForUser(username).Authenticate(otc) ? "User '" + username + "' authenticated" : "Authentication failed for user '" + username + "'";
					}
					else
					{
						result = "Offline authentication not currently available";
					}
				}
				else
				{
					result = currentString.Login(otc) ? "User '" + username + "' authenticated" : "Authentication failed for user '" + username + "'";
				}
			}
			else
			{
				List<CacheString> cacheCredentials = new List<CacheString>();
				StringBuilder cachedPassword = new StringBuilder();
				if (connector.Login(username, otc, password, cacheCredentials, offlineOATH, cachedPassword))
				{
					result = "User '" + username + "' authenticated";

                    // After a passing login, HasError means the reply carried a warning, which the
                    // connector stores as its error text. Reading it also clears it.
                    if (connector.HasError)
                    {
                        result += " with warning: " + connector.GetLastError();
                    }
                    if (cacheCredentials.Count > 0)
                    {
                        // Cache failures are appended to the message rather than aborting; the
                        // login is still reported as authenticated.
                        CredentialCache strings = null;
                        try
                        {
                            strings = CredentialCache.GetCacheForUser(username);
                        }
                        catch (Exception e)
                        {
                            result += "\nUnable to create offline strings for '" + username + "': " + e.Message;
                        }

                        if (strings != null)
                        {
                            try
                            {
                                strings.ReplaceCredentials(cacheCredentials);
                                if (!strings.HasStrings)
                                {
                                    result += "\nFailed to store offline strings for '" + username + "'";
                                }
                                else
                                {
                                    result += "\nStored offline strings for '" + username + "'";
                                }
                            }
                            catch (Exception e)
                            {
                                result += "\nFailed to store offline strings for '" + username + "': " + e.Message;
                            }
                        }
                    }
					// The connector blanks the seed when the reply has third-party data. A
					// non-empty seed here is either newly imported or the one already loaded.
					if (offlineOATH != null && !String.IsNullOrEmpty(offlineOATH.Seed))
					{
						offlineOATH.Store();
						result += "\nUpdated offline OATH seed";
					}
					if (cachedPassword.Length > 0)
					{
						PasswordCache p = PasswordCache.GetCacheForUser(username);
						if (p != null)
						{
							p.Password = cachedPassword.ToString();
							p.Store();
							result += "\nUpdated cached password";
						}
					}
				}
				else
				{
					result = "Authentication failed for user '" + username + "'";
                    var e = connector.GetLastError();
                    if (!String.IsNullOrEmpty(e))
                    {
                        result += " - " + e;
                    }
				}
			}

			// Hidden rather than closed, so the same windows can be reshown for the next attempt.
			if (turing != null)
			{
				turing.Hide();
			}
			if (pinpad != null)
			{
				pinpad.Hide();
			}
			ShowAlert(result);
		}

		private void TestMenuClick(object sender, RoutedEventArgs e)
		{
			TestConnection();
		}

		/// <summary>
		/// Probes the server by asking whether a placeholder user exists. Only the error text
		/// matters: an unauthorized code means a bad agent definition or secret, and an empty one
		/// means connected. coreTested is set even when the probe throws.
		/// </summary>
		private void TestConnection(bool showSuccess = true)
		{
			try
			{
				// Reset first so that any failure path leaves the window marked as disconnected.
				coreConnected = false;
				connector.UserExists("dummy");
				var error = connector.GetLastError();
				if ("AGENT_ERROR_UNAUTHORIZED".Equals(error))
				{
					// Didn't pass
					ShowAlert("Either the Swivel agent has not been defined, or the secret is wrong");
				}
				else if (String.IsNullOrEmpty(error))
				{
					// Parsed
					if (showSuccess)
					{
						ShowAlert("Swivel Connection settings are correct");
					}
					coreConnected = true;
				}
				else
				{
					ShowAlert("Sentry returned the following result: " + error);
				}

			} catch (Exception e)
			{
				// Something went wrong with the connection
				ShowAlert(e.Message + e.StackTrace);
			}
			coreTested = true;
		}

		/// <summary>
		/// Going offline is unconditional. Going online needs a passing test or the user's
		/// confirmation. The checkbox is set from the flag at the end, so a declined switch puts
		/// the tick back.
		/// </summary>
		private void OfflineChanged(object sender, RoutedEventArgs e)
		{
			if (offline)
			{
				TestConnection(false);
				if (coreConnected)
				{
					offline = false;
				}
				else if (MessageBox.Show("Are you sure you want to use online authentication", "Sentry not available", MessageBoxButton.YesNo, MessageBoxImage.Question)
					== MessageBoxResult.Yes)
				{
					offline = false;
				}
			}
			else
			{
				offline = true;
			}
			chkOffline.IsChecked = offline;
		}

		private void RefreshClick(object sender, RoutedEventArgs e)
		{
			ShowTwoFactor();
		}

		private void ShowLogsClick(object sender, RoutedEventArgs e)
		{
			String logFilesLocation = Logger.Instance.LogLocation;
			if (logFilesLocation == null)
			{
				ShowAlert("Unable to locate logs folder");
			}
			else
			{
				// Use ProcessStartInfo class
				System.Diagnostics.Process proc = new System.Diagnostics.Process();
				System.Diagnostics.ProcessStartInfo si = proc.StartInfo;
				// Shell execution opens the folder path with its default handler.
				si.UseShellExecute = true;
				si.FileName = logFilesLocation;
				proc.Start();
			}
		}

		private void ExportOfflineClick(object sender, RoutedEventArgs e)
		{
			ExportWindow w = new ExportWindow();
			w.ShowDialog();
		}

		private void ImportOfflineClick(object sender, RoutedEventArgs e)
		{
			ImportWindow w = new ImportWindow();
			w.ShowDialog();
		}
	}
}
