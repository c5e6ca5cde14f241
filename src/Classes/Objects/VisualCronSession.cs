/*
 * Keeps one web user's link to VisualCron servers: a lazily created API Client, the list of
 * servers it is connected to, a per-server ManualResetEvent and the saved connections. It also
 * turns API events into SignalR messages for this user's SignalRClientId. Connect and disconnect
 * handlers run on background tasks and replace the Servers list under the lock on
 * _serversSynchronized, so readers always see a whole list. Job and task events become DTOs or
 * history rows, with times formatted in the user's culture, before they are sent. Read methods
 * find a server by its user server id and build model lists; most go through GetResultList, which
 * turns a missing server or any exception into an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VisualCron;
using VisualCronAPI;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Helpers;
using VisualCronWebClient.Classes.Logic;
using VisualCronWebClient.Models;
using VisualCronWebClient.Models.ServerObjectModels;

namespace VisualCronWebClient.Classes.Objects {
    public sealed class VisualCronSession : IDisposable {
        /// <summary>
        /// Created on first read of the Client property, which is also where the connect and
        /// disconnect handlers are subscribed.
        /// </summary>
        private Client _client;
        private List<Server> _servers = new List<Server>();
        /// <summary>
        /// Maps a user server id to the event that GetJobsDTO waits on. The dictionary is also the
        /// lock object for replacing _servers, so event lookups and list swaps never run at the
        /// same time.
        /// </summary>
        private readonly Dictionary<string, ManualResetEvent> _serversSynchronized = new Dictionary<string, ManualResetEvent>();
        /// <summary>
        /// May hold any sequence; the Connections getter refills it from
        /// ConnectionLogic.NewConnectionsList when it is null or empty.
        /// </summary>
        private IEnumerable<VCConnection> _connections;

        public Client Client {
            get {
                // Only this getter wires the handlers, so a client given through the setter gets
                // no connected or disconnect handlers from this class.
                if (_client == null) {
                    _client = new Client();
                    _client.EventOnConnected += Client_EventOnConnected;
                    _client.EventOnDisconnect += Client_EventOnDisconnect;
                }
                return _client;
            }
            set { _client = value; }
        }

        /// <summary>
        /// A caller that reads Servers once keeps a stable snapshot, because a later connect or
        /// disconnect swaps in a new list and leaves the returned one as it was.
        /// </summary>
        public List<Server> Servers {
            // Made with the session and only ever replaced by a new list, so this never returns null.
            get { return _servers; }
        }

        public List<VCConnection> Connections {
            get {
                // An empty saved list is treated like a missing one and loaded again.
                if (_connections == null || !_connections.Any()) {
                    _connections = ConnectionLogic.NewConnectionsList;
                }

                // Display names are rebuilt on every read, so a changed host, port, user or AD
                // flag shows in the next list that is sent.
                var connections = _connections as IList<VCConnection> ?? _connections.ToList();
                foreach (var connection in connections) {
                    // Local connections use IPC, so the name ends in ':IPC' instead of a port; for
                    // example, user ops on host srv1 gives 'ops@srv1:IPC'.
                    if (connection.IsLocalServer) {
                        if (connection.UseAD) {
                            connection.Name = String.Format("[AD] {0}@{1}:IPC", connection.Username, connection.Host);
                        }

                        else {
                            connection.Name = String.Format("{0}@{1}:IPC", connection.Username, connection.Host);
                        }
                    }
                    else {
                        if (connection.UseAD) {
                            // Remote AD connections show the current thread's user from
                            // Environment.UserName, not the stored Username; host srv1 and port
                            // 16444 give '[AD] <that user>@srv1:16444'.
                            connection.Name = String.Format("[AD] {0}@{1}:{2}", Environment.UserName, connection.Host,
                                                            connection.Port);
                        }

                        else {
                            // A plain remote connection with user ops, host srv1 and port 16444
                            // gets the name 'ops@srv1:16444'.
                            connection.Name = String.Format("{0}@{1}:{2}", connection.Username, connection.Host,
                                                            connection.Port);
                        }
                    }
                }
                return _connections as List<VCConnection>;
            }
            set { _connections = value; }
        }

        public string AspNetSessionId { get; set; }
        public string SignalRClientId { get; set; }

        /// <summary>
        /// A new DTO list is built from Servers on each read, so callers can keep or change it
        /// without touching the session's list.
        /// </summary>
        public IEnumerable<ServerDTO> ServersDTO {
            get {
                var servers = new List<ServerDTO>(Servers.Count);
                servers.AddRange(Servers.Select(server => new ServerDTO(server)));
                return servers;
            }
        }

        public VCUserProfile Profile { get; set; }

        public string ClientCulture { get; set; }
        public TimeSpan TimeZoneOffset { get; set; }

        void Client_EventOnConnected(Client c, ref Server s) {
            // The ref parameter is copied to a local because a lambda cannot capture a ref
            // parameter. The handler returns once the task is queued, and the check, the swap and
            // the send all happen on that task.
            Server server = s;
            Task.Factory.StartNew(() => {
                string serverId = server.UserServerId;
                // The connected event can arrive again for a server id that is already listed.
                // Only the first arrival adds the server and notifies the browser. Servers is
                // replaced, not changed, under the lock, so request threads reading it meanwhile
                // never see a list in the middle of a change.
                lock (_serversSynchronized) {
                    if (Servers.Exists(ser => ser.UserServerId == serverId)) {
                        return;
                    }

                    _servers = new List<Server>(Servers) { server };
                }
                // Sent after the lock is released, so a slow SignalR call does not hold up other
                // list swaps or event lookups.
                SignalRLogic.SendServerConnected(this.SignalRClientId, new ServerDTO(server));
            });
        }

        public void Client_EventOnServerStateChange(string userServerId, bool serverOn) {
            // Forwarded as is; unlike connect and disconnect, it leaves Servers unchanged.
            SignalRLogic.SendServerStateChange(this.SignalRClientId, userServerId, serverOn);
        }

        public void Client_EventOnDisconnect(ref Client client, ref Server s, bool bolIsException, string strError,
                                             Exception ex) {
            Server server = s;
            Task.Factory.StartNew(() => {
                string serverId = server.UserServerId;
                lock (_serversSynchronized) {
                    // A new list without that id replaces the old one; if the id was not listed,
                    // the copy has the same contents as before.
                    _servers = Servers.Where(x => x.UserServerId != serverId).ToList();
                }
                // When the disconnect came from an exception, the browser first gets a connection
                // error for the server's connection id. The disconnected message follows in both
                // cases.
                if (bolIsException) {
                    SignalRLogic.SendConnectionError(this.SignalRClientId, server.Connection.UserServerId, false,
                                                     strError);
                }
                SignalRLogic.SendServerDisconnected(this.SignalRClientId, serverId, strError);
            });
        }

        public void Job_Added(string serverId, JobClass job) {
            // Job and task handlers wrap the API object in a DTO and send it at once on the
            // calling thread, unlike the process handlers further down, which use a task.
            SignalRLogic.SendJobAdded(this.SignalRClientId, serverId, new JobDTO(serverId, job));
        }

        public void Job_Removed(string serverId, JobClass job) {
            SignalRLogic.SendJobRemoved(this.SignalRClientId, serverId, new JobDTO(serverId, job));
        }

        public void Job_Updated(Server server, string userServerId, JobClass job) {
            SignalRLogic.SendJobUpdated(server, this.SignalRClientId, userServerId, new JobDTO(userServerId, job));
        }

        public void Task_Added(string serverId, string jobId, TaskClass task, Boolean isTaskRunning) {
            SignalRLogic.SendTaskAdded(this.SignalRClientId, serverId, jobId, new TaskDTO(task, isTaskRunning));
        }

        public void Task_Removed(string serverId, string jobId, TaskClass task, bool isTaskRunning) {
            SignalRLogic.SendTaskRemoved(this.SignalRClientId, serverId, jobId, new TaskDTO(task, isTaskRunning));
        }

        public void Task_Updated(string serverId, string jobId, TaskClass task, bool isTaskRunning) {
            SignalRLogic.SendTaskUpdated(this.SignalRClientId, serverId, jobId, new TaskDTO(task, isTaskRunning));
        }

        public void ConnectionStateChanged() {
            // Sends the whole Connections list, and reading it also refreshes every connection's
            // display name.
            SignalRLogic.SendConnectionStateChanged(this.SignalRClientId, this.Connections);
        }

        public void Connection_Error(string connectionId, bool isLoginError, string message) {
            SignalRLogic.SendConnectionError(this.SignalRClientId, connectionId, isLoginError, message);
        }

        public void Connection_Error(string message) {
            // Errors not tied to a connection are sent with an empty connection id and as
            // non-login errors.
            SignalRLogic.SendConnectionError(this.SignalRClientId, "", false, message);
        }

        public void Job_Started(ref Server server, VCJobProcessClass pc) {
            Server s = server;
            Task.Factory.StartNew(() => {
                // ClientCulture is read inside the task, so the culture in force when the task
                // runs is used.
                JobHistory model = CreateJobHistoryModel(s, pc, true, ClientCulture);

                SignalRLogic.SendJobStarted(this.SignalRClientId, s.UserServerId, model);
            });
        }

        private static JobHistory CreateJobHistoryModel(Server server, VCJobProcessClass pc, bool isStart, string clientCulture) {
            // The seconds are added to DateTime's zero value so that Minute and Second can be read
            // as parts of the duration; the hours are counted from the ticks, so whole days stay.
            var executionTimeSpan = new DateTime().AddSeconds(pc.ExecutionTime);

            // Milliseconds are rounded to tenths for the single digit after the comma; 950 to 999
            // ms round to 10, which is carried into the seconds below.
            var ms = Convert.ToInt32(Math.Round(executionTimeSpan.Millisecond / 100d));
            var s = executionTimeSpan.Second;

            // Example: 65.97 s gives 00:01:05.970, ms rounds to 10, one second is added, and the
            // text becomes 00:01:06,0. Minute and hours are read after the carry, so they follow
            // it too.
            if (ms > 9) {
                executionTimeSpan = executionTimeSpan.AddSeconds(1);
                ms = 0;
                s = executionTimeSpan.Second;
            }

            // For example, 90000 s becomes 25:00:00,0. ExitCode's format "#########0" prints at
            // least one digit and no group separators, so 1234 stays 1234.
            var jobHistory = new JobHistory {
                Id = pc.JobId,
                ServerId = server.UserServerId,
                Started = pc.Started.ToString(PageHelper.CurrentUserDateTimeFormat(clientCulture)),
                ExitCode = pc.ExitCode.ToString("#########0", PageHelper.CurrentUserDateTimeFormat(clientCulture)),
                ExecutionTime = String.Format(PageHelper.CurrentUserDateTimeFormat(clientCulture), "{0:00}:{1:00}:{2:00},{3:0}", executionTimeSpan.Ticks / TimeSpan.TicksPerHour,
                                              executionTimeSpan.Minute, s, ms),
                ExecutionId = pc.UniqueId.ToString()
            };

            // Exit code 0 means Running on a start event and Success on an end event; any other
            // code is Failure, even at start.
            switch (pc.ExitCode) {
                case 0:
                    jobHistory.Result = isStart ? "Running" : "Success";
                    break;
                default:
                    jobHistory.Result = "Failure";
                    break;
            }

            return jobHistory;
        }

        private static TaskHistory CreateTaskHistoryModel(Server server, VCTaskProcessClass pc, string clientCulture) {
            // Rounded to tenths first, so that 12.96 s shows as 00:00:13,0.
            var executionTimeSpan = new DateTime().AddSeconds(Math.Round(pc.ExecutionTime, 1));

            // Output is looked up in the server log for this exact run by execution id, task id
            // and task process id. Only whether each stream is empty is sent, never the text.
            var output = server.Log.GetTaskOutput(pc.UniqueId, pc.TaskId, pc.TaskPId);
            var result = "";
            // ExitCodeResult values other than these three leave Result as an empty string.
            switch (pc.ExitCodeResult) {
                case ExitCodeClass.ExitCodeResultT.Success:
                    result = "Success";
                    break;
                case ExitCodeClass.ExitCodeResultT.Failure:
                    result = "Failure";
                    break;
                case ExitCodeClass.ExitCodeResultT.Running:
                    result = "Running";
                    break;
            }

            // Because the time was already rounded to tenths, the millisecond part is a whole
            // multiple of 100 and needs no carry. TaskType is sent as an HTML img tag that points
            // at /Home/GetTaskIcon with the task's type.
            return new TaskHistory {
                ExecutionId = pc.UniqueId.ToString(),
                ExecutionTime = String.Format(PageHelper.CurrentUserDateTimeFormat(clientCulture), "{0:00}:{1:00}:{2:00},{3:0}", executionTimeSpan.Ticks / TimeSpan.TicksPerHour,
                                              executionTimeSpan.Minute, executionTimeSpan.Second,
                                              Math.Round(executionTimeSpan.Millisecond / 100d)),
                ExitCode = pc.ExitCode.ToString(),
                JobId = pc.JobId,
                Name = pc.Name,
                Output =
                    output == null || string.IsNullOrEmpty(output.StandardOutput) ? "No output" : "Double click to open",
                OutputErr =
                    output == null || string.IsNullOrEmpty(output.StandardError) ? "No output" : "Double click to open",
                Result = result,
                ServerId = server.UserServerId,
                Started = pc.Started.ToString(PageHelper.CurrentUserDateTimeFormat(clientCulture)),
                TaskId = pc.TaskId,
                TaskPid = pc.TaskPId.ToString(),
                TaskType =
                    "<img alt='icon' class='k-image' src='/Home/GetTaskIcon?taskType=" +
                    server.Jobs.Tasks.Get(pc.JobId, pc.TaskId).TaskType + "'>"
            };
        }

        public void Job_Ended(ref Server server, VCJobProcessClass pc) {
            var s = server;
            Task.Factory.StartNew(() => {
                // Same path as Job_Started, but isStart is false, so exit code 0 reads Success.
                var job = CreateJobHistoryModel(s, pc, false, ClientCulture);
                SignalRLogic.SendJobEnded(this.SignalRClientId, s.UserServerId, job);
            });
        }

        public void Task_Started(ref Server server, VCTaskProcessClass pc) {
            var s = server;
            Task.Factory.StartNew(() => {
                // Task events follow the job pattern: copy the ref parameter, build the history
                // row on a task, then send it.
                TaskHistory model = CreateTaskHistoryModel(s, pc, ClientCulture);
                SignalRLogic.SendTaskStarted(this.SignalRClientId, s.UserServerId, model);
            });
        }

        public void Task_Ended(ref Server server, VCTaskProcessClass pc) {
            var s = server;
            Task.Factory.StartNew(() => {
                var task = CreateTaskHistoryModel(s, pc, ClientCulture);
                SignalRLogic.SendTaskEnded(this.SignalRClientId, s.UserServerId, task);
            });
        }

        public ManualResetEvent GetServerSynchronized(string userServerId) {
            ManualResetEvent manualResetEvent = null;

            // Get-or-create under the same lock as the Servers swaps. A new event starts unset, so
            // a waiter blocks until something sets it or its timeout ends. Every caller for one id
            // gets the same instance.
            lock (_serversSynchronized) {
                if (_serversSynchronized.ContainsKey(userServerId)) {
                    manualResetEvent = _serversSynchronized[userServerId];
                }
                else {
                    manualResetEvent = _serversSynchronized[userServerId] = new ManualResetEvent(false);
                }
            }
            return manualResetEvent;
        }

        #region "Client Library methods"

        public List<JobDTO> GetJobsDTO(string userServerId) {
            List<JobDTO> result = new List<JobDTO>();

            try {
                Server server = Servers.Find(x => x.UserServerId == userServerId);
                if (server != null) {
                    // Waits up to two minutes for the server's event to be set. When the wait
                    // times out, the jobs are read anyway.
                    GetServerSynchronized(userServerId).WaitOne(Constants.SERVER_SYNC_WAIT_TIMEOUT_MS);

                    var jobs = server.Jobs.GetAll();
                    // Only jobs that Jobs.CanListJob allows for this server are returned.
                    result.AddRange(jobs.Where(job => Jobs.CanListJob(server, job.Id))
                                        .Select(job => new JobDTO(server.UserServerId, job)));
                }

                return result;
            }
            catch (Exception) {
            }

            // A server that is not in Servers gives an empty list. An exception leaves the list as
            // it stood at that moment.
            return result;
        }

        /// <summary>
        /// Unlike GetJobsDTO, this returns null on an exception, while an unknown server or job
        /// gives an empty list, so callers must handle both.
        /// </summary>
        public List<TaskDTO> GetTasksDTO(string serverId, string jobId) {
            try {
                List<TaskDTO> result = new List<TaskDTO>();
                Server server = Servers.Find(x => x.UserServerId == serverId);
                if (server != null) {
                    JobClass job = server.Jobs.Get(jobId);
                    if (job != null) {
                        // Each task's running state is checked as it is converted.
                        result.AddRange(job.Tasks.Select(task => new TaskDTO(task, Logic.VisualCronLogic.IsTaskRunning(task))));
                    }
                }

                return result;
            }
            catch (Exception) {
                return null;
            }
        }

        public void JobNotification(string jobName, string time, bool running) {
            SignalRLogic.SendJobNotification(SignalRClientId, jobName, time, running);
        }

        public void PopupRequest(string userServerId, MessageClass popupRequest) {
            SignalRLogic.SendPopupRequest(SignalRClientId, userServerId, popupRequest);
        }

        internal void SendPopupTaskResponse(string userServerId, string dialogResult, MessageClass message, PopupTaskModel[] model) {
            // The response echoes the request's Id and starts with CodeClose as its close source.
            // Input values come from the browser's model, in its order.
            var response = new MessageClass {
                MessageType = MessageClass.MType.TaskPopupResponse,
                Id = message.Id,
                PopupResponse = new TaskPopupResponseClass {
                    TaskPopupCloseSourceType = TaskPopupResponseClass.TaskPopupCloseSourceT.CodeClose,
                    InputValues = model.Select(s => s.GetTaskPopupInputValueClass()).ToList()
                }
            };

            System.Windows.Forms.DialogResult result;
            // dialogResult is first parsed as a WinForms DialogResult name, ignoring case, and
            // numeric strings also parse. On failure result is left at DialogResult.None, and the
            // string may instead name a close source.
            if (!Enum.TryParse(dialogResult, true, out result)) {
                // Strings that match none of these cases keep CodeClose as the close source.
                switch (dialogResult) {
                    case "AutoClose":
                        response.PopupResponse.TaskPopupCloseSourceType = TaskPopupResponseClass.TaskPopupCloseSourceT.AutoClose;
                        break;
                    case "CloseButton":
                        response.PopupResponse.TaskPopupCloseSourceType = TaskPopupResponseClass.TaskPopupCloseSourceT.CloseButton;
                        break;
                    case "Timeout":
                        response.PopupResponse.TaskPopupCloseSourceType = TaskPopupResponseClass.TaskPopupCloseSourceT.Timeout;
                        break;
                    case "NotSet":
                        response.PopupResponse.TaskPopupCloseSourceType = TaskPopupResponseClass.TaskPopupCloseSourceT.NotSet;
                        break;
                }
            }

            response.PopupResponse.DialogResult = result;
            Server server = Servers.Find(x => x.UserServerId == userServerId);

            // If the server is no longer connected, nothing is sent and no error is raised.
            if (server != null) {
                server.Send(response, false);
            }
        }

        internal IEnumerable<CertificatesModel> GetCertificatesDTO(string userServerId) {
            var certs = GetResultList<CertificatesModel>(server => {
                // Only certificates of type Authority are listed.
                var certificates = server.Certificates.GetAll(CertificateClass.CertificateT.Authority);

                return new List<CertificatesModel>(certificates.Select(cert => new CertificatesModel(cert)));
            }, userServerId);

            return certs;
        }

        internal IEnumerable<ConditionsModel> GetConditionsDTO(string userServerId) {
            var conditions = GetResultList<ConditionsModel>(server => {
                var cons = server.Conditions.GetAll();

                return new List<ConditionsModel>(cons.Select(con => new ConditionsModel(con)));
            }, userServerId);

            return conditions;
        }

        internal IEnumerable<ConditionsModel> GetConditionsDetailDTO(string userServerId, string conditionId) {
            var conditions = GetResultList<ConditionsModel>(server => {
                // Lists the conditions held inside one condition set. Any exception while reading
                // it is swallowed by GetResultList, and the caller gets an empty list.
                var cons = server.Conditions.Get(conditionId);

                return new List<ConditionsModel>(cons.Conditions.Select(con => new ConditionsModel(con)));
            }, userServerId);

            return conditions;
        }

        internal IEnumerable<ConnectionsModel> GetConnectionsDTO(string userServerId) {
            var connections = GetResultList<ConnectionsModel>(server => {
                var cons = server.Connections.GetAll(false);

                return new List<ConnectionsModel>(cons.Select(con => new ConnectionsModel(con)));
            }, userServerId);

            return connections;             
        }

        internal IEnumerable<CredentialsModel> GetCredentialsDTO(string userServerId) {
            var credentials = GetResultList<CredentialsModel>(server => {
                var creds = server.Credentials.GetAll();

                return new List<CredentialsModel>(creds.Select(cred => new CredentialsModel(cred)));
            }, userServerId);

            return credentials;
        }

        internal IEnumerable<NetworkDrivesModel> GetNetworkDrivesDTO(string userServerId) {
            var networkDrives = GetResultList<NetworkDrivesModel>(server => {
                var drives = server.NetworkDrives.GetAll();

                return new List<NetworkDrivesModel>(drives.Select(net => new NetworkDrivesModel(net, server)));
            }, userServerId);

            return networkDrives;
        }

        internal IEnumerable<NotificationsModel> GetNotificationsDTO(string userServerId) {
            var notifications = GetResultList<NotificationsModel>(server => {
                var nots = server.Notifications.GetAll();

                return new List<NotificationsModel>(nots.Select(not => new NotificationsModel(not)));
            }, userServerId);

            return notifications;
        }

        internal IEnumerable<PGPKeyRingsModel> GetPGPKeyRingsDTO(string userServerId) {
            var pgpKeyrings = GetResultList<PGPKeyRingsModel>(server => {
                var rings = server.PGPKeyRings.GetAll();

                return new List<PGPKeyRingsModel>(rings.Select(ring => new PGPKeyRingsModel(ring)));
            }, userServerId);

            return pgpKeyrings;
        }

        internal IEnumerable<VariablesModel> GetVariablesDTO(string userServerId) {
            var variables = GetResultList<VariablesModel>(server => {
                var vars = server.Variables.GetAll(false);

                return new List<VariablesModel>(vars.Select(v => new VariablesModel(v)));
            }, userServerId);

            return variables;
        }

        internal IEnumerable<ClientConnectionsModel> GetClientConnectionsDTO(string userServerId) {
            var clientConnections = GetResultList<ClientConnectionsModel>(server => {
                var conns = server.ClientConnections.GetAll();

                // The user name for each client connection is looked up through the server's
                // permissions.
                return new List<ClientConnectionsModel>(conns.Select(cc => new ClientConnectionsModel(server.Permissions.GetUserName(cc), cc)));
            }, userServerId);

            return clientConnections;
        }

        internal IEnumerable<RunningJobsModel> GetRunningJobsDTO(string userServerId) {
            var runningJobs = GetResultList<RunningJobsModel>(server => {
                var jobProcesses = server.Processes.GetJobProcesses();

                // Each row is built from the running job's definition and run id.
                // GetRunningVCJobsDTO builds rows from the process itself, with the job name and
                // the elapsed time.
                return new List<RunningJobsModel>(jobProcesses.Select(rj => new RunningJobsModel(server.Jobs.Get(rj.JobId), rj.UniqueId.ToString())));
            }, userServerId);

            return runningJobs;
        }

        internal IEnumerable<RunningJobsModel> GetRunningVCJobsDTO(string userServerId) {
            var runningJobs = GetResultList<RunningJobsModel>(server => {
                var vcJobProcesses = server.Processes.GetJobProcesses();

                // Elapsed time is server.ServerTime minus the start, in 100 ns ticks, so a job
                // running for 90 s gives 900000000.
                return new List<RunningJobsModel>(vcJobProcesses.Select(rj => new RunningJobsModel(rj, server.Jobs.GetJobName(rj.JobId.ToString()), server.ServerTime.Subtract(rj.Started).Ticks)));
            }, userServerId);

            return runningJobs;
        }

        internal IEnumerable<RunningJobsModel> GetRunningTaskDTO(string userServerId, string runningJobsUniqueId) {
            var runningJobs = GetResultList<RunningJobsModel>(server => {
                // Guid.Parse throws on a malformed run id, and GetResultList turns that into an
                // empty list.
                var taskProcesses = server.Processes.GetTaskProcesses(Guid.Parse(runningJobsUniqueId)).Cast<VCTaskProcessClass>().ToList();
                return new List<RunningJobsModel>(taskProcesses.Select(rj => new RunningJobsModel(server.Jobs.Tasks.Get(rj.JobId, rj.TaskId), runningJobsUniqueId)));                
            }, userServerId);

            return runningJobs;
        }

        internal IEnumerable<RunningJobsModel> GetRunningTaskProcessDTO(string userServerId, string other = "") {
            // With a job run id, only that run's task processes are listed; otherwise every task
            // process on the server is. Both give elapsed ticks measured against
            // server.ServerTime.
            if (!string.IsNullOrEmpty(other)) {
                var runningJobs = GetResultList<RunningJobsModel>(server => {
                    var taskProcesses = server.Processes.GetTaskProcesses(Guid.Parse(other)).Cast<VCTaskProcessClass>().ToList();
                    return new List<RunningJobsModel>(taskProcesses.Select(rj => new RunningJobsModel(rj, server.ServerTime.Subtract(rj.Started).Ticks)));
                }, userServerId);

                return runningJobs;
            }
            else {
                var runningJobs = GetResultList<RunningJobsModel>(server => {
                    var taskProcesses = server.Processes.GetTaskProcesses().Cast<VCTaskProcessClass>().ToList();
                    return new List<RunningJobsModel>(taskProcesses.Select(rj => new RunningJobsModel(rj, server.ServerTime.Subtract(rj.Started).Ticks)));
                }, userServerId);

                return runningJobs;
            }
        }

        #endregion

        #region "Helper methods"

        private List<T> GetResultList<T>(Func<Server, List<T>> action, string userServerId) {
            var result = new List<T>();
            try {
                Server server = Servers.Find(x => x.UserServerId == userServerId);
                if (server != null) {
                    // result is assigned only after the action returns, so a failure always gives
                    // the empty list and never part of one.
                    result = action.Invoke(server);
                }
                return result;
            }
            catch (Exception) {
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Releases the client and the per-server events in _serversSynchronized.
        /// </summary>
        void Dispose(bool disposing) {
            // Nothing is released unless this is called from the public Dispose.
            if (!disposing) {
                return;
            }
            // Reads the field, not the Client property, so a session that never used a client does
            // not create one just to dispose it.
            if (_client != null) {
                _client.Dispose();
            }
            // Done under the lock so GetServerSynchronized cannot add an event while the others
            // are being released. The entries stay in the dictionary.
            lock (_serversSynchronized) {
                foreach (var manualResetEvent in _serversSynchronized.Values) {
                    manualResetEvent.Dispose();
                }
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
