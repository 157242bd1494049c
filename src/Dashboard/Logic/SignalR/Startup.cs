/*
 * Sets up SignalR for the OWIN pipeline. It registers one shared CustomUserIdProvider as the
 * IUserIdProvider, switches the message bus to SQL Server scaleout if a connection string is
 * configured, and then maps the hubs.
 */
using System.Configuration;
using System.Web;

using Owin;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.SqlServer;

using SelraNia.Server.Data.Dashboard.SignalR;

namespace SelraNia.Dashboard.Logic.SignalR
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var idProvider = new CustomUserIdProvider();

            // The factory returns the same instance on every resolve.
            GlobalHost.DependencyResolver.Register(typeof(IUserIdProvider), () => idProvider);

            // Runs before MapSignalR so the hubs are mapped against whichever message bus this
            // step leaves in place.
            AddSqlScaleout();

            app.MapSignalR(new HubConfiguration() { EnableDetailedErrors = true });
        }

        private void AddSqlScaleout()
        {
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["SignalR"];

            // If the "SignalR" connection string is absent or blank, nothing is registered and the
            // default bus stays.
            if (cs != null)
            {
                string cnn = cs.ConnectionString;
                if (!string.IsNullOrWhiteSpace(cnn))
                {
                    GlobalHost.DependencyResolver.UseSqlServer(cnn);
                }
            }
        }
    }
}
