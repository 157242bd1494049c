/*
 * Redirects every request to the parent dashboard page with a fixed JSON selection in its Selected
 * query value.
 */
using SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Server.Data.Dashboard.SettingsModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common.Logging;
using System;

namespace SelraNia.Dashboard.Web.Dispatcher
{
    public partial class _default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The preset values choose which view, module and chart the dashboard opens on.
            this.Response.Redirect("../?Selected={\"DelegateID\":-1,\"SolutionID\":-1,\"StageID\":0,\"ViewID\":1,\"StatisticID\":0,\"TeamID\":0,\"ModuleKey\":3,\"ChartType\":0}");
        }
    }
}
