// Stand-in for the scheduler server and its client API: the server's collections (jobs, tasks,
// log, processes, permissions, server objects) and the static helpers (TimeAPI, LangAPI).
using System;
using System.Collections.Generic;
using System.Linq;
using VisualCron;
using P = VisualCron.SecPermissionsClass;

namespace VisualCronAPI
{
    public class Jobs
    {
        private readonly Server _s;

        internal Jobs(Server s)
        {
            _s = s;
            Tasks = new JobTasks(s);
        }

        public JobTasks Tasks { get; private set; }

        public static bool CanListJob(Server server, string jobId)
        {
            return server.Permissions.Allowed(P.PermissionT.JobsTab, P.ActionT.Read);
        }

        public List<JobClass> GetAll()
        {
            lock (_s.State)
            {
                return _s.State.Data.Jobs.ToList();
            }
        }

        public JobClass Get(string jobId)
        {
            lock (_s.State)
            {
                return _s.State.Data.Jobs.Find(j => j.Id == jobId);
            }
        }

        public string GetJobName(string jobId)
        {
            var job = Get(jobId);
            return job == null ? "" : job.Name;
        }

        /// <summary>Runs the job's active tasks in order, repeating its loop if it has one.</summary>
        public void Run(string jobId)
        {
            var job = Find(jobId);
            List<TaskClass> tasks;
            lock (_s.State)
            {
                tasks = job.Tasks.Where(t => t.Active).ToList();
            }
            _s.State.Run(job, tasks, job.Loop);
        }

        public void Stop(string jobId)
        {
            _s.State.Stop(Find(jobId).Id, null);
        }

        public void SetActive(string jobId, bool active)
        {
            var job = Find(jobId);
            job.Active = active;
            job.Stats.DateModified = DateTime.Now;
            job.Stats.ModifiedBy = _s.User.Name;
            _s.State.JobChanged(job);
        }

        public void Remove(string jobId)
        {
            var job = Find(jobId);
            _s.State.Stop(jobId, null);
            lock (_s.State)
            {
                _s.State.Data.Jobs.Remove(job);
            }
            _s.State.Each(s => Ev.Fire(s, nameof(Server.JobRemoved), s.UserServerId, job));
        }

        /// <summary>Changes need the jobs tab's write permission.</summary>
        internal JobClass Find(string jobId)
        {
            if (!_s.Permissions.Allowed(P.PermissionT.JobsTab, P.ActionT.Write))
            {
                throw new UnauthorizedAccessException("User " + _s.User.Name + " may not change jobs");
            }
            var job = Get(jobId);
            if (job == null)
            {
                throw new ArgumentException("No job " + jobId);
            }
            return job;
        }
    }

    /// <summary>The tasks of all jobs; without a job id a task is found by its id alone.</summary>
    public class JobTasks
    {
        private readonly Server _s;

        internal JobTasks(Server s)
        {
            _s = s;
        }

        public TaskClass Get(string jobId, string taskId)
        {
            var job = _s.Jobs.Get(jobId);
            lock (_s.State)
            {
                return job == null ? null : job.Tasks.Find(t => t.Id == taskId);
            }
        }

        /// <summary>The last run's output, cut to 4000 characters unless full; null before a run.</summary>
        public string GetOutputString(OutputInfoClass.OutputT type, string jobId, string taskId, bool full)
        {
            var task = Get(jobId, taskId);
            var output = task == null ? null : task.Stats.Output;
            if (output == null)
            {
                return null;
            }
            var text = type == OutputInfoClass.OutputT.StandardError ? output.StandardError : output.StandardOutput;
            return full || text == null || text.Length <= 4000 ? text : text.Substring(0, 4000);
        }

        public void Run(string jobId, string taskId)
        {
            var task = Find(jobId, taskId);
            _s.State.Run(_s.Jobs.Get(task.JobId), new List<TaskClass> { task }, null);
        }

        public void Stop(string jobId, string taskId)
        {
            _s.State.Stop(Find(jobId, taskId).JobId, taskId);
        }

        public void SetActive(string taskId, bool active)
        {
            var task = Find(null, taskId);
            task.Active = active;
            _s.State.TaskChanged(task);
        }

        public void Remove(string taskId)
        {
            var task = Find(null, taskId);
            var job = _s.Jobs.Get(task.JobId);
            _s.State.Stop(task.JobId, taskId);
            lock (_s.State)
            {
                job.Tasks.Remove(task);
            }
            _s.State.Each(s => Ev.Fire(s, nameof(Server.TaskRemoved), s.UserServerId, job.Id, task, false));
            _s.State.JobChanged(job);
        }

        private TaskClass Find(string jobId, string taskId)
        {
            TaskClass task;
            lock (_s.State)
            {
                task = _s.State.Data.Jobs.SelectMany(j => j.Tasks).FirstOrDefault(t => t.Id == taskId && (jobId == null || t.JobId == jobId));
            }
            if (task == null)
            {
                throw new ArgumentException("No task " + taskId);
            }
            // Checks the write permission.
            _s.Jobs.Find(task.JobId);
            return task;
        }
    }

    /// <summary>The job and task history of this server, kept in memory.</summary>
    public class Log
    {
        private readonly ServerState _st;

        internal Log(Server s)
        {
            _st = s.State;
        }

        public LogJobStatsClass GetJobLogStats(string jobId)
        {
            lock (_st)
            {
                var rows = _st.JobLog.Where(h => h.JobId == jobId).ToList();
                return new LogJobStatsClass { Rows = rows.Count, MaxDate = rows.Count == 0 ? DateTime.MinValue : rows.Max(h => h.Started) };
            }
        }

        /// <summary>The job's runs started between from and to, newest first.</summary>
        public List<LogJobHistoryClass> GetJobHistory(string jobId, DateTime from, DateTime to)
        {
            lock (_st)
            {
                return _st.JobLog.Where(h => h.JobId == jobId && h.Started >= from && h.Started <= to).OrderByDescending(h => h.Started).ToList();
            }
        }

        /// <summary>The task runs of one job execution, in run order, skipping the first skip rows.</summary>
        public List<LogTaskHistoryClass> GetTaskExecutionHistory(Guid executionId, long skip)
        {
            lock (_st)
            {
                return _st.TaskLog.Where(h => h.ExecutionId == executionId).Skip((int)skip).ToList();
            }
        }

        /// <summary>Never null: an unknown or still running task process gives empty output.</summary>
        public LogTaskOutputClass GetTaskOutput(Guid executionId, string taskId, int taskPId)
        {
            lock (_st)
            {
                var row = _st.TaskLog.FirstOrDefault(h => h.ExecutionId == executionId && h.TaskId == taskId && h.TaskPId == taskPId);
                return row == null ? new LogTaskOutputClass() : row.Output;
            }
        }
    }

    public class Processes
    {
        private readonly ServerState _st;

        internal Processes(Server s)
        {
            _st = s.State;
        }

        public event ServerObjectEventHandler<VCJobProcessClass> JobProcessStarted, JobProcessEnded;
        public event ServerObjectEventHandler<VCTaskProcessClass> TaskProcessStarted, TaskProcessEnded;
        public static event ServerObjectEventHandler<VCJobProcessClass> JobProcessStartedStatic, JobProcessEndedStatic, JobProcessUpdatedStatic;
        public static event ServerObjectEventHandler<VCTaskProcessClass> TaskProcessStartedStatic, TaskProcessEndedStatic, TaskProcessUpdatedStatic;

        public List<VCJobProcessClass> GetJobProcesses()
        {
            lock (_st)
            {
                return _st.JobProcesses.ToList();
            }
        }

        public List<VCTaskProcessClass> GetTaskProcesses()
        {
            lock (_st)
            {
                return _st.TaskProcesses.ToList();
            }
        }

        /// <summary>The task processes of the job process with this UniqueId.</summary>
        public List<VCTaskProcessClass> GetTaskProcesses(Guid jobProcessUniqueId)
        {
            return GetTaskProcesses().Where(p => p.UniqueId == jobProcessUniqueId).ToList();
        }
    }

    public class Permissions
    {
        private readonly Server _s;

        internal Permissions(Server s)
        {
            _s = s;
        }

        /// <summary>Whether the connected user may take the action.</summary>
        public bool Allowed(P.PermissionT permission, P.ActionT action)
        {
            List<string> actions;
            return _s.User.Permissions.TryGetValue(permission.ToString(), out actions) && actions.Contains(action.ToString());
        }

        public string GetUserName(ClientConnectionClass c)
        {
            var user = _s.State.FindUser(c.UserId);
            return user == null ? c.UserId : user.Name;
        }

        public string GetFullUserName(string userId)
        {
            var user = _s.State.FindUser(userId);
            return user == null ? userId : user.FullName;
        }
    }

    /// <summary>A read-only list of one kind of server object.</summary>
    public abstract class ServerObjects<T>
    {
        private readonly ServerState _st;
        private readonly Func<ServerState, List<T>> _list;

        internal ServerObjects(Server s, Func<ServerState, List<T>> list)
        {
            _st = s.State;
            _list = list;
        }

        public List<T> GetAll()
        {
            lock (_st)
            {
                return _list(_st).ToList();
            }
        }
    }

    public class Certificates : ServerObjects<CertificateClass>
    {
        internal Certificates(Server s) : base(s, st => st.Data.Certificates) { }

        public static event ServerObjectEventHandler<CertificateClass> CertificateAddedStatic, CertificateRemovedStatic, CertificateUpdatedStatic;

        public List<CertificateClass> GetAll(CertificateClass.CertificateT type)
        {
            return GetAll().Where(c => c.Type == type).ToList();
        }
    }

    public class Conditions : ServerObjects<ConditionSetClass>
    {
        internal Conditions(Server s) : base(s, st => st.Data.Conditions) { }

        public static event ServerObjectEventHandler<ConditionSetClass> ConditionSetAddedStatic, EventConditionSetRemovedStatic, ConditionSetUpdatedStatic;
        public static event ServerObjectEventHandler<ConditionClass> ConditionAddedStatic, ConditionRemovedStatic, ConditionUpdatedStatic;

        public ConditionSetClass Get(string id)
        {
            return GetAll().Find(c => c.Id == id);
        }
    }

    public class Connections : ServerObjects<ConnectionClass>
    {
        internal Connections(Server s) : base(s, st => st.Data.Connections) { }

        public static event ServerObjectEventHandler<ConnectionClass> ConnectionAddedStatic, ConnectionRemovedStatic, ConnectionUpdatedStatic;

        /// <summary>The stand-in has no hidden connections, so the flag changes nothing.</summary>
        public List<ConnectionClass> GetAll(bool includeHidden)
        {
            return GetAll();
        }

        public static string GetProtocolPort(ConnectionClass c)
        {
            return c.Port.ToString();
        }

        public static string GetHostAddress(ConnectionClass c)
        {
            return c.Address;
        }
    }

    public class Credentials : ServerObjects<NetworkCredentialClass>
    {
        internal Credentials(Server s) : base(s, st => st.Data.Credentials) { }

        public static event ServerObjectEventHandler<NetworkCredentialClass> CredentialAddedStatic, CredentialRemovedStatic, CredentialUpdatedStatic;

        /// <summary>DOMAIN\user, or the user alone without a domain.</summary>
        public static string GetUserName(NetworkCredentialClass c)
        {
            return string.IsNullOrEmpty(c.Domain) ? c.UserName : c.Domain + "\\" + c.UserName;
        }

        /// <summary>user@domain, or the user alone without a domain.</summary>
        public static string GetShortDescription(NetworkCredentialClass c)
        {
            return string.IsNullOrEmpty(c.Domain) ? c.UserName : c.UserName + "@" + c.Domain;
        }

        /// <summary>The short description of the credential with this id; "" for none.</summary>
        public string GetDescription(string credentialId)
        {
            var c = GetAll().Find(x => x.Id == credentialId);
            return c == null ? "" : GetShortDescription(c);
        }
    }

    public class NetworkDrives : ServerObjects<NetworkDriveClass>
    {
        internal NetworkDrives(Server s) : base(s, st => st.Data.NetworkDrives) { }

        public static event ServerObjectEventHandler<NetworkDriveClass> NetworkDriveAddedStatic, NetworkDriveRemovedStatic, NetworkDriveUpdatedStatic;
    }

    public class Notifications : ServerObjects<TaskNotificationClass>
    {
        internal Notifications(Server s) : base(s, st => st.Data.Notifications) { }

        public static event ServerObjectEventHandler<TaskNotificationClass> NotificationAddedStatic, NotificationRemovedStatic, NotificationUpdatedStatic;
    }

    public class PGPKeyRings : ServerObjects<PGPKeyRingClass>
    {
        internal PGPKeyRings(Server s) : base(s, st => st.Data.PGPKeyRings) { }

        public static event ServerObjectEventHandler<PGPKeyRingClass> PGPKeyRingAddedStatic, PGPKeyRingRemovedStatic, PGPKeyRingUpdatedStatic;
    }

    public class Variables : ServerObjects<UserVariableClass>
    {
        internal Variables(Server s) : base(s, st => st.Data.Variables) { }

        public event ServerObjectEventHandler<UserVariableClass> VariableAdded, VariableRemoved, VariableUpdated;

        /// <summary>The stand-in has only user variables, so the flag changes nothing.</summary>
        public List<UserVariableClass> GetAll(bool includeSystem)
        {
            return GetAll();
        }

        public static object GetVariableValue(UserVariableClass v)
        {
            return v.Value ?? "";
        }
    }

    /// <summary>Who is connected to this server, one row per connection.</summary>
    public class ClientConnections : ServerObjects<ClientConnectionClass>
    {
        internal ClientConnections(Server s) : base(s, st => st.Clients) { }

        public static event ServerObjectEventHandler<ClientConnectionClass> ClientConnectionAddedStatic, ClientConnectionRemovedStatic, ClientConnectionUpdatedStatic;
    }

    /// <summary>Named by a using alias of the web client; nothing of it is called.</summary>
    public static class Certificate
    {
    }

    public static class TimeAPI
    {
        /// <summary>The stand-in runs in the web client's time zone, so dates stay as they are.</summary>
        public static DateTime GetDateAdjustedToTimeZone(Server server, DateTime date)
        {
            return date;
        }

        /// <summary>
        /// The next run as text, shifted back by offset (server minus browser time zone).
        /// </summary>
        public static string NextExecution(JobClass job, bool serverOn, TimeSpan offset)
        {
            if (!serverOn)
            {
                return LangAPI.GetWord("Server off");
            }
            if (!job.Active)
            {
                return LangAPI.GetWord("Inactive");
            }
            var next = job.Stats.DateNextExecution;
            return next == DateTime.MinValue ? LangAPI.GetWord("Not scheduled") : next.Subtract(offset).ToString();
        }
    }

    /// <summary>The stand-in speaks one language: every word is itself.</summary>
    public static class LangAPI
    {
        public static string GetWord(string word)
        {
            return word;
        }

        public static string GetProtocolTypeString(ConnectionClass.ProtocolT type)
        {
            return type.ToString();
        }
    }
}
