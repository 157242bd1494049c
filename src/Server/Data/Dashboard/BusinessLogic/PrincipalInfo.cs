using System;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public static class PrincipalInfo
    {
        /// <summary>
        /// Signs the user in: a forms authentication ticket cookie that carries the principal ID.
        /// </summary>
        public static void SavePrincipalToCookie(User user, PrincipalItem principal)
        {
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, user.Username, DateTime.Now, TicketExpiry(), false, principal.PrincipalID.ToString());
            HttpContext.Current.Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true });
        }

        /// <summary>
        /// Keeps the principal in the cache until the ticket expires.
        /// </summary>
        public static void SaveToPrincipalDic(PrincipalItem principal)
        {
            principal.Expiry = TicketExpiry();
            EntityBaseCache<EntityBase>.Set(principal.PrincipalID.ToString(), principal);
        }

        /// <summary>
        /// The principal of the sign-in cookie, from the cache, else from the user store; without one, a new
        /// principal with ID -1 and no language.
        /// </summary>
        public static PrincipalItem GetPrincipal(bool fromCache, bool fromStore)
        {
            PrincipalItem principal = null;
            HttpCookie cookie = HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName];
            FormsAuthenticationTicket ticket = cookie == null ? null : FormsAuthentication.Decrypt(cookie.Value);
            long principalId;
            if (ticket != null && !ticket.Expired && long.TryParse(ticket.UserData, out principalId))
            {
                if (fromCache)
                {
                    principal = EntityBaseCache<EntityBase>.Get(principalId.ToString()) as PrincipalItem;
                }
                if (principal == null && fromStore)
                {
                    principal = UsersLogic.GetUsers().Where(u => u.PrincipalID == principalId).Select(ToPrincipalItem).FirstOrDefault();
                }
            }
            return principal ?? new PrincipalItem { PrincipalID = -1 };
        }

        /// <summary>
        /// True when the request carries no Windows (NT) identity.
        /// </summary>
        public static bool IsAnonymous()
        {
            WindowsIdentity identity = HttpContext.Current == null || HttpContext.Current.User == null ? null : HttpContext.Current.User.Identity as WindowsIdentity;
            return identity == null || !identity.IsAuthenticated;
        }

        public static string GetSystemLang()
        {
            return SettingsModal.Modal.GetServerSettings("SystemLang", "en");
        }

        private static DateTime TicketExpiry()
        {
            FormsAuthentication.Initialize();
            return DateTime.Now.Add(FormsAuthentication.Timeout);
        }

        internal static PrincipalItem ToPrincipalItem(SelraNia.Shared.Web.Common.Entities.Admin.User user)
        {
            return new PrincipalItem { PrincipalID = user.PrincipalID, PrincipalName = user.UserName, Role = user.Role, Lang = GetSystemLang() };
        }
    }
}
