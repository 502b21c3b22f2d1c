/*
 * Runs CoreConnector against a StandIn server that listens on the port, context and secret read
 * from LoginSettings. The tests check error reporting, TLS certificate acceptance, login, and the
 * storing of what a login returns. xUnit builds a new instance for each test, so the constructor
 * wipes the data folder and starts a fresh server, and Dispose stops whichever server the test
 * left in the field. LoginSettings.Instance is shared, so any test that changes it through
 * reflection must put the old values back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using AuthServer;
using cydalix.acd;
using SwivelSettings;
using Xunit;

namespace SetCredentials.Tests
{
    /// <summary>
    /// CoreConnector against the stand-in server, in the order MainWindow calls it
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Seed that Login is expected to put into alice's offline OATH settings, compared as an
        /// exact string.
        /// </summary>
        private const string ALICE_SEED = "3132333435363738393031323334353637383930";

        private readonly LoginSettings settings = LoginSettings.Instance;
        private readonly CoreConnector connector = new CoreConnector();
        private StandIn server;

        public ServerTests()
        {
            // Deleting the data folder first keeps caches stored by an earlier test from counting
            // in this test's OfflineSettings checks.
            TestData.Clear();
            server = new StandIn(settings.SwivelPort, settings.SwivelContext, settings.SwivelSecret);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// The code a user types: for each PIN digit d, the character at position d of the string
        /// </summary>
        private static string Otc(string pin, string securityString)
        {
            // Digits 1 to 9 pick one-based positions and 0 picks the tenth, so PIN "1230" on
            // "ABCDEFGHIJ" gives "ABCJ".
            return string.Concat(pin.Select(d => securityString[d == '0' ? 9 : d - '1']));
        }

        [Fact]
        public void TestConnectionTellsSecretAndServerErrors()
        {
            connector.UserExists("dummy");
            // GetLastError reflects only the latest call, so each check follows its own
            // UserExists.
            Assert.Equal("", connector.GetLastError());

            server.Stop();
            // A server holding a different secret makes the connector's requests fail as
            // unauthorized.
            server = new StandIn(settings.SwivelPort, settings.SwivelContext, "another secret");
            server.Start();
            connector.UserExists("dummy");
            Assert.Equal("AGENT_ERROR_UNAUTHORIZED", connector.GetLastError());

            server.Stop();
            connector.UserExists("dummy");
            // With nothing listening, some error must still be reported, though its text is not
            // checked.
            Assert.NotEqual("", connector.GetLastError());
        }

        /// <summary>
        /// With SSL and self-signed certificates allowed, a self-signed certificate for another host
        /// is refused and one for the server's address is taken
        /// </summary>
        [Fact]
        public void TestConnectionOverSslTakesSelfSignedCertificateOnlyForTheServer()
        {
            server.Stop();
            // The server moves to the next port so that the TLS relay can take the port the
            // connector dials.
            server = new StandIn(settings.SwivelPort + 1, settings.SwivelContext, settings.SwivelSecret);
            server.Start();
            SetSetting("SwivelSSL", true);
            SetSetting("SwivelAllowSelfCert", true);
            try
            {
                Assert.False(PingThroughTls("other.example"));
                Assert.True(PingThroughTls(settings.SwivelIP));
            }
            finally
            {
                // Without this reset, later tests would connect over SSL through the shared
                // settings.
                SetSetting("SwivelSSL", false);
                SetSetting("SwivelAllowSelfCert", false);
            }
        }

        private static void SetSetting(string name, bool value)
        {
            // A name that matches no public property makes GetProperty return null and throws
            // here.
            typeof(LoginSettings).GetProperty(name).SetValue(LoginSettings.Instance, value);
        }

        /// <summary>
        /// Ping the stand-in through a TLS front on the settings' port that shows a self-signed
        /// certificate for the given host
        /// </summary>
        private bool PingThroughTls(string host)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            // The certificate names the host as an IP address or a DNS name, which decides whether
            // a connector dialling the settings' address finds a match.
            if (System.Net.IPAddress.TryParse(host, out System.Net.IPAddress address))
            {
                names.AddIpAddress(address);
            }
            else
            {
                names.AddDnsName(host);
            }
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 selfSigned = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);

            // Accepts the connector on the settings' port, completes the TLS handshake with the
            // generated certificate, and relays bytes to the server on the next port until either
            // direction ends.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, settings.SwivelPort);
            listener.Start();
            TcpClient front = null;
            // The relay task is not awaited; the result comes only from Ping, and front stays null
            // if Ping returns before a client is accepted.
            Task.Run(async () =>
            {
                front = await listener.AcceptTcpClientAsync();
                var tls = new SslStream(front.GetStream());
                await tls.AuthenticateAsServerAsync(certificate);
                var back = new TcpClient("127.0.0.1", settings.SwivelPort + 1);
                await Task.WhenAny(tls.CopyToAsync(back.GetStream()), back.GetStream().CopyToAsync(tls));
                back.Dispose();
            });
            try
            {
                return connector.Ping();
            }
            finally
            {
                // Stopping the listener and closing the accepted client ends the relay so the port
                // is free for the next test.
                listener.Stop();
                front?.Dispose();
            }
        }

        [Fact]
        public void OnlineLoginBringsStringsSeedAndPasswordToStore()
        {
            Assert.False(String.IsNullOrEmpty(connector.StartSession("alice")));
            var strings = new List<CacheString>();
            OfflineOathSettings oath = OfflineOathSettings.GetOfflineOathForUser("alice");
            var password = new StringBuilder();

            // The code is built from the server's current string for alice, so it is valid only
            // for this session.
            Assert.True(connector.Login("alice", Otc("1234", server.CurrentString("alice")), "pa55word", strings, oath, password));
            Assert.Equal(settings.CachedStringCount, strings.Count);
            // Each cached string must accept the code built from its own security string with the
            // same PIN.
            Assert.All(strings, s => Assert.True(s.Login(Otc("1234", s.SecurityString))));
            Assert.Equal(ALICE_SEED, oath.Seed);
            Assert.NotEqual(0, password.Length);
            // The returned password must be filled but must not carry the typed text in plain
            // form.
            Assert.DoesNotContain("pa55word", password.ToString());

            // The stores run in this order before OfflineSettings reads them back, so Valid,
            // HasStrings and HasOath reflect all three caches.
            CredentialCache.GetCacheForUser("alice").ReplaceCredentials(strings);
            oath.Store();
            PasswordCache cached = PasswordCache.GetCacheForUser("alice");
            cached.Password = password.ToString();
            cached.Store();
            OfflineSettings offline = OfflineSettings.SettingsForUser("alice");
            Assert.True(offline.Valid && offline.HasStrings && offline.HasOath);
            Assert.Equal(password.ToString(), PasswordCache.GetCacheForUser("alice").Password);
        }

        [Fact]
        public void LoginRefusesWrongAndUsedCodesAndUnknownUsers()
        {
            connector.StartSession("bob");
            string otc = Otc("5678", server.CurrentString("bob"));
            // The code is computed before any attempt; a wrong code fails, the right one succeeds
            // once, and reusing it fails.
            Assert.False(connector.Login("bob", "0000", "", null, null, null));
            Assert.True(connector.Login("bob", otc, "", null, null, null));
            Assert.False(connector.Login("bob", otc, "", null, null, null));
            // An unknown user gets null rather than a session.
            Assert.Null(connector.StartSession("nobody"));
        }
    }
}
