/*
 * Serves dashboard data: finds a stored user by email address, joins the principal and the script
 * exit points into one JSON object, and reads an external form's saved JSON from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.JsExitPoints;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Data.Dashboard.DashboardModal
{
    public static class Modal
    {
        /// <summary>
        /// The stored user one of whose addresses is email (case-insensitive); null when none.
        /// </summary>
        public static PrincipalItem GetPrincipalByMail(string email)
        {
            // Users without an Emails list are skipped, and the first match in file order wins and
            // gets the system language as Lang.
            return UsersLogic.GetUsers()
                .Where(u => u.Emails != null && u.Emails.Any(e => string.Equals(e.Email, email, StringComparison.OrdinalIgnoreCase)))
                .Select(PrincipalInfo.ToPrincipalItem).FirstOrDefault();
        }

        public static string GetConfigJSON(PrincipalItem principal, List<JsExitPointsType> exitPoints)
        {
            return new JavaScriptSerializer().Serialize(new { Principal = principal, ExitPoints = exitPoints });
        }

        /// <summary>
        /// The stored JSON of the external form (App_Data/ExternalForms/{formId}.json).
        /// </summary>
        public static string GetExternalFormsDataJSON(long formId)
        {
            // formId is a long, so the file name holds only digits and maybe a minus sign: 42
            // gives ExternalForms/42.json.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "ExternalForms", formId + ".json");
            if (!File.Exists(path))
            {
                // A missing file becomes a LogicException with ExternalFormIdInvalid instead of a
                // file error.
                throw new LogicException(Strings.InvalidExternalFormID, ServerErrorCodes.ExternalFormIdInvalid);
            }
            return File.ReadAllText(path);
        }
    }
}
