/*
 * Serves the SignalR calls from a VisualCron web client in the browser. Each call finds the
 * caller's session by its SignalR connection id and passes the work to the logic classes for
 * connections, servers, jobs, tasks, grid settings, output, history and running processes. Start
 * must run first: it checks the ASP.NET session cookie against the given session id and stores the
 * connection id on that session, which the later lookups rely on. Most other methods do nothing,
 * or return null, when no session matches. AddEventHandler subscribes to VisualCron API events and
 * pushes each added, removed or updated object to the session's current connection through
 * SignalRLogic. A static key set makes sure each session and type is subscribed only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Configuration;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using VisualCron;
using VisualCronAPI;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Logic;
using VisualCronWebClient.Classes.Objects;
using VisualCronWebClient.Models;

namespace VisualCronWebClient.Hubs
{
    // ReSharper disable once ClassNeverInstantiated.Global
    [HubName("visualCron")]
    public class VisualCronHub : Hub
    {
        // The sessions and types that AddEventHandler has added handlers for.
        private static readonly HashSet<string> _eventHandlerKeys = new HashSet<string>();

        // Called by javascript for starting SignalR connection
        public bool Start(string aspSessionId, int offset)
        {
            // Any exception in these steps, from the cookie read to the session update, ends in
            // the catch and makes Start return false, so the client gets a plain failure flag
            // rather than an error.
            try
            {
                // The SignalR request is backed by the ASP.NET request, so the browser's own
                // cookies can be read here. After the check passes, the session gets the
                // connection id, the first browser language and a time zone offset. The offset is
                // the server's whole-hour UTC offset minus offset: a server at UTC+2 with offset 1
                // gives one hour. Only Hours is read, so any minutes in the server's offset are
                // dropped.
                var httpContext = Context.Request.GetHttpContext();
                // The session id must belong to the browser making this request
                var sessionCookie = httpContext.Request.Cookies[GetSessionCookieName()];
                // The ordinal comparison needs an exact, case-sensitive match. A missing cookie or
                // an empty id fails at once, so a client cannot claim another browser's session
                // just by knowing its id.
                if (sessionCookie == null || string.IsNullOrEmpty(aspSessionId) ||
                    !string.Equals(sessionCookie.Value, aspSessionId, StringComparison.Ordinal))
                {
                    return false;
                }
                // If no session has this id, Find gives null and the next assignment throws, which
                // the catch turns into false.
                var session = VisualCronLogic.VisualCronSessions.Find(x => x.AspNetSessionId == aspSessionId);
                // Set current SignalR client id to visualcron session
                session.SignalRClientId = Context.ConnectionId;
                // Set client culture for clients
                if (httpContext.Request.UserLanguages != null)
                {
                    // Only the first entry of the browser's language list is kept, and only when
                    // the request sent one.
                    session.ClientCulture = httpContext.Request.UserLanguages[0];
                }
                // Get time zone offset
                session.TimeZoneOffset = new TimeSpan(TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours -
                                                      offset, 0, 0);
                // Runs after the connection id, culture and offset are set, so the state change
                // sees the new values.
                session.ConnectionStateChanged();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the configured session cookie name so the check in Start follows the web.config
        /// sessionState settings.
        /// </summary>
        private static string GetSessionCookieName()
        {
            var section = WebConfigurationManager.GetSection("system.web/sessionState") as SessionStateSection;
            // Falls back to the standard ASP.NET cookie name when the section is missing or has no
            // name set.
            return section != null && !string.IsNullOrEmpty(section.CookieName)
                ? section.CookieName
                : "ASP.NET_SessionId";
        }

        /// <summary>
        /// Opens a link from the caller's session to a saved connection's server. Failures are not
        /// returned; they are pushed back to the caller through SendConnectionError with the
        /// exception message.
        /// </summary>
        public void Connect(string connectionId, string username, string password)
        {
            try
            {
                // Both lookups throw ArgumentException instead of returning, so the catch reports
                // them like any connect failure.
                var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
                if (vcSession == null)
                {
                    throw new ArgumentException("Context.ConnectionId");
                }

                var vcConnection = ConnectionLogic.GetConnection(vcSession, connectionId);
                if (vcConnection == null)
                {
                    throw new ArgumentException("connectionId");
                }
                
                // Each credential falls back on its own. For example, a given username with an
                // empty password uses that username with the saved password.
                string vcUser = string.IsNullOrEmpty(username) ? vcConnection.Username : username;
                string vcPass = string.IsNullOrEmpty(password) ? vcConnection.Password : password;
                VisualCronLogic.Connect(vcConnection.Host, vcUser, vcPass, vcSession, vcConnection.IsLocalServer,
                    vcConnection.ConnectionId.ToString(), vcConnection.UseCompression, vcConnection.UseAD);
            }
            catch (Exception e)
            {
                SignalRLogic.SendConnectionError(Context.ConnectionId, connectionId, false, e.Message);
            }
        }

        /// <summary>
        /// Returns false when there is no session or no such saved connection; otherwise it returns
        /// the result of disconnecting that connection's user server id.
        /// </summary>
        public bool Disconnect(string connectionId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VCConnection c = ConnectionLogic.GetConnection(vcSession, connectionId);
                return c != null && VisualCronLogic.Disconnect(vcSession, c.UserServerId);
            }
            return false;
        }

        /// <summary>
        /// Turns a server on or off for the caller's session; an empty serverId or an unknown
        /// session is ignored.
        /// </summary>
        public void ServerState(string serverId, bool state)
        {
            if (!(String.IsNullOrEmpty(serverId)))
            {
                var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
                if (vcSession != null)
                {
                    VisualCronLogic.SetServerState(vcSession, serverId, state);
                }
            }
        }

        /// <summary>
        /// Takes the SignalR connection id directly for the lookup, and reports false for an
        /// unknown server as well as for one that is off.
        /// </summary>
        public bool GetServerState(string serverId)
        {
            bool b = false;
            var server = VisualCronLogic.GetServerByUserServerId(Context.ConnectionId, serverId);
            if (server != null)
            {
                b = server.On;
            }
            return b;
        }

        /// <summary>
        /// Returns null, not an empty list, when the caller has no session.
        /// </summary>
        public List<JobDTO> GetJobs(string serverId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                return vcSession.GetJobsDTO(serverId);
            }
            return null;
        }

        /// <summary>
        /// The job methods below each share one pattern: find the session, and silently skip the
        /// call when there is none.
        /// </summary>
        public void ActivateJob(string serverId, string jobId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.JobActivate(vcSession, serverId, jobId);
            }
        }

        public void DeactivateJob(string serverId, string jobId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.JobDeactivate(vcSession, serverId, jobId);
            }
        }

        /// <summary>
        /// Removes the job on the server through VisualCronLogic; nothing is returned to the
        /// caller.
        /// </summary>
        public void RemoveJob(string serverId, string jobId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.JobRemove(vcSession, serverId, jobId);
            }
        }

        /// <summary>
        /// taskId is passed along with the job, so the start request can name a task within the
        /// job.
        /// </summary>
        public void RunJob(string serverId, string jobId, string taskId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.JobStart(vcSession, serverId, jobId, taskId);
            }
        }

        public void StopJob(string serverId, string jobId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.JobStop(vcSession, serverId, jobId);
            }
        }

        // Tasks
        public List<TaskDTO> GetTasks(string serverId, string jobId)
        {
            // Returns null when the caller has no session.
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                return vcSession.GetTasksDTO(serverId, jobId);
            }
            return null;
        }

        public void ActivateTask(string serverId, string jobId, string taskId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                // jobId is not passed on here; the task is found by server and task id alone. The
                // same holds for DeactivateTask and RemoveTask.
                VisualCronLogic.TaskActivate(vcSession, serverId, taskId);
            }
        }

        public void DeactivateTask(string serverId, string jobId, string taskId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.TaskDeactivate(vcSession, serverId, taskId);
            }
        }

        public void RunTask(string serverId, string jobId, string taskId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                // Unlike activation, starting and stopping a task pass the job id as well.
                VisualCronLogic.TaskStart(vcSession, serverId, jobId, taskId);
            }
        }

        public void StopTask(string serverId, string jobId, string taskId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.TaskStop(vcSession, serverId, jobId, taskId);
            }
        }

        public void RemoveTask(string serverId, string jobId, string taskId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                VisualCronLogic.RemoveTask(vcSession, serverId, taskId);
            }
        }

        /// <summary>
        /// Saves a new or changed connection for the session and returns the session's connection
        /// list with display names filled in.
        /// </summary>
        public List<VCConnection> AddUpdateConnection(string connectionId, string host, string username, string password,
            string port, bool isLocalServer, bool useCompression, bool useAD, bool promptPassword)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);

            if (vcSession != null)
            {
                ConnectionLogic.AddUpdateConnection(vcSession, connectionId, host, username, password, port,
                    isLocalServer, useCompression, useAD, promptPassword);
                // This is the session's own list, so the names set below change the stored
                // connection objects, not copies.
                var connections = vcSession.Connections;
                // The Where keeps only local-server connections, so only their Name and PortStr
                // are set by this loop.
                foreach (
                    var connection in
                        connections.Where(connection => connection.IsLocalServer))
                {
                    if (connection.IsLocalServer)
                    {
                        if (connection.UseAD)
                        {
                            // Local connections get a name of the form "[AD] user@host:IPC", or
                            // "user@host:IPC" without AD.
                            connection.Name = "[AD] " + connection.Username + "@" + connection.Host +
                                              ":IPC";
                        }
                        else
                        {
                            connection.Name = connection.Username + "@" +
                                              connection.Host + ":IPC";
                        }
                    }
                    else
                    {
                        if (connection.UseAD)
                        {
                            connection.Name = "[AD] " + Environment.UserName +
                                              "@" + connection.Host + ":" + connection.Port;
                        }
                        else
                        {
                            connection.Name = connection.Username +
                                              "@" + connection.Host + ":" + connection.Port;
                        }
                    }

                    if (connection.IsLocalServer)
                    {
                        // Local connections show "IPC" in place of a port number.
                        connection.PortStr = "IPC";
                    }
                    else
                    {
                        connection.PortStr = connection.Port.ToString();
                    }
                }
                return connections;
            }
            return null;
        }

        /// <summary>
        /// Returns the session's list after the removal, or null without a session.
        /// </summary>
        public List<VCConnection> RemoveConnection(string connectionId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                ConnectionLogic.RemoveConnection(vcSession, connectionId);
                return vcSession.Connections;
            }
            return null;
        }

        public string GetCurrentServerTime(string serverId)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                return VisualCronLogic.GetServerTime(vcSession, serverId);
            }
            // Returns the four-letter text "null", not a null reference, when the caller has no
            // session.
            return "null";
        }

        /// <summary>
        /// The grid setting saves need a session with a loaded profile; otherwise they do nothing.
        /// </summary>
        public void SaveGridSizeColumns(int gridType, string columnName, int columnWidth)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null && vcSession.Profile != null)
            {
                GridSettingLogic.SaveColumnWidth(vcSession.Profile, gridType, columnName, columnWidth);
            }
        }

        public void SaveGridHideColumns(int gridType, string columnName, bool columnHide)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null && vcSession.Profile != null)
            {
                GridSettingLogic.SaveColumnVisibility(vcSession.Profile, gridType, columnName, columnHide);
            }
        }

        public void SaveGridOrderColumns(int gridType, string columnName, int columnIndex)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null && vcSession.Profile != null)
            {
                GridSettingLogic.SaveColumnOrder(vcSession.Profile, gridType, columnName, columnIndex);
            }
        }

        /// <summary>
        /// Returns the saved column settings for one grid type, sorted by their stored Index.
        /// </summary>
        public List<ColumnSetting> GetColumnSetting(int gridType)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null && vcSession.Profile != null)
            {
                var list = GridSettingLogic.GetColumnsSetting(vcSession.Profile, gridType);
                // No saved settings for this grid type gives null, which the client must handle as
                // well as an empty list.
                if (list == null)
                {
                    return null;
                }
                // Each setting is copied into a new ColumnSetting, so the client gets only index,
                // name, visibility and width.
                return list.OrderBy(s => s.Index)
                    .Select(
                        setting =>
                            new ColumnSetting
                            {
                                Index = setting.Index,
                                Name = setting.Name,
                                Visibility = setting.Visibility,
                                Width = setting.Width
                            })
                    .ToList();
            }
            return null;
        }

        /// <summary>
        /// Reads a task's output after a read check on the server's Jobs tab. Denied access gives
        /// empty output with IsEnabled false, and any exception gives a fixed "500 (Internal Server
        /// Error)" text.
        /// </summary>
        public OutputModel GetOutputValue(string serverId, string jobId, string taskId, OutputInfoClass.OutputT type, bool full = false)
        {
            try
            {
                var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
                if (VisualCronLogic.CheckPermissions(vcSession, serverId, SecPermissionsClass.PermissionT.JobsTab,
                    SecPermissionsClass.ActionT.Read, true))
                {
                    // full is passed to the fetch, and the button state is worked out from the
                    // same output that was fetched.
                    var output = GridDataSource.GetOutput(vcSession, serverId, jobId, taskId, type, full);

                    // IsEnabled tells the client whether to offer the full-output button for this
                    // task and output type.
                    bool isEnabled = GridDataSource.GetFullOutputButtonState(vcSession, serverId, jobId, taskId, type, output);

                    return new OutputModel
                    {
                        Output = output, IsEnabled = isEnabled
                    };
                }
                return new OutputModel { Output = "" , IsEnabled = false};
            }
            catch
            {
                return new OutputModel { Output = "500 (Internal Server Error)", IsEnabled = false };
            }
        }

        /// <summary>
        /// Same permission rule as GetOutputValue, but for one history entry named by guid.
        /// IsEnabled is false on both paths, so history output never offers the full-output button.
        /// Exceptions are not caught here.
        /// </summary>
        public OutputModel GetHistoryOutputValue(string serverId, string taskId, string guid, OutputInfoClass.OutputT type)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (VisualCronLogic.CheckPermissions(vcSession, serverId, SecPermissionsClass.PermissionT.JobsTab,
                SecPermissionsClass.ActionT.Read, true))
            {
                var output = GridDataSource.GetTaskHistoryOut(vcSession, serverId, taskId, guid, type);
                return new OutputModel { Output = output, IsEnabled = false };
            }
            return new OutputModel { Output = "", IsEnabled = false };
        }

        /// <summary>
        /// Builds one entry per item in jobsData, keyed by job id, so the client can tell which
        /// jobs have tasks.
        /// </summary>
        public List<CheckModel> CheckTaskExist(IEnumerable<JobsData> jobsData)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            var vcModel = new List<CheckModel>();
            foreach (var jobdata in jobsData)
            {
                // A null task list and an empty one both give false. For example, a job with three
                // tasks gives Exist = true, and a job with none gives false.
                var tasks = GridDataSource.GetTasks(vcSession, jobdata.serverId, jobdata.jobId);
                bool exist = tasks != null;
                if (exist)
                {
                    exist = tasks.Count > 0;
                }
                vcModel.Add(new CheckModel
                {
                    Id = jobdata.jobId,
                    Exist = exist
                });
            }
            return vcModel;
        }

        /// <summary>
        /// Returns one entry per condition set on the server, with Exist true when the set holds at
        /// least one condition. An unknown server gives an empty list.
        /// </summary>
        public List<CheckModel> CheckConditionsExist(string serverId)
        {
            var server = VisualCronLogic.GetServerByUserServerId(Context.ConnectionId, serverId);
            if (server == null) return new List<CheckModel>();
            return
                server.Conditions.GetAll()
                    .Select(conditionSet => new {conditionSet, existTasks = conditionSet.Conditions.Count > 0})
                    .Select(b => new CheckModel {Id = b.conditionSet.Id, Exist = b.existTasks})
                    .ToList();
        }

        /// <summary>
        /// Lists every current job process by its UniqueId, each with Exist set to true; an unknown
        /// server gives an empty list.
        /// </summary>
        public List<CheckModel> CheckRunningJobExist(string serverId, int type)
        {
            var list = new List<CheckModel>();
            var server = VisualCronLogic.GetServerByUserServerId(Context.ConnectionId, serverId);
            if (server == null) return list;
            foreach (var jobProcess in server.Processes.GetJobProcesses())
            {
                list.Add(new CheckModel
                {
                    Id = jobProcess.UniqueId.ToString(),
                    Exist = true
                });
            }
            return list;
        }

        /// <summary>
        /// Handlers are added once for each session and type (for variables, each server); a later
        /// call, such as from a reloaded page, adds none. Each handler reads the session's SignalR
        /// client id when the event comes, so events go to the session's current connection. An
        /// unknown type throws.
        /// </summary>
        public void AddEventHandler(string objectType, string serverId)
        {
            // The key joins the ASP.NET session id and the type, plus the server id for variables.
            // Examples are "abc|btnCertificates" and "abc|btnVariables|srv1". Keying on the
            // ASP.NET session id rather than the connection id means a reconnect does not
            // subscribe again.
            var session = VisualCronLogic.GetByClientId(Context.ConnectionId);
            string key = session.AspNetSessionId + "|" + objectType + (objectType == "btnVariables" ? "|" + serverId : "");
            // The set is static and shared by every hub instance, so each read and write of it is
            // done under its own lock.
            lock (_eventHandlerKeys)
            {
                if (_eventHandlerKeys.Contains(key)) return;
            }
            // Each case subscribes to that type's added, removed and updated events. Each handler
            // calls the matching SignalRLogic method with the server's UserServerId, the object
            // and the type name, so the client can pick the right grid and server.
            switch (objectType)
            {
                case "btnCertificates":
                    // These static events are not tied to one server. The handlers pass the server
                    // from the event, not serverId, so one subscription covers events from any
                    // server that raises them.
                    VisualCronAPI.Certificates.CertificateAddedStatic += (ref Server server, CertificateClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.Certificates.CertificateRemovedStatic += (ref Server server, CertificateClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.Certificates.CertificateUpdatedStatic += (ref Server server, CertificateClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    break;
                case "btnConditions":
                    // Conditions cover two levels: condition sets and the single conditions inside
                    // them. Both are sent with the same type name.
                    VisualCronAPI.Conditions.ConditionSetAddedStatic += (ref Server server, ConditionSetClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.Conditions.EventConditionSetRemovedStatic += (ref Server server, ConditionSetClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.Conditions.ConditionSetUpdatedStatic += (ref Server server, ConditionSetClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.Conditions.ConditionAddedStatic += (ref Server server, ConditionClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.Conditions.ConditionRemovedStatic += (ref Server server, ConditionClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.Conditions.ConditionUpdatedStatic += (ref Server server, ConditionClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    break;
                case "btnConnections":
                    VisualCronAPI.Connections.ConnectionAddedStatic += (ref Server server, ConnectionClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.Connections.ConnectionRemovedStatic += (ref Server server, ConnectionClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.Connections.ConnectionUpdatedStatic += (ref Server server, ConnectionClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    break;
                case "btnCredentials":
                    VisualCronAPI.Credentials.CredentialAddedStatic += (ref Server server, NetworkCredentialClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.Credentials.CredentialRemovedStatic += (ref Server server, NetworkCredentialClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.Credentials.CredentialUpdatedStatic += (ref Server server, NetworkCredentialClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    break;
                case "btnNetDrives":
                    VisualCronAPI.NetworkDrives.NetworkDriveAddedStatic += (ref Server server, NetworkDriveClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.NetworkDrives.NetworkDriveRemovedStatic += (ref Server server, NetworkDriveClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.NetworkDrives.NetworkDriveUpdatedStatic += (ref Server server, NetworkDriveClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    break;
                case "btnNotification":
                    VisualCronAPI.Notifications.NotificationAddedStatic += (ref Server server, TaskNotificationClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.Notifications.NotificationRemovedStatic += (ref Server server, TaskNotificationClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.Notifications.NotificationUpdatedStatic += (ref Server server, TaskNotificationClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    break;
                case "btnPgpKeyRings":
                    VisualCronAPI.PGPKeyRings.PGPKeyRingAddedStatic += (ref Server server, PGPKeyRingClass serverObject) =>
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    VisualCronAPI.PGPKeyRings.PGPKeyRingRemovedStatic += (ref Server server, PGPKeyRingClass serverObject) =>
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                            objectType);
                    VisualCronAPI.PGPKeyRings.PGPKeyRingUpdatedStatic += (ref Server server, PGPKeyRingClass serverObject) =>
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject, objectType);
                    break;
                case "btnVariables":
                    // Variables are the only case that subscribes to one server's instance events
                    // rather than static ones, which is why serverId is part of their key. An
                    // unknown serverId leaves variablesServer null, and the subscription throws.
                    var variablesServer = VisualCronLogic.GetServerByUserServerId(Context.ConnectionId, serverId);
                    variablesServer.Variables.VariableAdded +=
                        (ref Server server, UserVariableClass serverObject) =>
                            SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, serverObject,
                                objectType);
                    variablesServer.Variables.VariableRemoved +=
                        (ref Server server, UserVariableClass serverObject) =>
                            SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, serverObject,
                                objectType);
                    variablesServer.Variables.VariableUpdated +=
                        (ref Server server, UserVariableClass serverObject) =>
                            SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, serverObject,
                                objectType);
                    break;
                case "btnClientConnections":
                    VisualCronAPI.ClientConnections.ClientConnectionAddedStatic += (ref Server serverObject, ClientConnectionClass clientConnection) =>
                    {
                        SignalRLogic.ServerObjectAdded(session.SignalRClientId, serverObject.UserServerId, clientConnection,
                            objectType);
                    };

                    VisualCronAPI.ClientConnections.ClientConnectionRemovedStatic+= (ref Server serverObject, ClientConnectionClass
                                                       clientConnection) => 
                        SignalRLogic.ServerObjectRemoved(session.SignalRClientId, serverObject.UserServerId, clientConnection, objectType);
                    
                    VisualCronAPI.ClientConnections.ClientConnectionUpdatedStatic += (ref Server serverObject, ClientConnectionClass clientConnection) =>
                    {
                        SignalRLogic.ServerObjectUpdated(session.SignalRClientId, serverObject.UserServerId, clientConnection,
                            objectType);
                    };
                    break;
                case "btnRunningJobs":
                    // Job processes are wrapped in a RunningJobsModel with the job name and the
                    // elapsed ticks, taken as server time minus the start time. A job started at
                    // 10:00:00 when server time is 10:00:05 gives 5 seconds, which is 50,000,000
                    // ticks.
                    VisualCronAPI.Processes.JobProcessStartedStatic +=
                        (ref Server server, VCJobProcessClass process) =>
                        {
                            SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId,
                                new RunningJobsModel(process, server.Jobs.GetJobName(process.JobId),
                                    (server.ServerTime.Subtract(process.Started).Ticks)), objectType);
                        };

                    VisualCronAPI.Processes.JobProcessEndedStatic +=
                        (ref Server server, VCJobProcessClass process) =>
                        {
                            SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId,
                                new RunningJobsModel(process, server.Jobs.GetJobName(process.JobId),
                                    (server.ServerTime.Subtract(process.Started).Ticks)), objectType);
                        };

                    VisualCronAPI.Processes.JobProcessUpdatedStatic +=
                        (ref Server server, VCJobProcessClass process) =>
                        {
                            SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId,
                                new RunningJobsModel(process, server.Jobs.GetJobName(process.JobId),
                                    (server.ServerTime.Subtract(process.Started).Ticks)), objectType);
                        };

                    // Task processes are sent as they come, without the wrapper model.
                    VisualCronAPI.Processes.TaskProcessStartedStatic +=
                        (ref Server server, VCTaskProcessClass process) =>
                        {
                            SignalRLogic.ServerObjectAdded(session.SignalRClientId, server.UserServerId, process, objectType);
                        };

                    VisualCronAPI.Processes.TaskProcessEndedStatic +=
                        (ref Server server, VCTaskProcessClass process) =>
                        {
                            SignalRLogic.ServerObjectRemoved(session.SignalRClientId, server.UserServerId, process,
                                objectType);
                        };

                    VisualCronAPI.Processes.TaskProcessUpdatedStatic +=
                        (ref Server server, VCTaskProcessClass process) =>
                        {
                            SignalRLogic.ServerObjectUpdated(session.SignalRClientId, server.UserServerId, process, objectType);
                        };
                    break;
                default:
                    // An unknown type throws before the key is added below, so it is never
                    // recorded.
                    throw new InvalidOperationException("AddEventHandler");
            }
            // The key is recorded only after the subscriptions succeed, so a case that throws
            // partway leaves no key behind.
            lock (_eventHandlerKeys)
            {
                _eventHandlerKeys.Add(key);
            }
        }

        /// <summary>
        /// Returns null on denied read access. The two date strings go through DateTime.Parse with
        /// the server's current culture, so a format the server cannot read throws.
        /// </summary>
        public IEnumerable<JobHistory> GetJobHistory(string serverId, string jobId, string dateTimeStart, string dateTimeEnd)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (VisualCronLogic.CheckPermissions(vcSession, serverId, SecPermissionsClass.PermissionT.JobsTab,
                SecPermissionsClass.ActionT.Read, true))
            {
                return GridDataSource.GetJobsHistoryModelsList(vcSession, serverId, jobId,
                    DateTime.Parse(dateTimeStart), DateTime.Parse(dateTimeEnd));
            }
            return null;
        }

        public IEnumerable<TaskHistory> GetTaskHistory(string serverId, string jobId, string guid)
        {
            try
            {
                var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
                // Any failure, including an unknown session, server or job, is turned into a null
                // result.
                return GridDataSource.GetTaskHistoryList(vcSession, serverId, jobId, guid);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Flattens the running work into one list whose order depends on the view style.
        /// </summary>
        public IEnumerable<RunningJobsModel> GetRunningJobs(string serverId, RunningJobsViewStyle type)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);

            // There is no session check before this switch, so an unknown caller throws at the
            // first use of vcSession.
            switch (type)
            {
                // For each job, the job comes first, then all its tasks, then each task's task
                // processes. For example, job J with tasks T1 and T2 and processes P1 and P2 gives
                // J, T1, T2, P1, P2.
                case RunningJobsViewStyle.JobTaskTaskProcess:
                {
                    var jobs = vcSession
                        .GetRunningJobsDTO(serverId).ToList();
                    var list =
                        new List<RunningJobsModel>();
                    foreach (var jobsModel in jobs)
                    {
                        var taskModelsList = vcSession.GetRunningTaskDTO(serverId, jobsModel.UniqueId).ToList();
                        list =
                            list.Concat(new[] { jobsModel }).Concat(taskModelsList)
                                .ToList();
                        // Aggregate starts from the list built so far, so the task processes of
                        // this job are appended after its tasks.
                        list = taskModelsList.Select(
                            taskModel => vcSession.GetRunningTaskProcessDTO(serverId, taskModel.UniqueId))
                            .Aggregate(list,
                                (current, tp) => current.Concat(tp).ToList());
                    }
                    return list;
                }
                case RunningJobsViewStyle.JobProcessTaskProcess:
                {
                    var vcJobs =
                        vcSession.GetRunningVCJobsDTO(serverId)
                            .ToList();
                    var list =
                        new List<RunningJobsModel>();
                    // Each job process is followed directly by its own task processes. Aggregate
                    // concatenates these groups onto the empty list in job order.
                    return vcJobs.Select(jM => new[] { jM }.Concat(vcSession.GetRunningTaskProcessDTO(serverId, jM.UniqueId)))
                        .Aggregate(list,
                            (current, tp) => current.Concat(tp).ToList());
                }
                case RunningJobsViewStyle.TaskProcess:
                {
                    // An empty job id is passed to ask for task processes without naming a job.
                    return vcSession.GetRunningTaskProcessDTO(serverId, "");
                }
                default:
                    // An enum value outside the three styles throws instead of returning an empty
                    // list.
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Settings are saved to the session's profile, so a session without a loaded profile drops
        /// them.
        /// </summary>
        public void SaveClientSettings(ClientSettingsModel settings)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null && vcSession.Profile != null)
            {
                UserProfileLogic.SaveClientSettings(vcSession.Profile, settings);
            }
        }

        /// <summary>
        /// Returns null when there is no session or profile, so the client must fall back to its
        /// defaults.
        /// </summary>
        public ClientSettingsModel GetClientSettings()
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null && vcSession.Profile != null)
            {
                return UserProfileLogic.GetClientSettings(vcSession.Profile);
            }
            return null;
        }

        /// <summary>
        /// Passes the user's answer to a popup task, with its dialog result, message and fields, to
        /// the session for the given server.
        /// </summary>
        public void SendPopupTaskResponse(string userServerId, string dialogResult, MessageClass message, PopupTaskModel[] model)
        {
            var vcSession = VisualCronLogic.GetByClientId(Context.ConnectionId);
            if (vcSession != null)
            {
                vcSession.SendPopupTaskResponse(userServerId, dialogResult, message, model);
            }
        }

        /// <summary>
        /// Has no body; calling it only makes a round trip over the SignalR connection.
        /// </summary>
        public void KeepAlive() { }
    }
}
