// A stand-in for the authentication server that SetCredentials logs in to, so that the program
// can run and be tested here. Every answer is worked out from the request and users.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using SkiaSharp;

namespace AuthServer
{
    /// <summary>
    /// The stand-in server: users from users.txt, one current security string each
    /// </summary>
    public class StandIn
    {
        private class User
        {
            public string Pin;
            public string Seed;
            public string CurrentString;
            public string CachedPassword;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string secret;
        private readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        /// <summary>
        /// Create the stand-in with the users in users.txt beside it
        /// </summary>
        public StandIn(int port, string context, string secret)
        {
            this.secret = secret;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/" + context + "/");
            foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "users.txt")))
            {
                string[] parts = line.Split(',');
                if (parts.Length >= 2 && !line.StartsWith("#"))
                {
                    users[parts[0]] = new User { Pin = parts[1], Seed = parts.Length > 2 ? parts[2] : null };
                }
            }
        }

        /// <summary>
        /// Start answering requests on a thread of its own
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stop answering and free the port
        /// </summary>
        public void Stop()
        {
            listener.Close();
        }

        /// <summary>
        /// The user's current security string, as the user reads it from an image or a message
        /// </summary>
        public string CurrentString(string username)
        {
            lock (users)
            {
                return users[username].CurrentString;
            }
        }

        /// <summary>
        /// The one-time code of a PIN and a string: for each PIN digit d, the character at position
        /// d of the string, counting from 1, with 0 meaning position 10
        /// </summary>
        private static string Otc(string pin, string securityString)
        {
            return string.Concat(pin.Select(d => securityString[(d - '0' + 9) % 10]));
        }

        private static string NewString()
        {
            char[] digits = "0123456789".ToCharArray();
            RandomNumberGenerator.Shuffle(digits.AsSpan());
            return new string(digits);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (users)
                    {
                        Answer(context.Request, context.Response);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string sessionString = null;
            if (request.QueryString["sessionid"] != null)
            {
                sessions.TryGetValue(request.QueryString["sessionid"], out sessionString);
            }
            users.TryGetValue(request.QueryString["username"] ?? "", out User user);
            switch (request.Url.Segments.Last())
            {
                case "AgentXML":
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    Send(response, "text/xml", Encoding.UTF8.GetBytes(AgentXml(body).ToString()));
                    return;
                case "SCImage" when sessionString != null:
                    Send(response, "image/jpeg", Draw(300, 80, sessionString, SKEncodedImageFormat.Jpeg));
                    return;
                case "SCPinPad" when sessionString != null:
                    int position = sessionString.IndexOf(request.QueryString["padno"]?.Split(':').Last());
                    if (position >= 0)
                    {
                        Send(response, "image/png", Draw(48, 48, ((position + 1) % 10).ToString(), SKEncodedImageFormat.Png));
                        return;
                    }
                    break;
                case "DCMessage" when user != null:
                    user.CurrentString = NewString();
                    Console.WriteLine(request.QueryString["username"] + ": " + user.CurrentString);
                    Send(response, "image/jpeg", Draw(300, 80, "Message sent", SKEncodedImageFormat.Jpeg));
                    return;
            }
            response.StatusCode = 404;
        }

        private static void Send(HttpListenerResponse response, string type, byte[] content)
        {
            response.ContentType = type;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }

        private XElement AgentXml(string body)
        {
            var request = new XmlDocument();
            request.LoadXml(body);
            var root = request.DocumentElement;
            if (root["Secret"]?.InnerText != secret)
            {
                return new XElement("SASResponse", new XElement("Error", "AGENT_ERROR_UNAUTHORIZED"));
            }
            users.TryGetValue(root["Username"]?.InnerText ?? "", out User user);
            bool pass = false;
            var answer = new XElement("SASResponse");
            switch (root["Action"]?.InnerText)
            {
                case "ping":
                    pass = true;
                    break;
                case "exists":
                    pass = user != null;
                    break;
                case "sessionstart":
                    if (user == null)
                    {
                        answer.Add(new XElement("Error", "AGENT_ERROR_NO_USER"));
                        break;
                    }
                    string id = Guid.NewGuid().ToString("N");
                    user.CurrentString = NewString();
                    sessions[id] = user.CurrentString;
                    answer.Add(new XElement("SessionID", id));
                    pass = true;
                    break;
                case "login":
                    string otc = root["otc"]?.InnerText;
                    pass = user != null && user.CurrentString != null && otc == Otc(user.Pin, user.CurrentString);
                    if (pass)
                    {
                        user.CurrentString = null;
                        answer.Add(new XElement("ThirdParty", LoginData(user, root["ThirdParty"]?["Data"]?.InnerText ?? "")));
                    }
                    break;
            }
            answer.AddFirst(new XElement("Result", pass ? "PASS" : "FAIL"));
            return answer;
        }

        /// <summary>
        /// The data of a login that passed: fresh strings to cache, the OATH seed and the cached password
        /// </summary>
        private static XElement LoginData(User user, string requestData)
        {
            var data = XElement.Parse("<Data>" + requestData + "</Data>");
            user.CachedPassword = (string)data.Element("CachedPassword") ?? user.CachedPassword;
            var strings = new XElement("SecurityStrings");
            for (int i = 0; i < ((int?)data.Element("StringCount") ?? 0); i++)
            {
                string s = NewString();
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Otc(user.Pin, s) + s));
                strings.Add(new XElement("SecurityString", new XElement("String", s), new XElement("Hash", Convert.ToHexStringLower(hash))));
            }
            return new XElement("Data", strings,
                user.Seed == null ? null : new XElement("OfflineOATH", new XElement("Seed", user.Seed)),
                user.CachedPassword == null ? null : new XElement("CachedPassword", user.CachedPassword));
        }

        /// <summary>
        /// Draw black text on a white image
        /// </summary>
        private static byte[] Draw(int width, int height, string text, SKEncodedImageFormat format)
        {
            using (var bitmap = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bitmap))
            using (var font = new SKFont(SKTypeface.Default, height / 2f))
            using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            {
                canvas.Clear(SKColors.White);
                canvas.DrawText(text, width / 2f, height * 0.68f, SKTextAlign.Center, font, paint);
                using (var data = bitmap.Encode(format, 90))
                {
                    return data.ToArray();
                }
            }
        }
    }
}
