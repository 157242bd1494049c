/*
 * Exercises the Dashboard's server-side logic directly, without a web host. NewContext installs a
 * fresh HttpContext.Current for each simulated request, and SetValue unlocks read-only collections
 * so tests can inject appSettings or headers. Reflection reaches private members such as the
 * page's request builder and Global's Session_Start. The tests cover the licence refusal,
 * principal lookup from the forms sign-in cookie and its cache, the config JSON with exit points,
 * localized strings, stored external form data, the SAML sign-on POST and dropping expired cached
 * principals. The tests share process-wide state such as HttpContext.Current and appSettings, and
 * write input files under the test's base directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using ComponentPro.Saml2;
using SelraNia.Dashboard.WebNew;
using SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.JsExitPoints;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using Xunit;
using AdminUser = SelraNia.Shared.Web.Common.Entities.Admin.User;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal.Modal;

namespace SelraNia.Tests
{
    /// <summary>
    /// What the Dashboard pages do behind the licence check, called directly.
    /// </summary>
    public class LogicTests
    {
        /// <summary>
        /// The test binary's folder; the exit-point and external-form tests write their input files
        /// here and rely on the code under test reading them from here.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs once before any test in the class, so the FormsAuthentication calls made by the
        /// principal tests find a virtual path.
        /// </summary>
        static LogicTests()
        {
            // The application's virtual path, which FormsAuthentication reads, as an ASP.NET host sets it.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        /// <summary>
        /// The response writes to an in-memory StringWriter, so tests read the output with
        /// Response.Output.ToString(). The query is raw: "URL=%2FDispatcher%2F_default.aspx" yields
        /// the URL parameter "/Dispatcher/_default.aspx".
        /// </summary>
        internal static HttpContext NewContext(string query = "")
        {
            HttpContext.Current = new HttpContext(new HttpRequest("Default.aspx", "http://localhost/Default.aspx", query), new HttpResponse(new StringWriter()));
            HttpContextUtils.SetHttpContextDataToCurrentThread(null);
            return HttpContext.Current;
        }

        /// <summary>
        /// Sets a value in a read-only collection: the appSettings that the current context reads, or request headers.
        /// </summary>
        internal static void SetValue(NameValueCollection collection, string key, string value)
        {
            // The setter of a NameObjectCollectionBase throws while its non-public IsReadOnly flag
            // is set, so the flag is cleared through reflection. It stays cleared afterwards, so
            // the collection remains writable for the rest of the process.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(collection, false);
            collection[key] = value;
        }

        [Fact]
        public void LicenseCheck_RefusesWithTheRefusalText()
        {
            // The localized LicenseNotValid text is the exception message here; the site tests
            // expect the same text as page bodies.
            LicenseException exception = Assert.Throws<LicenseException>(() => LicenseLogic.NotifyExpiringLicense());
            Assert.Equal(Strings.LicenseNotValid, exception.Message);
        }

        [Fact]
        public void GetPrincipal_GivesThePrincipalOfTheSignInCookie_FromTheCacheElseTheStore()
        {
            NewContext();
            // With no cookie, the result is the anonymous principal: ID -1 and no language.
            PrincipalItem visitor = PrincipalInfo.GetPrincipal(true, true);
            Assert.Equal(-1, visitor.PrincipalID);
            Assert.Null(visitor.Lang);

            // A fresh address per run keeps this user from colliding with users created by earlier
            // runs.
            string email = "cookie." + Guid.NewGuid().ToString("N") + "@example.com";
            AdminUser user = UsersLogic.CreateUserOrGroup(new AdminUser { PrincipalID = -1, UserName = email, Emails = new List<EmailItem> { new EmailItem(email) } });
            PrincipalItem stored = DashboardModal.GetPrincipalByMail(email.ToUpperInvariant());
            PrincipalInfo.SavePrincipalToCookie(new User { Username = email }, stored);
            // SavePrincipalToCookie puts the forms cookie on the current response; it is taken
            // from there to send back on the next request.
            HttpCookie cookie = HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName];

            // A new context stands for the next request and carries only that cookie, so
            // GetPrincipal must resolve the principal from the cookie and the store.
            NewContext().Request.Cookies.Add(cookie);
            PrincipalItem principal = PrincipalInfo.GetPrincipal(true, true);
            Assert.Equal(user.PrincipalID, principal.PrincipalID);
            // The principal resolved from the cookie has "en" as its language, while the anonymous
            // one had none.
            Assert.Equal("en", principal.Lang);

            // Once the item is in the principal dictionary, GetPrincipal returns that very
            // instance instead of loading another, which Assert.Same checks.
            PrincipalInfo.SaveToPrincipalDic(stored);
            Assert.Same(stored, PrincipalInfo.GetPrincipal(true, true));
        }

        [Fact]
        public void ConfigJSON_HoldsThePrincipalAndTheExitPointsOfTheSite()
        {
            // JavaScriptExitPoints lists .js files of the JsExitPoints folder. An empty orders.js
            // is enough to give an exit point named orders with the relative, slash-separated path
            // JsExitPoints/orders.js.
            Directory.CreateDirectory(Path.Combine(BaseDir, "JsExitPoints"));
            File.WriteAllText(Path.Combine(BaseDir, "JsExitPoints", "orders.js"), "");
            JavaScriptExitPoints exitPoints = new JavaScriptExitPoints();

            // The principal and the exit points end up in one JSON string; only fragments of it
            // are checked, so property order and other fields may vary.
            string json = DashboardModal.GetConfigJSON(new PrincipalItem { PrincipalID = 7, Lang = "en" }, exitPoints.GetAll());

            Assert.Equal(new[] { "JsExitPoints/orders.js" }, exitPoints.ScriptsPaths);
            Assert.Contains("\"PrincipalID\":7", json);
            Assert.Contains("{\"Name\":\"orders\",\"ScriptPath\":\"JsExitPoints/orders.js\"}", json);
        }

        [Fact]
        public void Strings_AreGivenInEnglishAndHebrew()
        {
            // The result is a JavaScript assignment, Strings["en"] = {...}, holding the localized
            // texts for the given language code. The Hebrew call checks that the same key takes
            // the Hebrew resource value.
            string english = WebModal.GetStrings("en");
            Assert.StartsWith("Strings[\"en\"] = {", english);
            Assert.Contains("\"ExternalFormErrorMsg_Load\":\"The external form could not be loaded.\"", english);
            Assert.Contains("\"ExternalFormErrorMsg_Load\":\"לא ניתן לטעון את הטופס החיצוני.\"", WebModal.GetStrings("he"));
        }

        [Fact]
        public void ExternalFormData_IsTheStoredJSON_AndAnUnknownFormIsInvalid()
        {
            Directory.CreateDirectory(Path.Combine(BaseDir, "App_Data", "ExternalForms"));
            // Form data is read from App_Data/ExternalForms/<id>.json and returned verbatim. ID 5
            // has a file here and ID 6 has none.
            File.WriteAllText(Path.Combine(BaseDir, "App_Data", "ExternalForms", "5.json"), "{\"Fields\":[]}");

            Assert.Equal("{\"Fields\":[]}", DashboardModal.GetExternalFormsDataJSON(5));
            // A form with no file fails with a LogicException carrying both the
            // InvalidExternalFormID message and the ExternalFormIdInvalid code.
            LogicException exception = Assert.Throws<LogicException>(() => DashboardModal.GetExternalFormsDataJSON(6));
            Assert.Equal(Strings.InvalidExternalFormID, exception.Message);
            Assert.Equal(ServerErrorCodes.ExternalFormIdInvalid, exception.Code);
        }

        [Fact]
        public void SingleSignOn_PostsTheRequestToTheDestination_WithTheURLAsRelayState()
        {
            HttpContext context = NewContext("URL=%2FDispatcher%2F_default.aspx");
            // BuildAuthenticationRequest takes the identity provider endpoint and the issuer from
            // these appSettings, as the decoded request shows.
            SetValue(ConfigurationManager.AppSettings, "SamlDestination", "https://idp.example.com/saml/sso");
            SetValue(ConfigurationManager.AppSettings, "SamlIssuer", "urn:dashboard:tests");
            // The method is private and static on the Default page, so it is invoked through
            // reflection with no arguments.
            AuthnRequest request = (AuthnRequest)typeof(SelraNia.Dashboard.Web.Default)
                .GetMethod("BuildAuthenticationRequest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            // The URL parameter of the query becomes the RelayState. SendHttpPost writes an HTML
            // form to the response output instead of redirecting, so the form can be read back as
            // text.
            request.SendHttpPost(context.Response, request.Destination, HttpContextUtils.GetParameterFromContextParams("URL", string.Empty));

            string form = context.Response.Output.ToString();
            Assert.Contains("action=\"https://idp.example.com/saml/sso\"", form);
            Assert.Contains("name=\"RelayState\" value=\"/Dispatcher/_default.aspx\"", form);
            // The SAMLRequest field holds the request XML in base64. The regex extracts it, and
            // decoding it lets the test check the Destination attribute and the Issuer element.
            string xml = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(form, "name=\"SAMLRequest\" value=\"([^\"]+)\"").Groups[1].Value));
            Assert.Contains("Destination=\"https://idp.example.com/saml/sso\"", xml);
            Assert.Contains(">urn:dashboard:tests</saml:Issuer>", xml);
        }

        [Fact]
        public void ApplicationEvents_DropOnlyTheExpiredPrincipals()
        {
            // One principal expired a second ago and one is valid for another minute; only the
            // first must be gone after Session_Start.
            EntityBaseCache<EntityBase>.Set("expired", new PrincipalItem { Expiry = DateTime.Now.AddSeconds(-1) });
            EntityBaseCache<EntityBase>.Set("current", new PrincipalItem { Expiry = DateTime.Now.AddMinutes(1) });

            // Session_Start is non-public, so it is invoked through reflection on a new Global,
            // with a null sender and empty EventArgs.
            typeof(Global).GetMethod("Session_Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Global(), new object[] { null, EventArgs.Empty });

            Assert.Null(EntityBaseCache<EntityBase>.Get("expired"));
            Assert.NotNull(EntityBaseCache<EntityBase>.Get("current"));
        }
    }
}
