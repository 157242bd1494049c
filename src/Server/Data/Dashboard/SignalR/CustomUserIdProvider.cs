using Microsoft.AspNet.SignalR;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Data.Dashboard.SignalR
{
    public class CustomUserIdProvider : IUserIdProvider
    {
        /// <summary>
        /// The signed-in principal's ID; null for a visitor without one.
        /// </summary>
        public string GetUserId(IRequest request)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal(true, true);
            return principal.PrincipalID > 0 ? principal.PrincipalID.ToString() : null;
        }
    }
}
