using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using VisualCron;
using VisualCronAPI;
using VisualCronWebClient.Classes.Helpers;
using VisualCronWebClient.Classes.Objects;

namespace VisualCronWebClient.Classes.Logic
{
    /// <summary>
    /// The list of browser sessions and the server work done for them: connecting, disconnecting
    /// and the job and task actions of the hub.
    /// </summary>
    public static class VisualCronLogic
    {
        private static readonly List<VisualCronSession> _sessions = new List<VisualCronSession>();

        /// <summary>
        /// A copy of the session list: request threads and server event threads read it while
        /// sessions start and end, so the list itself is only touched under its lock.
        /// </summary>
        public static List<VisualCronSession> VisualCronSessions
        {
            get
            {
                lock (_sessions)
                {
                    return _sessions.ToList();
                }
            }
        }

        public static VisualCronSession AddSession(string sessionId)
        {
            var session = new VisualCronSession { AspNetSessionId = sessionId };
            lock (_sessions)
            {
                _sessions.Add(session);
            }
            return session;
        }

        /// <summary>
        /// Called when the ASP.NET session ends: its server connections are closed.
        /// </summary>
        public static void RemoveSession(string sessionId)
        {
            List<VisualCronSession> removed;
            lock (_sessions)
            {
                removed = _sessions.FindAll(s => s.AspNetSessionId == sessionId);
                _sessions.RemoveAll(removed.Contains);
            }
            foreach (var session in removed)
            {
                CloseConnections(session);
                session.Dispose();
            }
        }

        public static VisualCronSession GetByClientId(string signalRClientId)
        {
            return VisualCronSessions.Find(s => s.SignalRClientId == signalRClientId);
        }

        public static Server GetServerByUserServerId(string signalRClientId, string userServerId)
        {
            var session = GetByClientId(signalRClientId);
            return session == null ? null : FindServer(session, userServerId);
        }

        /// <summary>
        /// Connects the session's connection connectionId. The client's connected handler adds
        /// the server to the session; here the connection learns its server, the server's events
        /// reach the session, and the jobs are marked as loaded. A failure is reported to the
        /// browser, a wrong user name or password as a login error.
        /// </summary>
        public static void Connect(string host, string userName, string password, VisualCronSession session,
                                   bool isLocal, string connectionId, bool useCompression, bool useAD)
        {
            try
            {
                var connection = ConnectionLogic.GetConnection(session, connectionId);
                // A local (IPC) connection has no port of its own; 0 gives the default one.
                int port = isLocal || connection == null ? 0 : connection.Port;
                Server server = session.Client.Connect(host, port, userName, password, useCompression, useAD);

                ConnectionLogic.ServerConnectionAdded(session, connectionId, server.UserServerId, server.ComputerName,
                                                      server.Version);
                ConnectionLogic.ServerConnectionStateChanged(session, server.UserServerId, true);

                server.JobAdded += session.Job_Added;
                server.JobRemoved += session.Job_Removed;
                server.JobUpdated += session.Job_Updated;
                server.TaskAdded += session.Task_Added;
                server.TaskRemoved += session.Task_Removed;
                server.TaskUpdated += session.Task_Updated;
                server.ServerStateChanged += session.Client_EventOnServerStateChange;
                server.JobNotification += session.JobNotification;
                server.PopupRequest += session.PopupRequest;

                // Connect returns once the jobs are loaded; GetJobsDTO waits for this.
                session.GetServerSynchronized(server.UserServerId).Set();
            }
            catch (AuthenticationException e)
            {
                session.Connection_Error(connectionId, true, e.Message);
            }
            catch (Exception e)
            {
                session.Connection_Error(connectionId, false, e.Message);
            }
        }

        /// <summary>
        /// False when the session has no such server.
        /// </summary>
        public static bool Disconnect(VisualCronSession session, string userServerId)
        {
            var server = FindServer(session, userServerId);
            if (server == null)
            {
                return false;
            }
            session.Client.Disconnect(server);
            ConnectionLogic.ServerConnectionStateChanged(session, userServerId, false);
            return true;
        }

        /// <summary>
        /// Disconnects every server of the session, without telling the browser: this runs at
        /// logout and at session end, when no page listens. Then the session's connections are
        /// saved to its profile; at logout the profile is already gone, so nothing is written.
        /// </summary>
        public static void CloseConnections(VisualCronSession session)
        {
            foreach (var server in session.Servers.ToList())
            {
                session.Client.Disconnect(server);
            }
            foreach (var connection in session.Connections)
            {
                connection.Connected = false;
            }
            SessionLogic.SessionSave(session);
        }

        public static void SetServerState(VisualCronSession session, string userServerId, bool on)
        {
            OnServer(session, userServerId, s => s.On = on);
        }

        /// <summary>
        /// The server time as text in the browser's culture; null for an unknown server.
        /// </summary>
        public static string GetServerTime(VisualCronSession session, string userServerId)
        {
            var server = FindServer(session, userServerId);
            return server == null
                ? null
                : server.ServerTime.ToString(PageHelper.CurrentUserDateTimeFormat(session.ClientCulture));
        }

        /// <summary>
        /// Whether the session's user may take the action on the server; false for a missing
        /// session or server. With notifyDenied a refusal by the server is also shown to the
        /// browser, which otherwise only sees an empty result.
        /// </summary>
        public static bool CheckPermissions(VisualCronSession session, string userServerId,
                                            SecPermissionsClass.PermissionT permission,
                                            SecPermissionsClass.ActionT action, bool notifyDenied)
        {
            var server = session == null ? null : FindServer(session, userServerId);
            if (server == null)
            {
                return false;
            }
            var allowed = server.Permissions.Allowed(permission, action);
            if (!allowed && notifyDenied)
            {
                session.Connection_Error(string.Format("Permission denied: {0} {1}", permission, action));
            }
            return allowed;
        }

        public static bool IsTaskRunning(TaskClass task)
        {
            return task.Stats.Running;
        }

        public static void JobActivate(VisualCronSession session, string userServerId, string jobId)
        {
            OnServer(session, userServerId, s => s.Jobs.SetActive(jobId, true));
        }

        public static void JobDeactivate(VisualCronSession session, string userServerId, string jobId)
        {
            OnServer(session, userServerId, s => s.Jobs.SetActive(jobId, false));
        }

        public static void JobRemove(VisualCronSession session, string userServerId, string jobId)
        {
            OnServer(session, userServerId, s => s.Jobs.Remove(jobId));
        }

        /// <summary>
        /// Runs the whole job; the task id that the page also sends plays no part.
        /// </summary>
        public static void JobStart(VisualCronSession session, string userServerId, string jobId, string taskId)
        {
            OnServer(session, userServerId, s => s.Jobs.Run(jobId));
        }

        public static void JobStop(VisualCronSession session, string userServerId, string jobId)
        {
            OnServer(session, userServerId, s => s.Jobs.Stop(jobId));
        }

        public static void TaskActivate(VisualCronSession session, string userServerId, string taskId)
        {
            OnServer(session, userServerId, s => s.Jobs.Tasks.SetActive(taskId, true));
        }

        public static void TaskDeactivate(VisualCronSession session, string userServerId, string taskId)
        {
            OnServer(session, userServerId, s => s.Jobs.Tasks.SetActive(taskId, false));
        }

        public static void TaskStart(VisualCronSession session, string userServerId, string jobId, string taskId)
        {
            OnServer(session, userServerId, s => s.Jobs.Tasks.Run(jobId, taskId));
        }

        public static void TaskStop(VisualCronSession session, string userServerId, string jobId, string taskId)
        {
            OnServer(session, userServerId, s => s.Jobs.Tasks.Stop(jobId, taskId));
        }

        public static void RemoveTask(VisualCronSession session, string userServerId, string taskId)
        {
            OnServer(session, userServerId, s => s.Jobs.Tasks.Remove(taskId));
        }

        /// <summary>
        /// Searches a copy, since the session's background tasks add and remove servers.
        /// </summary>
        private static Server FindServer(VisualCronSession session, string userServerId)
        {
            return session.Servers.ToList().Find(s => s != null && s.UserServerId == userServerId);
        }

        /// <summary>
        /// An unknown server id does nothing, as a server that has just gone away.
        /// </summary>
        private static void OnServer(VisualCronSession session, string userServerId, Action<Server> action)
        {
            var server = FindServer(session, userServerId);
            if (server != null)
            {
                action(server);
            }
        }
    }
}
