/*
 * Application lifecycle handlers for the dashboard site. At startup they mark the process as the
 * dashboard and register one catch-all route. Every request gets input validation turned on.
 * Session start, session end and unhandled errors each purge expired entries from the EntityBase
 * cache. CustomRouteHandler serves that route by building the page at its virtual path.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using System;
using System.Security;
using System.Web;
using System.Web.Configuration;
using System.Web.Routing;
using System.Web.UI;

namespace SelraNia.Dashboard.WebNew
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            SelraNia.Common.Config.GlobalSettings.IsDashboard = true;
            RegisterRoutes();
        }

        private static void RegisterRoutes()
        {
            // "{Page}" matches any single-segment URL, such as /Reports, and sends it to
            // Default.aspx.
            RouteTable.Routes.Add(new Route("{Page}", new CustomRouteHandler("~/Default.aspx")));
        }

        protected void Session_Start(object sender, EventArgs e)
        {
            EntityBaseCache<EntityBase>.RemoveAllExpired();
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Switches on request validation for form, query string and cookie values, which then
            // throws when a suspicious value is read.
            this.Request.ValidateInput();
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {
            EntityBaseCache<EntityBase>.RemoveAllExpired();
        }

        protected void Session_End(object sender, EventArgs e)
        {
            EntityBaseCache<EntityBase>.RemoveAllExpired();
        }

        protected void Application_End(object sender, EventArgs e)
        {
        }
    }

    public class CustomRouteHandler : IRouteHandler
    {
        public CustomRouteHandler(string virtualPath)
        {
            this.VirtualPath = virtualPath;
        }

        public string VirtualPath { get; private set; }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            // Yields null if the compiled object is not an IHttpHandler.
            return System.Web.Compilation.BuildManager.CreateInstanceFromVirtualPath(this.VirtualPath, typeof(Page)) as IHttpHandler;
        }
    }
}
