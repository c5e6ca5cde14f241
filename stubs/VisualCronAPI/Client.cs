// Stand-in for the scheduler server and its client API: the client and its connections to a
// server. Every connection to the same host:port shares one ServerState (ServerState.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using VisualCron;

namespace VisualCronAPI
{
    public delegate void ConnectedEventHandler(Client c, ref Server s);

    public delegate void DisconnectEventHandler(ref Client client, ref Server s, bool bolIsException, string strError, Exception ex);

    /// <summary>The handler type of every server-object and process event.</summary>
    public delegate void ServerObjectEventHandler<T>(ref Server server, T serverObject);

    public class Client : IDisposable
    {
        private readonly List<Server> _servers = new List<Server>();

        public event ConnectedEventHandler EventOnConnected;
        public event DisconnectEventHandler EventOnDisconnect;

        /// <summary>
        /// Logs in to the server at address:port (0 means the default port 16444). Throws
        /// InvalidOperationException for a host the data file does not list and
        /// AuthenticationException for a wrong user name or password. The Active Directory and
        /// compression flags change nothing here.
        /// </summary>
        public Server Connect(string address, int port, string userName, string password, bool useCompression, bool useAD)
        {
            var state = ServerState.For(address, port == 0 ? 16444 : port);
            var user = state.FindUser(userName);
            if (user == null || user.Password != password)
            {
                throw new AuthenticationException("Login failed: wrong user name or password");
            }
            var server = new Server(state, user, address);
            lock (_servers)
            {
                _servers.Add(server);
            }
            state.Attach(server);
            Ev.Fire(this, nameof(EventOnConnected), this, server);
            return server;
        }

        public void Disconnect(Server s)
        {
            lock (_servers)
            {
                if (!_servers.Remove(s))
                {
                    return;
                }
            }
            s.State.Detach(s);
            Ev.Fire(this, nameof(EventOnDisconnect), this, s, false, "", null);
            // The connection is gone, so its handlers must not be called any more.
            foreach (var owner in new object[] { s, s.Processes, s.Variables })
            {
                foreach (var f in owner.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    f.SetValue(owner, null);
                }
            }
        }

        public void Dispose()
        {
            List<Server> servers;
            lock (_servers)
            {
                servers = _servers.ToList();
            }
            servers.ForEach(Disconnect);
        }
    }

    public class ServerConnection
    {
        public string UserServerId { get; internal set; }
        public string Address { get; internal set; }
    }

    /// <summary>One client's connection to a server; a new UserServerId on every connect.</summary>
    public class Server
    {
        internal readonly ServerState State;
        internal readonly UserData User;
        internal ClientConnectionClass ClientConnection;

        internal Server(ServerState state, UserData user, string address)
        {
            State = state;
            User = user;
            UserServerId = Guid.NewGuid().ToString();
            Connection = new ServerConnection { UserServerId = UserServerId, Address = address };
            Jobs = new Jobs(this);
            Log = new Log(this);
            Processes = new Processes(this);
            Permissions = new Permissions(this);
            Certificates = new Certificates(this);
            Conditions = new Conditions(this);
            Connections = new Connections(this);
            Credentials = new Credentials(this);
            NetworkDrives = new NetworkDrives(this);
            Notifications = new Notifications(this);
            PGPKeyRings = new PGPKeyRings(this);
            Variables = new Variables(this);
            ClientConnections = new ClientConnections(this);
        }

        public event Action<string, JobClass> JobAdded, JobRemoved;
        public event Action<Server, string, JobClass> JobUpdated;
        public event Action<string, string, TaskClass, bool> TaskAdded, TaskRemoved, TaskUpdated;
        public event Action<string, bool> ServerStateChanged;
        /// <summary>(job name, time text, running): raised when a job starts and when it ends.</summary>
        public event Action<string, string, bool> JobNotification;
        public event Action<string, MessageClass> PopupRequest;

        public string UserServerId { get; private set; }
        public ServerConnection Connection { get; private set; }
        public string ComputerName { get { return State.Data.ComputerName; } }
        public string Version { get { return State.Data.Version; } }
        public DateTime ServerTime { get { return DateTime.Now; } }

        /// <summary>Whether the scheduler is on; the change is raised to every connection.</summary>
        public bool On
        {
            get { return State.Data.On; }
            set
            {
                State.Data.On = value;
                State.Each(s => Ev.Fire(s, nameof(ServerStateChanged), s.UserServerId, value));
            }
        }

        public Jobs Jobs { get; private set; }
        public Log Log { get; private set; }
        public Processes Processes { get; private set; }
        public Permissions Permissions { get; private set; }
        public Certificates Certificates { get; private set; }
        public Conditions Conditions { get; private set; }
        public Connections Connections { get; private set; }
        public Credentials Credentials { get; private set; }
        public NetworkDrives NetworkDrives { get; private set; }
        public Notifications Notifications { get; private set; }
        public PGPKeyRings PGPKeyRings { get; private set; }
        public Variables Variables { get; private set; }
        public ClientConnections ClientConnections { get; private set; }

        /// <summary>Only popup responses are understood; other messages are ignored.</summary>
        public void Send(MessageClass m, bool wait)
        {
            if (m != null && m.MessageType == MessageClass.MType.TaskPopupResponse)
            {
                State.Answer(m);
            }
        }
    }

    /// <summary>Raises events by name, so one line serves instance and static events.</summary>
    internal static class Ev
    {
        /// <summary>
        /// owner is the object, or the Type for a static event. Every handler is called even
        /// when an earlier one throws, so a faulty client cannot stop the server's work.
        /// </summary>
        internal static void Fire(object owner, string name, params object[] args)
        {
            var type = owner as Type ?? owner.GetType();
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            var handlers = field.GetValue(owner is Type ? null : owner) as Delegate;
            if (handlers == null)
            {
                return;
            }
            foreach (var h in handlers.GetInvocationList())
            {
                try
                {
                    h.DynamicInvoke(args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("scheduler: handler of {0} failed: {1}", name, (e.InnerException ?? e).Message);
                }
            }
        }
    }
}
