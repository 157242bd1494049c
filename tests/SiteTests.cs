/*
 * Drives the running Dashboard site over HTTP on the port in PORT, or 8080 when it is unset, and
 * inspects files in the site's App_Data folder. Requests neither follow redirects nor keep
 * cookies, so the tests read the Location and Set-Cookie headers themselves and pass the auth
 * cookie on explicitly. SetServerSettings rewrites ServerSettings.config and restarts the site
 * before the sign-in tests, and LogAfter returns only log text written after a recorded length.
 * The assembly attribute runs tests one at a time, and these tests rely on that because they
 * rewrite one settings file and read one shared log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SelraNia.Server.Common.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraNia.Tests
{
    /// <summary>
    /// Tests through the started Dashboard site (the test script starts it on $PORT).
    /// </summary>
    public class SiteTests
    {
        /// <summary>
        /// Goes four folders up from the test output folder to the site's source folder, where the
        /// site's App_Data files are read and its settings are written.
        /// </summary>
        private static readonly string SiteDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../site/Dashboard"));
        private static readonly string SiteUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080");
        /// <summary>
        /// Without automatic redirects, tests can assert 302 and the Location header. Without a
        /// cookie store, a request carries only the cookie passed to Get.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        private static HttpResponseMessage Get(string path, string cookie = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, SiteUrl + path);
            if (cookie != null)
            {
                request.Headers.Add("Cookie", cookie);
            }
            // Blocks on the async send and returns the response whatever its status.
            return Client.SendAsync(request).Result;
        }

        private static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        private static HttpResponseMessage SignIn(string samlResponse, string relayState = "/Dispatcher/_default.aspx")
        {
            return Client.PostAsync(SiteUrl + "/ConsumerService.aspx", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "SAMLResponse", samlResponse }, { "RelayState", relayState }
            })).Result;
        }

        private static string AuthCookie(HttpResponseMessage response)
        {
            IEnumerable<string> cookies;
            // Takes the first Set-Cookie other than the session cookie and cuts it to its
            // name=value part, which is the form a Cookie request header needs. The result is null
            // when the response sets no cookie.
            return response.Headers.TryGetValues("Set-Cookie", out cookies) ? cookies.Where(c => !c.StartsWith("ASP.NET_SessionId=")).Select(c => c.Split(';')[0]).FirstOrDefault() : null;
        }

        private static readonly string LogFile = Path.Combine(SiteDir, "App_Data", "Server.log");

        private static string LogAfter(long length)
        {
            // FileShare.ReadWrite lets the log be opened while the site keeps writing it. Seeking
            // to a length recorded before a request returns only the lines written since.
            using (FileStream stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(length, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static string NewEmail()
        {
            return "user." + Guid.NewGuid().ToString("N") + "@example.com";
        }

        private static XElement StoredUser(string email)
        {
            string usersFile = Path.Combine(SiteDir, "App_Data", "Users.xml");
            // Matches UserName exactly and gives null when the file or the user is missing.
            // SingleOrDefault throws if two entries share the address.
            return !File.Exists(usersFile) ? null : XDocument.Load(usersFile).Root.Elements("User").SingleOrDefault(u => (string)u.Element("UserName") == email);
        }

        /// <summary>
        /// Gives the site its server settings as a deployment does, in ServerSettings.config, and restarts it.
        /// </summary>
        private static void SetServerSettings(bool withCertificate)
        {
            // samlMemberOfConversion maps groups to roles in [group,role] pairs. For example,
            // memberOf "Users,Analysts" gives SecurityAnalyst, because Analysts is listed and
            // Users is not.
            XElement settings = new XElement("appSettings",
                new XElement("add", new XAttribute("key", "samlMemberOfAttributeName"), new XAttribute("value", "memberOf")),
                new XElement("add", new XAttribute("key", "samlMemberOfConversion"), new XAttribute("value",
                    "[Analysts,SecurityAnalyst][Assets,AssetsAnalyst][Admins,Admin][Config,SelraNiaConfiguration][Guards,SystemGuard][Explorers,SystemExplorer]")),
                new XElement("add", new XAttribute("key", "SamlcertificatePassword"), new XAttribute("value", "test")));
            // Without SamlcertificateLocation, the site cannot decrypt an encrypted assertion, and
            // the encryption test relies on that.
            if (withCertificate)
            {
                settings.Add(new XElement("add", new XAttribute("key", "SamlcertificateLocation"), new XAttribute("value", Saml.CertificatePath)));
            }
            settings.Save(Path.Combine(SiteDir, "ServerSettings.config"));
            // Touching Web.config makes ASP.NET restart the application, which then reads the new
            // settings; the three-second pause gives the restart time to finish.
            File.SetLastWriteTime(Path.Combine(SiteDir, "Web.config"), DateTime.Now);
            Thread.Sleep(3000);
        }

        [Fact]
        public void DashboardPage_ShowsTheLicenseRefusal()
        {
            Assert.Equal(Strings.LicenseNotValid, Body(Get("/")));
        }

        [Fact]
        public void ExternalFormPage_ShowsTheLoadError()
        {
            Assert.Equal(Strings.ExternalFormErrorMsg_Load, Body(Get("/ExternalForms/Default.aspx?FormID=1")));
        }

        [Fact]
        public void AnyPage_IsServedByTheDashboardPageThroughTheRoute()
        {
            Assert.Equal(Strings.LicenseNotValid, Body(Get("/AnyPage")));
        }

        [Fact]
        public void Dispatcher_RedirectsToTheDashboardPage()
        {
            HttpResponseMessage response = Get("/Dispatcher/_default.aspx");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            string location = response.Headers.Location.OriginalString;
            // The redirect goes to the parent folder, with the selection as JSON in the Selected
            // parameter starting with DelegateID -1. Following it, without the leading "../",
            // leads to the licence refusal.
            Assert.StartsWith("../?Selected={\"DelegateID\":-1,", location);
            Assert.Equal(Strings.LicenseNotValid, Body(Get("/" + location.Substring(3))));
        }

        [Fact]
        public void CachePage_Answers()
        {
            Assert.Equal(HttpStatusCode.OK, Get("/Cache.aspx").StatusCode);
        }

        [Fact]
        public void SignIn_CreatesTheUserWithTheRoleOfItsGroupOnce_AndNegotiateGivesItsID()
        {
            SetServerSettings(true);
            string email = NewEmail();
            HttpResponseMessage response = SignIn(Saml.Response(email, "Users,Analysts"));

            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("/Dispatcher/_default.aspx", response.Headers.Location.OriginalString);
            XElement user = StoredUser(email);
            // Only Analysts from "Users,Analysts" is in the conversion, so the new user gets the
            // role SecurityAnalyst.
            Assert.Equal("SecurityAnalyst", (string)user.Element("Role"));
            string cookie = AuthCookie(response);
            Assert.NotNull(cookie);

            // A second sign-in with the upper-cased address and no groups is accepted for the
            // existing user. The RelayState that points to another site gives a redirect to "/"
            // instead.
            Assert.Equal("/", SignIn(Saml.Response(email.ToUpperInvariant(), null), "http://example.org/").Headers.Location.OriginalString);
            Assert.NotNull(StoredUser(email));
            // An unsigned assertion is refused.
            Assert.Equal("/UnAuthenticated.htm", SignIn(Saml.Response(email, null, signed: false)).Headers.Location.OriginalString);
            // Signs a response for another address, then swaps in this address, so the signature
            // no longer matches the content and the site must refuse it.
            string forged = Encoding.UTF8.GetString(Convert.FromBase64String(Saml.Response("x" + email, null)));
            Assert.Equal("/UnAuthenticated.htm", SignIn(Convert.ToBase64String(Encoding.UTF8.GetBytes(forged.Replace("x" + email, email)))).Headers.Location.OriginalString);

            // SignalR negotiation with the auth cookie reports the stored PrincipalID as UserId;
            // without a cookie the UserId is null.
            string negotiation = Body(Get("/signalr/negotiate", cookie));
            Assert.Contains("\"ConnectionId\":\"", negotiation);
            Assert.Contains("\"UserId\":\"" + (string)user.Element("PrincipalID") + "\"", negotiation);
            Assert.Contains("\"UserId\":null", Body(Get("/signalr/negotiate")));
        }
    
        [Fact]
        public void SignIn_WithAnEncryptedAssertion_DecryptsItWithTheCertificateOfTheSettings()
        {
            string email = NewEmail();
            SetServerSettings(false);
            // The recorded length limits LogAfter to what this sign-in logs.
            long logLength = new FileInfo(LogFile).Length;
            // With no certificate location, the encrypted assertion cannot be decrypted, so
            // sign-in is refused and the log names the missing location.
            Assert.Equal("/UnAuthenticated.htm", SignIn(Saml.Response(email, "Admins", true, Saml.Certificate)).Headers.Location.OriginalString);
            Assert.Contains("No location for the certificate", LogAfter(logLength));

            SetServerSettings(true);
            // With the certificate configured, the same encrypted response signs in, and Admins
            // maps to the Admin role.
            HttpResponseMessage response = SignIn(Saml.Response(email, "Admins", true, Saml.Certificate));
            Assert.Equal("/Dispatcher/_default.aspx", response.Headers.Location.OriginalString);
            Assert.NotNull(AuthCookie(response));
            Assert.Equal("Admin", (string)StoredUser(email).Element("Role"));
        }

        [Fact]
        public void SignIn_RefusesAnUnknownAddressWithoutGroups_AndAResponseThatIsNotSuccess()
        {
            SetServerSettings(true);
            string email = NewEmail();
            // An address that is not yet stored and has no groups is refused, and no user is
            // created.
            Assert.Equal("/UnAuthenticated.htm", SignIn(Saml.Response(email, null)).Headers.Location.OriginalString);
            Assert.Null(StoredUser(email));

            long logLength = new FileInfo(LogFile).Length;
            // Even with a mapped group, a status other than Success gives no auth cookie and no
            // stored user, and the log reports IsSuccess as false.
            HttpResponseMessage response = SignIn(Saml.Response(email, "Admins", false));
            Assert.Null(AuthCookie(response));
            Assert.Null(StoredUser(email));
            Assert.Contains("samlResponse.IsSuccess = false", LogAfter(logLength));
        }
    }
}
