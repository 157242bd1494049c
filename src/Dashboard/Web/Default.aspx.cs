/*
 * Renders the dashboard host page for the current principal, or sends anonymous callers to SAML
 * sign-in. Each load resets the thread's context data, checks licence expiry and turns off
 * caching. It then resolves the principal and sets the UI culture from its language. If the caller
 * is anonymous with a negative ID and a SamlDestination setting exists, a SAML AuthnRequest is
 * posted and nothing else is written. Otherwise the literals are filled with exit-point script
 * tags, the dashboard config JSON and the string tables. Any failure is logged and the response is
 * replaced with a short message.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal;
using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal.Modal;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal.Modal;
using SelraNia.Server.JsExitPoints;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using ComponentPro.Saml;
using ComponentPro.Saml2;

namespace SelraNia.Dashboard.Web
{
    public partial class Default : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Literal ExitPointsScriptsL;
        protected System.Web.UI.WebControls.Literal StringsL;
        protected System.Web.UI.WebControls.Literal ConfigL;
        protected System.Web.UI.WebControls.Literal DataL;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                HttpContextUtils.SetHttpContextDataToCurrentThread(null);
                LicenseLogic.NotifyExpiringLicense();

                // Caching is off because the output depends on the current principal and its
                // language.
                Response.Cache.SetCacheability(HttpCacheability.NoCache);

                var principal = PrincipalInfo.GetPrincipal(true, true);

                // An anonymous caller with no resolved principal (ID -1) becomes -10 and gets the
                // system language. The culture line below then has a value, and the SAML check,
                // which tests for any negative ID, still matches.
                if (PrincipalInfo.IsAnonymous() && principal.PrincipalID == -1)
                {
                    principal.PrincipalID = -10;
                    principal.Lang = PrincipalInfo.GetSystemLang();
                }

                // An unknown language name makes the CultureInfo constructor throw, which lands in
                // the general catch and shows the generic message.
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(principal.Lang);

                // SAML sign-in is used only when SamlDestination is non-empty; with it empty,
                // anonymous callers get the dashboard like anyone else.
                if (PrincipalInfo.IsAnonymous() && principal.PrincipalID < 0 && !string.IsNullOrEmpty(SettingsModal.GetServerSettings("SamlDestination", string.Empty)))
                {
                    AuthnRequest authnRequest = BuildAuthenticationRequest();
                    var redirectUrl = HttpContextUtils.GetParameterFromContextParams("URL", string.Empty);
                    // The request goes out as an HTTP POST to the identity provider, with the
                    // incoming URL parameter passed along; the early return skips all dashboard
                    // rendering.
                    authnRequest.SendHttpPost(Response, authnRequest.Destination, redirectUrl);
                    return;
                }
                else
                {
                    List<JsExitPointsType> exitPointsList;

                    JavaScriptExitPoints engJsExitPoints = new JavaScriptExitPoints();
                    exitPointsList = engJsExitPoints.GetAll();
                    string exitPointsScripts = "";
                    // One script tag per path, in ScriptsPaths order; an empty list leaves the
                    // literal empty.
                    engJsExitPoints.ScriptsPaths.ForEach(scriptPath =>
                    {
                        exitPointsScripts += "<script src='" + scriptPath + "'></script>";
                    });
                    ExitPointsScriptsL.Text = exitPointsScripts;

                    string dashboardConfigJson = DashboardModal.GetConfigJSON(principal, exitPointsList);
                    ConfigL.Text = dashboardConfigJson;

                    // Both string tables are always emitted, English first, separated by a
                    // newline.
                    StringsL.Text = WebModal.GetStrings("en") + Environment.NewLine + WebModal.GetStrings("he");
                }
            }
            catch (LogicException ex)
            {
                // Logic and licence failures show their own exception message to the user.
                Log.ServerLog.Error(ex);
                Response.Clear();
                Response.Write(ex.Message);
                Response.End();
            }
            catch (System.ComponentModel.LicenseException le)
            {
                Log.ServerLog.Error(le);
                Response.Clear();
                Response.Write(le.Message);
                Response.End();
            }
            catch (Exception ex)
            {
                // Any other exception shows only the general error string, so its details stay in
                // the server log.
                Log.ServerLog.Error(ex);
                Error error = new Error() { FullException = "", ErrorMsg = Strings.GeneralError };
                Response.Clear();
                Response.Write(error.ErrorMsg);
                Response.End();
            }
        }

        /// <summary>
        /// Builds the SAML 2.0 request from the SamlDestination and SamlIssuer settings; ForceAuthn
        /// false lets the identity provider reuse an existing login session.
        /// </summary>
        private static AuthnRequest BuildAuthenticationRequest()
        {
            AuthnRequest request = new AuthnRequest();
            request.Destination = SettingsModal.GetServerSettings("SamlDestination", string.Empty);
            request.Issuer = new Issuer(SettingsModal.GetServerSettings("SamlIssuer", string.Empty));
            request.ForceAuthn = false;
            request.NameIdPolicy = new NameIdPolicy(null, null, true);

            return request;
        }
    }
}
