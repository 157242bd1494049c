// Stand-in for the OWIN host for System.Web (Microsoft.Owin.Host.SystemWeb) with SignalR's negotiate request,
// which no registry serves: creates the class that the appSetting owin:appStartup names once, calls its
// Configuration(app), and answers GET {mapped path}/negotiate with a connection id and the user id that the
// registered IUserIdProvider gives.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Compilation;
using System.Web.Script.Serialization;
using Owin;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public class OwinHttpModule : IHttpModule
    {
        private static readonly object Sync = new object();
        private static AppBuilder app;

        public void Init(HttpApplication context)
        {
            lock (Sync)
            {
                if (app == null)
                {
                    Type startupType = BuildManager.GetType(ConfigurationManager.AppSettings["owin:appStartup"], true);
                    AppBuilder builder = new AppBuilder();
                    startupType.GetMethod("Configuration").Invoke(Activator.CreateInstance(startupType), new object[] { builder });
                    app = builder;
                }
            }
            context.BeginRequest += OnBeginRequest;
        }

        private static void OnBeginRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            object path;
            if (application.Request.HttpMethod == "GET" && app.Properties.TryGetValue(OwinExtensions.SignalRPath, out path)
                && string.Equals(application.Request.Path, path + "/negotiate", StringComparison.OrdinalIgnoreCase))
            {
                IUserIdProvider provider = GlobalHost.DependencyResolver.GetService(typeof(IUserIdProvider)) as IUserIdProvider;
                // SignalR's real negotiate reply carries a connection token, URL and protocol
                // version and no UserId, while this stub returns just these two fields.
                Dictionary<string, object> negotiation = new Dictionary<string, object>
                {
                    { "ConnectionId", Guid.NewGuid().ToString() },
                    { "UserId", provider == null ? null : provider.GetUserId(new ServerRequest()) }
                };
                application.Response.ContentType = "application/json";
                application.Response.Write(new JavaScriptSerializer().Serialize(negotiation));
                application.CompleteRequest();
            }
        }

        public void Dispose()
        {
        }

        private class AppBuilder : IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        private class ServerRequest : IRequest
        {
        }
    }
}
