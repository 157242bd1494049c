// Stand-in for Owin, Microsoft.AspNet.SignalR and Microsoft.AspNet.SignalR.SqlServer (NuGet serves neither Owin
// nor Microsoft.Owin, so SignalR 2 can't be restored): the members that the Dashboard's Startup calls.
using System;
using System.Collections.Generic;
using Microsoft.AspNet.SignalR;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class OwinExtensions
    {
        public const string SignalRPath = "signalr.Path";

        public static IAppBuilder MapSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            app.Properties[SignalRPath] = "/signalr";
            app.Properties[typeof(HubConfiguration).FullName] = configuration;
            return app;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }
    }

    /// <summary>
    /// Empty in this stub, unlike SignalR's IRequest, which exposes the URL, query string, headers,
    /// cookies and user.
    /// </summary>
    public interface IRequest
    {
    }

    public interface IUserIdProvider
    {
        string GetUserId(IRequest request);
    }

    public class DefaultDependencyResolver
    {
        private readonly Dictionary<Type, Func<object>> activators = new Dictionary<Type, Func<object>>();

        public void Register(Type serviceType, Func<object> activator)
        {
            this.activators[serviceType] = activator;
        }

        public object GetService(Type serviceType)
        {
            Func<object> activator;
            return this.activators.TryGetValue(serviceType, out activator) ? activator() : null;
        }
    }

    public static class GlobalHost
    {
        /// <summary>
        /// Read-only in this stub, whereas SignalR's GlobalHost.DependencyResolver can be replaced.
        /// </summary>
        public static DefaultDependencyResolver DependencyResolver { get; } = new DefaultDependencyResolver();
    }
}

namespace Microsoft.AspNet.SignalR.SqlServer
{
    public class SqlScaleoutConfiguration
    {
        public SqlScaleoutConfiguration(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }
    }

    public static class DependencyResolverExtensions
    {
        /// <summary>
        /// SQL Server scale-out can't run here: only its configuration, with the connection string, is registered.
        /// </summary>
        public static DefaultDependencyResolver UseSqlServer(this DefaultDependencyResolver resolver, string connectionString)
        {
            SqlScaleoutConfiguration configuration = new SqlScaleoutConfiguration(connectionString);
            resolver.Register(typeof(SqlScaleoutConfiguration), () => configuration);
            return resolver;
        }
    }
}
