// Replacement for the ASP.NET SignalR 1.x server: MapHubs() and the long-polling transport of the
// protocol the SignalR 2.x JavaScript and .NET clients speak (negotiate, connect, reconnect, start,
// send, poll, abort, ping), with hub calls and pushes queued per connection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Compilation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Web.Routing
{
    public static class SignalRRouteExtensions
    {
        /// <summary>Serves the hubs at ~/signalr.</summary>
        public static void MapHubs(this RouteCollection routes)
        {
            routes.Add(new HubRoute());
        }

        private sealed class HubRoute : Route, IRouteHandler
        {
            public HubRoute() : base("signalr/{*operation}", null)
            {
                RouteHandler = this;
            }

            // Without this, MVC's link building could take this first route and make "/signalr?action=...".
            public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
            {
                return null;
            }

            public IHttpHandler GetHttpHandler(RequestContext requestContext)
            {
                var operation = (string)requestContext.RouteData.Values["operation"];
                // A hub call reads the session, so calls such as KeepAlive keep the page's short
                // ASP.NET session alive; a held poll does not.
                return operation == "send" ? new SessionHubDispatcher(operation) : new HubDispatcher(operation);
            }
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    internal sealed class SessionHubDispatcher : HubDispatcher, System.Web.SessionState.IReadOnlySessionState
    {
        public SessionHubDispatcher(string operation) : base(operation) { }
    }

    // No IRequiresSessionState: a held poll must not lock the session against the page's other requests.
    internal class HubDispatcher : IHttpHandler
    {
        // Seconds. A poll is held up to PollWait; a connection with no poll for DisconnectAfter is dropped.
        private const int PollWait = 20, DisconnectAfter = 30;
        private static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();
        // Held in a field so the timer is not collected.
        private static readonly Timer Sweeper = new Timer(_ => Sweep(), null, 10000, 10000);
        private static Dictionary<string, Type> hubs;
        private readonly string operation;

        public HubDispatcher(string operation)
        {
            this.operation = operation ?? "";
        }

        public bool IsReusable => false;

        internal static string HubName(Type type)
        {
            return type.GetCustomAttribute<HubNameAttribute>()?.Name ?? type.Name;
        }

        internal static void Push(string connectionId, string message)
        {
            Connection connection;
            if (connectionId != null && Connections.TryGetValue(connectionId, out connection))
            {
                connection.Enqueue(message);
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            var response = context.Response;
            response.ContentType = "application/json; charset=UTF-8";
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            if (operation == "negotiate")
            {
                var id = Guid.NewGuid().ToString();
                var token = id + ":" + Guid.NewGuid().ToString("N");
                Connections[id] = new Connection(token);
                response.Write(JsonConvert.SerializeObject(new
                {
                    Url = VirtualPathUtility.ToAbsolute("~/signalr"),
                    ConnectionToken = token,
                    ConnectionId = id,
                    KeepAliveTimeout = 20.0,
                    DisconnectTimeout = (double)DisconnectAfter,
                    ConnectionTimeout = (double)PollWait,
                    TryWebSockets = false,
                    ProtocolVersion = "1.5",
                    TransportConnectTimeout = 5.0,
                    LongPollDelay = 0.0
                }));
                return;
            }
            if (operation == "ping")
            {
                response.Write("{\"Response\":\"pong\"}");
                return;
            }
            // The token is "connectionId:secret", so a connection id alone cannot read another browser's queue.
            var connectionToken = request.QueryString["connectionToken"] ?? "";
            var connectionId = connectionToken.Split(':')[0];
            Connection conn;
            if (!Connections.TryGetValue(connectionId, out conn) || conn.Token != connectionToken)
            {
                response.StatusCode = 403;
                return;
            }
            conn.Seen = DateTime.UtcNow;
            switch (operation)
            {
                case "connect":
                    response.Write(conn.Poll(-1, TimeSpan.Zero, true));
                    break;
                case "poll":
                case "reconnect":
                    long acked;
                    long.TryParse(Form(request, "messageId") ?? request.QueryString["messageId"], out acked);
                    response.Write(conn.Poll(acked, TimeSpan.FromSeconds(PollWait), false));
                    break;
                case "start":
                    response.Write("{\"Response\":\"started\"}");
                    break;
                case "send":
                    response.Write(Invoke(JObject.Parse(Form(request, "data")), connectionId, context));
                    break;
                case "abort":
                    // The held poll returns at once with D=1, which ends the client's stop without
                    // waiting out the poll.
                    Connections.TryRemove(connectionId, out conn);
                    conn.Abort();
                    break;
                default:
                    response.StatusCode = 400;
                    break;
            }
        }

        // The .NET client posts its form without a Content-Type, so HttpRequest.Form stays empty for it.
        private static string Form(HttpRequest request, string name)
        {
            if (request.Form[name] != null)
            {
                return request.Form[name];
            }
            request.InputStream.Position = 0;
            return HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())[name];
        }

        /// <summary>Runs a call {"H":hub,"M":method,"A":[args],"I":id} and returns {"I":id,"R":result} or {"I":id,"E":message}.</summary>
        private static string Invoke(JObject call, string connectionId, HttpContext context)
        {
            var id = JsonConvert.ToString((string)call["I"]);
            try
            {
                var args = (call["A"] as JArray ?? new JArray()).ToList();
                Type hubType;
                if (!Hubs().TryGetValue((string)call["H"] ?? "", out hubType))
                {
                    throw new InvalidOperationException("'" + call["H"] + "' Hub could not be resolved.");
                }
                var method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                    m.DeclaringType != typeof(object) && m.DeclaringType != typeof(Hub) && !m.IsSpecialName &&
                    string.Equals(m.Name, (string)call["M"], StringComparison.OrdinalIgnoreCase) &&
                    m.GetParameters().Length == args.Count);
                if (method == null)
                {
                    throw new InvalidOperationException("'" + call["M"] + "' method could not be resolved.");
                }
                var hub = (Hub)Activator.CreateInstance(hubType);
                hub.Context = new HubCallerContext
                {
                    ConnectionId = connectionId,
                    Request = new ServerRequest { HttpContext = new HttpContextWrapper(context) }
                };
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                object result;
                try
                {
                    result = method.Invoke(hub, values);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                return method.ReturnType == typeof(void)
                    ? "{\"I\":" + id + "}"
                    : "{\"I\":" + id + ",\"R\":" + JsonConvert.SerializeObject(result) + "}";
            }
            catch (Exception e)
            {
                return "{\"I\":" + id + ",\"E\":" + JsonConvert.ToString(e.Message) + "}";
            }
        }

        /// <summary>The site's hub types by hub name, case-insensitive, found once in the app's assemblies.</summary>
        private static Dictionary<string, Type> Hubs()
        {
            return hubs ?? (hubs = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        return e.Types.Where(t => t != null).ToArray();
                    }
                })
                .Where(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract)
                .ToDictionary(HubName, StringComparer.OrdinalIgnoreCase));
        }

        private static void Sweep()
        {
            var limit = DateTime.UtcNow.AddSeconds(-DisconnectAfter);
            foreach (var pair in Connections.Where(p => p.Value.Polls == 0 && p.Value.Seen < limit))
            {
                Connection gone;
                Connections.TryRemove(pair.Key, out gone);
            }
        }

        /// <summary>One browser's queue. Messages stay until a later poll acknowledges their id, so a lost poll response loses nothing.</summary>
        private sealed class Connection
        {
            internal readonly string Token;
            internal DateTime Seen = DateTime.UtcNow;
            internal int Polls;
            private readonly List<KeyValuePair<long, string>> pending = new List<KeyValuePair<long, string>>();
            private long last;

            internal Connection(string token)
            {
                Token = token;
            }

            private bool aborted;

            internal void Abort()
            {
                lock (this)
                {
                    aborted = true;
                    Monitor.PulseAll(this);
                }
            }

            internal void Enqueue(string message)
            {
                lock (this)
                {
                    pending.Add(new KeyValuePair<long, string>(++last, message));
                    Monitor.PulseAll(this);
                }
            }

            /// <summary>Waits up to <paramref name="wait"/> for messages or an abort, then returns the {"C":id,"M":[...]} envelope; init adds S=1, an abort D=1.</summary>
            internal string Poll(long acked, TimeSpan wait, bool init)
            {
                lock (this)
                {
                    pending.RemoveAll(m => m.Key <= acked);
                    var until = DateTime.UtcNow + wait;
                    Polls++;
                    TimeSpan left;
                    while (pending.Count == 0 && !aborted && (left = until - DateTime.UtcNow) > TimeSpan.Zero)
                    {
                        Monitor.Wait(this, left);
                    }
                    Polls--;
                    Seen = DateTime.UtcNow;
                    // C is a string: the JavaScript client ignores a falsy message id such as 0.
                    return "{\"C\":\"" + last + "\"" + (init ? ",\"S\":1" : "") + (aborted ? ",\"D\":1" : "") + ",\"M\":[" +
                           string.Join(",", pending.Select(m => m.Value)) + "]}";
                }
            }
        }
    }
}
