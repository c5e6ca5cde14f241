// Replacement for the ASP.NET SignalR 1.x server: the hub API the site uses (Hub, HubName, the
// caller context, GlobalHost's connection manager and Clients.Client(id) pushes).
using System;
using System.Dynamic;
using System.Web;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>Base of the hubs; one instance is made per call from the browser.</summary>
    public abstract class Hub
    {
        /// <summary>The connection and the HTTP request that carries the current call.</summary>
        public HubCallerContext Context { get; set; }
    }

    /// <summary>The request that carries a hub call.</summary>
    public sealed class ServerRequest
    {
        internal HttpContextBase HttpContext;
    }

    public static class RequestExtensions
    {
        /// <summary>The ASP.NET context of the request, with its cookies.</summary>
        public static HttpContextBase GetHttpContext(this ServerRequest request)
        {
            return request.HttpContext;
        }
    }

    /// <summary>Sends to a hub's clients from outside a hub call.</summary>
    public interface IHubContext
    {
        IHubConnectionContext Clients { get; }
    }

    public static class GlobalHost
    {
        public static DefaultDependencyResolver DependencyResolver { get; } = new DefaultDependencyResolver();
    }

    /// <summary>Serves the connection manager, the only service the site resolves.</summary>
    public sealed class DefaultDependencyResolver
    {
        public T Resolve<T>() where T : class
        {
            return ConnectionManager.Instance as T;
        }
    }

    internal sealed class ConnectionManager : IConnectionManager, IHubContext, IHubConnectionContext
    {
        internal static readonly ConnectionManager Instance = new ConnectionManager();
        private string hub;

        public IHubConnectionContext Clients => this;

        public IHubContext GetHubContext<T>() where T : Hub
        {
            return new ConnectionManager { hub = HubDispatcher.HubName(typeof(T)) };
        }

        public dynamic Client(string connectionId)
        {
            return new ClientProxy(hub, connectionId);
        }
    }

    /// <summary>Turns any method called on it into a client call queued for one connection.</summary>
    internal sealed class ClientProxy : DynamicObject
    {
        private readonly string hub, connectionId;

        public ClientProxy(string hub, string connectionId)
        {
            this.hub = hub;
            this.connectionId = connectionId;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            HubDispatcher.Push(connectionId, JsonConvert.SerializeObject(new { H = hub, M = binder.Name, A = args }));
            result = null;
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class HubCallerContext
    {
        public string ConnectionId { get; internal set; }
        public ServerRequest Request { get; internal set; }
    }

    public interface IHubConnectionContext
    {
        /// <summary>A proxy on which any method call is queued for that connection's browser.</summary>
        dynamic Client(string connectionId);
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;
    }
}
