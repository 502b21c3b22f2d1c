/*
 * Builds XML agent requests, posts them to a server address assembled from LoginSettings, and
 * parses the XML replies. It also fetches turing, pinpad and message images by GET. Each request
 * clears LastError and LastException first. Transport, status and parse failures are stored rather
 * than thrown, and the public methods then return null or false. Callers read the outcome through
 * HasError and GetLastError, which clears it on read. Requests are built by string appending in a
 * fixed order: the prolog and root, then Secret and Action, an optional Username, then action
 * elements, and last the root close from CompleteAgentRequest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Xml;
using SwivelSettings;

namespace cydalix.acd
{
	class CoreConnector
	{
		private readonly LoginSettings settings = LoginSettings.Instance;

		/// <summary>
		/// Sent as the Version element of every agent request.
		/// </summary>
		private static readonly string AGENT_XML_VER = "4.1";

		/// <summary>
		/// Shared across instances to add a random query value to image and message URLs.
		/// </summary>
		private static readonly Random Randomizer = new Random();

		private StringBuilder GetSentryUrl(string suffix)
		{
			StringBuilder builder = new StringBuilder("http");
			if (settings.SwivelSSL)
			{
				builder.Append("s");
			}
			builder.Append("://");
			builder.Append(settings.SwivelIP);
			builder.Append(":");
			builder.Append(settings.SwivelPort);
			builder.Append("/");
			builder.Append(settings.SwivelContext);
			builder.Append("/");
			builder.Append(suffix);
			return builder;
		}

		/// <summary>
		/// The first parameter gets "?" and later ones "&amp;". Values are URL-encoded but keys are
		/// not. Example: sessionid "a b" gives "...?sessionid=a+b&amp;random=N", where N is from
		/// Randomizer. With no parameters the random value still gets "?".
		/// </summary>
		private string GetSentryUrl(string suffix, Dictionary<string, string> paramMap, bool addRandom = true)
		{
			StringBuilder builder = GetSentryUrl(suffix);
			string prefix = "?";
			if (paramMap != null)
			{
				foreach (var pair in paramMap)
				{
					builder.Append(prefix);
					builder.Append(pair.Key);
					builder.Append("=");
					builder.Append(WebUtility.UrlEncode(pair.Value));
					prefix = "&";
				}
			}
			if (addRandom)
			{
				builder.Append(prefix);
				builder.Append("random=");
				builder.Append(Randomizer.Next());
			}

			return builder.ToString();
		}

		private string GetImageUrl(string suffix, string sessionId)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters["sessionid"] = sessionId;
			return GetSentryUrl(suffix, parameters);
		}

		private string GetImageUrlForUsername(string suffix, string username)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters["username"] = username;
			return GetSentryUrl(suffix, parameters);
		}

		private string GetTuringUrl(string sessionId)
		{
			return GetImageUrl("SCImage", sessionId);
		}

		private string GetMessageUrl(string username)
		{
			return GetImageUrlForUsername("DCMessage", username);
		}

		private string GetPinpadUrl(string sessionId, string index)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters["sessionid"] = sessionId;
			// Combines session and index, for example session "s1" and index "3" give padno
			// "s1:3".
			parameters["padno"] = sessionId + ":" + index;
			return GetSentryUrl("SCPinPad", parameters);
		}

		private string GetAgentXmlUrl()
		{
			// Agent posts carry no query string and no random value.
			return GetSentryUrl("AgentXML").ToString();
		}

		private StringBuilder GetAgentRequestStart()
		{
			StringBuilder builder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF8\"?>");
			AddStartTag(builder, "SASRequest");
			AppendElement(builder, "Version", AGENT_XML_VER);
			return builder;
		}

		/// <summary>
		/// Only the value is escaped; element names are written as given.
		/// </summary>
		private void AppendElement(StringBuilder xml, string name, string value)
		{
			AddStartTag(xml, name);
			xml.Append(SecurityElement.Escape(value));
			AddEndTag(xml, name);
		}

		private static void AddStartTag (StringBuilder xml, string name)
		{
			xml.Append("<");
			xml.Append(name);
			xml.Append(">");
		}

		private static void AddEndTag(StringBuilder xml, string name)
		{
			xml.Append("</");
			xml.Append(name);
			xml.Append(">");
		}

		private StringBuilder GetAgentRequestForAction(string action)
		{
			StringBuilder builder = GetAgentRequestStart();
			AppendElement(builder, "Secret", settings.SwivelSecret);
			AppendElement(builder, "Action", action);
			return builder;
		}

		private string CompleteAgentRequest(StringBuilder request)
		{
			AddEndTag(request, "SASRequest");
			return request.ToString();
		}

		private StringBuilder GetAgentRequestForUser(string action, string username)
		{
			StringBuilder builder = GetAgentRequestForAction(action);
			AppendElement(builder, "Username", username);
			return builder;
		}

		private string GetSessionStartRequest(string username)
		{
			StringBuilder builder = GetAgentRequestForUser("sessionstart", username);
			return CompleteAgentRequest(builder);
		}

		/// <summary>
		/// The Data element holds a CDATA block, so the Id, StringCount and CachedPassword elements
		/// go inside it as text. The online id is always sent hashed. StringCount is added only
		/// when offline authentication is allowed and the count is positive. The password is added
		/// encrypted, and only when caching is on and a password was typed.
		/// </summary>
		private string GetLoginRequest(string username, string otc, string password = null)
		{
			StringBuilder builder = GetAgentRequestForUser("login", username);
			AppendElement(builder, "otc", otc);
			AddStartTag(builder, "ThirdParty");
			AppendElement(builder, "Name", "WindowsGINA");
			AddStartTag(builder, "Data");
            builder.Append("<![CDATA[");
            string id = settings.OnlineId;
            string hashId = new SwivelSettings.Crypto().HashID(id);
            AppendElement(builder, "Id", hashId);
			if (settings.AllowOfflineAuthentication && settings.CachedStringCount > 0)
			{
				AppendElement(builder, "StringCount", settings.CachedStringCount.ToString());
			}
			if (settings.PasswordCaching && !String.IsNullOrEmpty(password))
			{
				string encrypted = new SwivelSettings.Crypto().EncryptStringWithUsername(password, username, id);
				AppendElement(builder, "CachedPassword", encrypted);
			}
            builder.Append("]]>");
            AddEndTag(builder, "Data");
			AddEndTag(builder, "ThirdParty");
			return CompleteAgentRequest(builder);
		}

		private string GetExistsRequest(string username)
		{
			StringBuilder builder = GetAgentRequestForUser("exists", username);
			return CompleteAgentRequest(builder);
		}

		private string GetPingRequest()
		{
			StringBuilder builder = GetAgentRequestForAction("ping");
			return CompleteAgentRequest(builder);
		}

		private bool SelfSignedCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// A self-signed certificate fails only on its untrusted root; its name must still match.
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
				|| (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors
					&& Array.TrueForAll(chain.ChainStatus, status => status.Status == X509ChainStatusFlags.UntrustedRoot));
		}

		/// <summary>
		/// Used when SSL is off or self-signed certificates are not allowed. Any policy error
		/// rejects the connection.
		/// </summary>
		private bool StrictCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

        public string LastError { get; private set; }
        public Exception LastException { get; private set; }

        public void ResetErrors()
        {
            LastException = null;
            LastError = "";
        }

        public bool HasError
        {
            // True for either a stored exception or non-empty text, so a warning after a passing
            // call also counts.
            get { return LastException != null || !String.IsNullOrEmpty(LastError); }
        }

        public void AppendLastError(StringBuilder error, bool detailed = false)
        {
            error.Append(GetLastError(detailed));
        }

        /// <summary>
        /// A stored exception takes precedence over the text, and detailed adds the stack trace.
        /// The finally block clears both, so a second call returns "".
        /// </summary>
        public string GetLastError(bool detailed = false)
        {
            try
            {
                if (LastException != null)
                {
                    if (detailed)
                    {
                        return LastException.Message + LastException.StackTrace;
                    }
                    else
                    {
                        return LastException.Message;
                    }
                }
                if (!String.IsNullOrEmpty(LastError))
                {
                    return LastError;
                }
            }
            finally
            {
                ResetErrors();
            }
            return "";
        }

        /// <summary>
        /// The certificate callback and protocol set here are process-wide ServicePointManager
        /// settings, so they apply to every request in the process, and they are set again on each
        /// call. The timeout setting is in seconds and becomes milliseconds. A body is written only
        /// for non-empty content. Failures, including HTTP error statuses that GetResponse raises
        /// as WebException, end up in LastException with a null return.
        /// </summary>
        private HttpWebResponse SendRequest(string url, string method, string content)
        {
            LastError = "";
            LastException = null;

            if (settings.SwivelSSL && settings.SwivelAllowSelfCert)
            {
                ServicePointManager.ServerCertificateValidationCallback = SelfSignedCertificateValidator;
            }
            else
            {
                ServicePointManager.ServerCertificateValidationCallback = StrictCertificateValidator;
            }

            // Bit mask from the settings: 1 adds Ssl3, 2 Tls, 4 Tls11 and 8 Tls12. Example: 12
            // gives Tls11 and Tls12. A value of 0 leaves SystemDefault.
            System.Net.SecurityProtocolType proto = System.Net.SecurityProtocolType.SystemDefault;
			int settingsProto = settings.SecurityProtocol;
			if ((settingsProto & 1) > 0)
			{
				proto = proto | System.Net.SecurityProtocolType.Ssl3;
			}
			if ((settingsProto & 2) > 0)
			{
				proto = proto | System.Net.SecurityProtocolType.Tls;
			}
			if ((settingsProto & 4) > 0)
			{
				proto = proto | System.Net.SecurityProtocolType.Tls11;
			}
			if ((settingsProto & 8) > 0)
			{
				proto = proto | System.Net.SecurityProtocolType.Tls12;
			}
			ServicePointManager.SecurityProtocol = proto;

			try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = settings.HttpTimeout * 1000;

                if (!String.IsNullOrEmpty(content))
                {
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(content);
                    }
                }
                return (HttpWebResponse)request.GetResponse();
            }
            catch (Exception e)
            {
                LastException = e;
            }
            return null;
        }

        private HttpWebResponse SendGetRequest(string url)
        {
            return SendRequest(url, "get", null);
        }

        private HttpWebResponse SendPostRequest(string url, string content)
        {
            return SendRequest(url, "post", content);
        }

        /// <summary>
        /// Returns the reply body only for status 200; otherwise returns null with the cause stored
        /// in LastError or LastException.
        /// </summary>
        private string SendAgentXMLRequest(string request)
		{
            HttpWebResponse response = SendPostRequest(GetAgentXmlUrl(), request);

            if (response == null)
            {
                return null;
            }

            try {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responseStream = response.GetResponseStream();
                    if (responseStream == null)
                    {
                        LastError = "No response";
                        return null;
                    }
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                else
                {
                    LastError = response.StatusCode + " - " + response.StatusDescription;
                }
            }
            catch (Exception e)
            {
                LastException = e;
            }

            return null;
		}

		/// <summary>
		/// A reply that is not valid XML stores the parse exception and returns null, just as a
		/// transport failure does.
		/// </summary>
		private XmlDocument GetAgentXmlResponseXml(string request)
		{
			string responseString = SendAgentXMLRequest(request);
			if (responseString == null)
			{
				return null;
			}

			XmlDocument doc = new XmlDocument();
			try
			{
				doc.LoadXml(responseString);
				return doc;
			}
			catch (Exception e)
			{
				LastException = e;
			}
			return null;

		}

		/// <summary>
		/// An Error element fails the request even when Result says PASS. The Result text is
		/// compared after upper-casing, so "pass" also passes.
		/// </summary>
		private bool DidRequestPass(XmlDocument response)
		{
			if (response == null)
			{
				return false;
			}
			var docEl = response.DocumentElement;
			if (docEl == null)
			{
				return false;
			}
			// Did it error (has error element)
			var error = docEl["Error"];
			if (error != null)
			{
				return false;
			}

			// Check result for "PASS"
			var result = docEl["Result"];
			if (result != null)
			{
				string resultString = result.InnerText;
				if ("PASS".Equals(resultString.ToUpper()))
				{
					return true;
				}
			}

			return false;

		}

		/// <summary>
		/// Returns null when the request fails or the reply has no SessionID element.
		/// </summary>
		public string StartSession(string username)
		{
			string request = GetSessionStartRequest(username);
			var el = GetAgentXmlResponseXml(request)?.DocumentElement;
			var sessionIdEl = el?["SessionID"];
			if (sessionIdEl == null)
            {
				return null;
			}
			return sessionIdEl.InnerText;
		}

		/// <summary>
		/// Output containers are cleared before the result is checked, so a caller never sees stale
		/// strings. On a pass, the reply's Warning text goes into LastError, or null when there is
		/// none, and third-party data is read only when cacheCredentials is given. It returns true
		/// on a pass even with no data.
		/// </summary>
		public bool Login(string username, string otc, string password, List<CacheString> cacheCredentials, OfflineOathSettings offlineOath, StringBuilder cachedPassword)
		{
			string request = GetLoginRequest(username, otc, password);
			XmlDocument resp = GetAgentXmlResponseXml(request);

			cacheCredentials?.Clear();

			if (DidRequestPass(resp))
			{
				var docEl = resp.DocumentElement;
				if (docEl != null)
				{
					var warning = docEl["Warning"];
                    // This is how MainWindow learns of a warning after a successful login.
                    LastError = warning?.InnerText;

                    var thirdPartyEl = docEl["ThirdParty"];
					if (thirdPartyEl != null)
					{
						if (cacheCredentials != null)
						{
							var thirdPartyData = thirdPartyEl["Data"];
							if (thirdPartyData != null)
							{
								var cacheStringsEl = thirdPartyData["SecurityStrings"];
								var offlineOATHEl = thirdPartyData["OfflineOATH"];
								var cachedPasswordEl = thirdPartyData["CachedPassword"];

								if (cacheStringsEl != null)
								{
									foreach (XmlElement stringElem in cacheStringsEl.GetElementsByTagName("SecurityString"))
									{
										string s = stringElem["String"]?.InnerText;
										string hash = stringElem["Hash"]?.InnerText;

										// String and Hash are null when their child elements are
										// missing; the entry is still added.
										cacheCredentials.Add(new CacheString(null, s, hash));
									}
								}
								if (offlineOath != null)
								{
									offlineOath.Seed = "";
									if (offlineOATHEl != null)
									{
										offlineOath.ImportFromXml(offlineOATHEl);
									}
								}
								if (cachedPassword != null)
								{
									cachedPassword.Clear();
									if (cachedPasswordEl != null)
									{
										cachedPassword.Append(cachedPasswordEl.InnerText);
									}
								}
							}
						}
					}
					return true;
				}
			}

            // The server's Error text is used only when transport and parsing produced no error of
            // their own. With no reply it becomes null.
            if (!HasError)
            {
                var error = resp?.DocumentElement?["Error"];
                LastError = error?.InnerText;
            }
			return false;
		}

		/// <summary>
		/// Same pattern as Login: a pass stores any Warning text, and a failure with no transport
		/// error stores the reply's Error text.
		/// </summary>
		public bool UserExists(string username)
		{
			string request = GetExistsRequest(username);
			XmlDocument resp = GetAgentXmlResponseXml(request);

			if (DidRequestPass(resp))
			{
				var warning = resp.DocumentElement?["Warning"];
                LastError = warning?.InnerText;
                return true;
			}

            if (!HasError)
            {
                var error = resp?.DocumentElement?["Error"];
                LastError = error?.InnerText;
            }
			
			return false;
		}

		public bool Ping()
		{
			string request = GetPingRequest();
			XmlDocument resp = GetAgentXmlResponseXml(request);

			return DidRequestPass(resp);
		}

		public ImageSource GetTuringImage(string sessionId)
		{
			string url = GetTuringUrl(sessionId);
			HttpWebResponse response = SendGetRequest(url);
			if (response == null || response.StatusCode != HttpStatusCode.OK)
			{
				return null;
			}

			using (var responseStream = response.GetResponseStream())
			{
				if (responseStream == null)
				{
					return null;
				}
				// OnLoad reads the whole image before the stream is disposed, so the returned
				// frame stays usable.
				var decoder = new JpegBitmapDecoder(responseStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
				return decoder.Frames[0];
			}
		}

		public ImageSource GetPinpadImage(string sessionId, string digit)
		{
			string url = GetPinpadUrl(sessionId, digit);
			HttpWebResponse response = SendGetRequest(url);
			if (response == null || response.StatusCode != HttpStatusCode.OK)
			{
				return null;
			}

			using (var responseStream = response.GetResponseStream())
			{
				if (responseStream == null)
				{
					return null;
				}
				// Pinpad images are decoded as PNG, turing and message images as JPEG.
				var decoder = new PngBitmapDecoder(responseStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
				return decoder.Frames[0];
			}
		}

		/// <summary>
		/// Triggers the message for the user and returns the image the server sends back, or null
		/// on any failure.
		/// </summary>
		public ImageSource SendMessage(string username)
		{
			string url = GetMessageUrl(username);
			HttpWebResponse response = SendGetRequest(url);
			if (response == null || response.StatusCode != HttpStatusCode.OK)
			{
				return null;
			}

			using (var responseStream = response.GetResponseStream())
			{
				if (responseStream == null)
				{
					return null;
				}
				var decoder = new JpegBitmapDecoder(responseStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
				return decoder.Frames[0];
			}
		}
	}
}
