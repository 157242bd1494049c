/*
 * Renders an external form page. It writes UI strings for two languages into one literal, then
 * parses the FormID query value as a number and writes that form's data as JSON into another
 * literal. Any failure, including a missing or non-numeric FormID, discards the page and writes
 * only a generic load-error message.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal;
using Modal = SelraNia.Server.Data.Dashboard.WebModal.Modal;

namespace SelraNia.Dashboard.WebNew.ExternalForms
{
    public class Default : System.Web.UI.Page
    {
        protected Literal ExitPointsScriptsL;
        protected Literal StringsL;
        protected Literal DataL;

        protected void Page_Load(object sender, EventArgs e)
        {
            string formId = Request.QueryString["FormID"];

            try
            {
                HttpContextUtils.SetHttpContextDataToCurrentThread(null);

                // A LicenseException from here is caught below and ends in the same error
                // response.
                LicenseLogic.NotifyExpiringLicense(); 

                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                // The "en" and "he" string sets are written one after the other, separated by a
                // newline.
                StringsL.Text = Modal.GetStrings("en") + Environment.NewLine + Modal.GetStrings("he");
                
                long externalFormID;
                // A missing or non-numeric FormID throws a LogicException with the invalid-form
                // error code.
                if (long.TryParse(formId, out externalFormID) )
                {                   
                    DataL.Text = DashboardModal.GetExternalFormsDataJSON(externalFormID);
                }
                else
                {
                    throw new LogicException(Strings.InvalidExternalFormID, ServerErrorCodes.ExternalFormIdInvalid);
                }
            }
            catch (LogicException logicEx)
            {
                Log.ServerLog.Error(Strings.ExternalFormErrorMsg_Load + ", FormID: " + formId, logicEx);

                // Clear drops any partial output, and End stops the page so only the error text is
                // sent.
                Response.Clear();
                Response.Write(Strings.ExternalFormErrorMsg_Load);
                Response.End();
            }
            catch (LicenseException le)
            {
                Log.ServerLog.Error(le);

                Response.Clear();
                Response.Write(Strings.ExternalFormErrorMsg_Load);
                Response.End();
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error(ex);

                Response.Clear();
                Response.Write(Strings.ExternalFormErrorMsg_Load);
                Response.End();
            }
        }
    }
}
