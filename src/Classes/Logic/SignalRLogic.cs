using System;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using VisualCron;
using VisualCronAPI;
using VisualCronWebClient.Classes.Objects;
using VisualCronWebClient.Hubs;

namespace VisualCronWebClient.Classes.Logic
{
    /// <summary>
    /// Static relay that pushes server-side events to one browser connection each, addressed by its
    /// SignalR client id; every Send method targets a single client, never a group or all clients.
    /// </summary>
    public static class SignalRLogic
    {
        static IHubConnectionContext Clients
        {
            get { return GetVisualCronClients(); }
        }

        /// <summary>
        ///     Notify web socket client that the web socket server is now connected.
        /// </summary>
        public static void SendServerConnected(string clientId, dynamic diff)
        {
            Clients.Client(clientId).serverConnected(diff);
        }

        /// <summary>
        ///     Notify web socket client that the web socket server has been disconnected.
        /// </summary>
        public static void SendServerDisconnected(string clientId, string serverId, string message)
        {
            Clients.Client(clientId).serverDisconnected(serverId, message);
        }

        /// <summary>
        ///     When a server hub connection is re-enabled
        /// </summary>
        public static void SendServerStateChange(string clientId, string serverId, bool state)
        {
            Clients.Client(clientId).serverStateChange(serverId, state);
        }

        /// <summary>
        ///     When all jobs have been updated on the server
        /// </summary>
        public static void SendJobsUpdated(string clientId, string serverId, dynamic jobs)
        {
            Clients.Client(clientId).jobsUpdated(serverId, jobs);
        }

        /// <summary>
        ///     When a job is added on the server
        /// </summary>
        public static void SendJobAdded(string clientId, string serverId, JobDTO job)
        {
            // Any failure while resolving the session or formatting drops this notification
            // silently instead of throwing back to the caller.
            try
            {
                // Find returns null when no session has this client id, and the Servers access
                // then throws; the catch below absorbs it and nothing is sent.
                Server server =
                    VisualCronLogic.VisualCronSessions.Find(x => x.SignalRClientId == clientId)
                        .Servers.FirstOrDefault(s => s.UserServerId == serverId);

                // Without a matching server the job is still sent, but without time-zone
                // adjustment of its dates.
                if (server!=null)
                {
                    UpdateCultureInfo(server, clientId, ref job);
                }

                Clients.Client(clientId).jobAdded(serverId, job);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     When a job is removed on the server.
        /// </summary>
        public static void SendJobRemoved(string clientId, string serverId, dynamic job)
        {
            Clients.Client(clientId).jobRemoved(serverId, job);
        }

        /// <summary>
        ///     When a job has had it's settings changed.
        /// </summary>
        public static void SendJobUpdated(Server server, string clientId, string serverId, JobDTO job)
        {
            // Unlike SendJobAdded, the server is passed in by the caller and may be null;
            // UpdateCultureInfo then formats only the unadjusted dates.
            try
            {
                UpdateCultureInfo(server, clientId,  ref job);

                Clients.Client(clientId).jobUpdated(serverId, job);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the display fields of a job DTO before it is sent. Order matters: DateCreated and
        /// Modified are first shifted to the server's time zone, and only then formatted into
        /// DateCreatedStr and ModifiedStr, so the strings show server time in the user's culture
        /// format.
        /// </summary>
        private static void UpdateCultureInfo(Server server, string clientId, ref JobDTO job)
        {
            // The session is looked up by client id and is used even when server is null, so a
            // missing session makes the date formatting throw; callers catch and drop the update.
            VisualCronSession userSession =
                VisualCronLogic.VisualCronSessions.Find(x => x.SignalRClientId == clientId);
            // With no server, the job's raw dates are kept as they are and are still formatted
            // below.
            if (server!=null)
            {
                job.NextRun = TimeAPI.GetDateAdjustedToTimeZone(server, job.ThisJobClass.Stats.DateNextExecution);
                job.DateCreated = TimeAPI.GetDateAdjustedToTimeZone(server, job.ThisJobClass.Stats.DateCreated);
                job.Modified = TimeAPI.GetDateAdjustedToTimeZone(server, job.ThisJobClass.Stats.DateModified);
                job.ModifiedByStr = server.Permissions.GetFullUserName(job.ModifiedBy);
                job.CreatedByStr = server.Permissions.GetFullUserName(job.CreatedBy);
                
                // NextRunStr uses the session's time zone offset, while the other dates use the
                // server's time zone.
                job.NextRunStr = TimeAPI.NextExecution(job.ThisJobClass,server.On,userSession.TimeZoneOffset);
                job.ConditionsIcon = job.ThisJobClass.Conditions.Count > 0
                    ? "<img alt='icon' class='k-image' src='/Content/images/icons/conditions.gif'>"
                    : "";
            }
            // DateTime.MinValue marks a job that has never run; it is shown as the localized word
            // "Never" instead of a formatted date.
            job.LastRunStr = job.LastRun == DateTime.MinValue
                ? LangAPI.GetWord("Never")
                : job.LastRun.ToString(Classes.Helpers.PageHelper.CurrentUserDateTimeFormat(userSession.ClientCulture));

            job.DateCreatedStr = job.DateCreated.ToString(Classes.Helpers.PageHelper.CurrentUserDateTimeFormat(userSession.ClientCulture));
            job.ModifiedStr = job.Modified.ToString(Classes.Helpers.PageHelper.CurrentUserDateTimeFormat(userSession.ClientCulture));

            // Joins task names with a trailing ", " after each, so three tasks A, B, C give "A, B,
            // C, " and no tasks give an empty string.
            job.TasksTags = job.ThisJobClass.Tasks.Aggregate("", (current, task) => current + (task.Name + ", "));
        }

        /// <summary>
        ///     When a connection hubs state is changed. State can be Connecting, Connected, Reconnecting, Disconnected
        /// </summary>
        public static void SendConnectionStateChanged(string clientId, dynamic listConnections)
        {
            Clients.Client(clientId).connectionStateChanged(listConnections);
        }

        /// <summary>
        ///     When a new task is added to a server.
        /// </summary>
        public static void SendTaskAdded(string clientId, string serverId, string jobId, TaskDTO task)
        {
            Clients.Client(clientId).taskAdded(serverId, jobId, task);
        }

        /// <summary>
        ///     When a task is removed from a server.
        /// </summary>
        public static void SendTaskRemoved(string clientId, string serverId, string jobId, TaskDTO task)
        {
            Clients.Client(clientId).taskRemoved(serverId, jobId, task);
        }

        /// <summary>
        ///     When a job has started running on a server.
        /// </summary>
        public static void SendJobStarted(string clientId, string serverId, JobHistory job)
        {
            Clients.Client(clientId).jobStarted(serverId, job);
        }

        public static void SendJobEnded(string clientId, string serverId, JobHistory job)
        {
            Clients.Client(clientId).jobEnded(serverId, job);
        }

        /// <summary>
        ///     When a task has started running on a server.
        /// </summary>
        public static void SendTaskStarted(string clientId, string serverId, TaskHistory task)
        {
            Clients.Client(clientId).taskStarted(serverId, task);
        }

        public static void SendTaskEnded(string clientId, string serverId, TaskHistory task)
        {
            Clients.Client(clientId).taskEnded(serverId, task);
        }

        /// <summary>
        ///     When a task has had it's settings changed.
        /// </summary>
        public static void SendTaskUpdated(string clientId, string serverId, string jobId, TaskDTO task)
        {
            // Failures here, such as a missing session or job, drop the task update silently.
            try
            {
                VisualCronSession userSession =
                VisualCronLogic.VisualCronSessions.Find(x => x.SignalRClientId == clientId);
                Server server =
                    userSession
                        .Servers.FirstOrDefault(s => s.UserServerId == serverId);

                // LastRun and Loop are only refreshed when the user still has this server;
                // otherwise the incoming LastRun is formatted as is.
                if (server != null)
                {
                    task.LastRun = TimeAPI.GetDateAdjustedToTimeZone(server, task.ThisTaskClass.Stats.DateLastExecution);
                    task.Loop = JobLoopSettingsClass.GetLoopConnectorName(task.TaskId, server.Jobs.Get(jobId));
                }

                task.ConditionsIcon = task.ThisTaskClass.Conditions.Count > 0
                    ? "<img alt='icon' class='k-image' src='/Content/images/icons/conditions.gif'>"
                    : "";

                // Same rule as for jobs: DateTime.MinValue is shown as the localized "Never".
                task.LastRunStr = task.LastRun == DateTime.MinValue
                    ? LangAPI.GetWord("Never")
                    : task.LastRun.ToString(Classes.Helpers.PageHelper.CurrentUserDateTimeFormat(userSession.ClientCulture));

                Clients.Client(clientId).taskUpdated(serverId, jobId, task);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     When an error due to a SignalR Connection errors out.
        /// </summary>
        public static void SendConnectionError(string clientId, string connectionId, bool isLoginError, string message)
        {
            Clients.Client(clientId).connectionError(connectionId, isLoginError, message);
        }

        /// <summary>
        ///     When a jobgroup, or a jobcategory is added to the server.
        /// </summary>
        public static void ServerObjectAdded(string clientId, string serverId, dynamic serverObject, string objectType)
        {
            Clients.Client(clientId).serverObjectAdded(serverId, serverObject, objectType);
        }

        /// <summary>
        ///     When a jobgroup, or a jobcategory is removed to the server.
        /// </summary>
        public static void ServerObjectRemoved(string clientId, string serverId, dynamic serverObject, string objectType)
        {
            Clients.Client(clientId).serverObjectRemoved(serverId, serverObject, objectType);
        }

        /// <summary>
        ///     When a jobgroup, or a jobcategory is updated on the server.
        /// </summary>
        public static void ServerObjectUpdated(string clientId, string serverId, dynamic serverObject, string objectType)
        {
            Clients.Client(clientId).serverObjectUpdated(serverId, serverObject, objectType);
        }

        /// <summary>
        ///     Method call for notification box.
        /// </summary>
        public static void SendJobNotification(string clientId, string jobName, string time, bool running)
        {
            Clients.Client(clientId).jobNotification(jobName, time, running);
        }

        /// <summary>
        ///     Method call for popup requests.
        /// </summary>
        public static void SendPopupRequest(string clientId, string userServerId, VisualCron.MessageClass popupRequest)
        {
            Clients.Client(clientId).popupRequest(userServerId, popupRequest);
        }

        #region SignalRHelpers

        /// <summary>
        /// Resolves the hub context on every call through the Clients property, so sends work from
        /// outside any hub instance, for example from server event handlers.
        /// </summary>
        private static IHubConnectionContext GetVisualCronClients()
        {
            var context = GlobalHost.DependencyResolver.Resolve<IConnectionManager>().GetHubContext<VisualCronHub>();
            return context.Clients;
        }

        #endregion
    }

}
