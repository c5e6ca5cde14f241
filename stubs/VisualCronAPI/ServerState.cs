// Stand-in for the scheduler server and its client API: the state of one server (one host:port),
// read from server.json, and the runner that executes job and task commands through /bin/sh -c.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using VisualCron;
using R = VisualCron.ExitCodeClass.ExitCodeResultT;

namespace VisualCronAPI
{
    /// <summary>The shape of server.json.</summary>
    internal class ServerData
    {
        public string ComputerName, Version;
        public bool On = true;
        /// <summary>Host names that reach this server; any port on them does.</summary>
        public List<string> Hosts = new List<string>();
        public List<UserData> Users = new List<UserData>();
        public List<JobClass> Jobs = new List<JobClass>();
        public List<CertificateClass> Certificates = new List<CertificateClass>();
        public List<ConditionSetClass> Conditions = new List<ConditionSetClass>();
        public List<ConnectionClass> Connections = new List<ConnectionClass>();
        public List<NetworkCredentialClass> Credentials = new List<NetworkCredentialClass>();
        public List<NetworkDriveClass> NetworkDrives = new List<NetworkDriveClass>();
        public List<TaskNotificationClass> Notifications = new List<TaskNotificationClass>();
        public List<PGPKeyRingClass> PGPKeyRings = new List<PGPKeyRingClass>();
        public List<UserVariableClass> Variables = new List<UserVariableClass>();
    }

    internal class UserData
    {
        /// <summary>The name is also the user's id.</summary>
        public string Name, FullName, Password;
        /// <summary>Permission name to the allowed action names, e.g. "JobsTab": ["Read"].</summary>
        public Dictionary<string, List<string>> Permissions = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// Everything is guarded by locking the state itself. Events are raised outside the lock, on
    /// the caller's thread or on the job's runner thread.
    /// </summary>
    internal class ServerState
    {
        private static readonly Dictionary<string, ServerState> States = new Dictionary<string, ServerState>();

        internal readonly ServerData Data;
        internal readonly List<ClientConnectionClass> Clients = new List<ClientConnectionClass>();
        internal readonly List<VCJobProcessClass> JobProcesses = new List<VCJobProcessClass>();
        internal readonly List<VCTaskProcessClass> TaskProcesses = new List<VCTaskProcessClass>();
        internal readonly List<LogJobHistoryClass> JobLog = new List<LogJobHistoryClass>();
        internal readonly List<LogTaskHistoryClass> TaskLog = new List<LogTaskHistoryClass>();
        private readonly List<Server> _servers = new List<Server>();
        private int _lastId;

        private ServerState(ServerData data)
        {
            Data = data;
            foreach (var job in data.Jobs)
            {
                job.Id = job.Id ?? Guid.NewGuid().ToString();
                if (job.Stats.DateCreated == DateTime.MinValue)
                {
                    job.Stats.DateCreated = job.Stats.DateModified = DateTime.Now;
                }
                job.Tasks.Sort((a, b) => a.Order.CompareTo(b.Order));
                foreach (var task in job.Tasks)
                {
                    task.Id = task.Id ?? Guid.NewGuid().ToString();
                    task.JobId = job.Id;
                }
            }
        }

        /// <summary>
        /// The data file is server.json beside this assembly's original location (CodeBase, as
        /// ASP.NET runs a shadow copy), or the file named by VC_SERVER_DATA.
        /// </summary>
        internal static ServerState For(string host, int port)
        {
            var key = (host ?? "").ToLowerInvariant() + ":" + port;
            lock (States)
            {
                ServerState state;
                if (!States.TryGetValue(key, out state))
                {
                    var file = Environment.GetEnvironmentVariable("VC_SERVER_DATA");
                    if (string.IsNullOrEmpty(file))
                    {
                        file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ServerState).Assembly.CodeBase).LocalPath), "server.json");
                    }
                    var data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(file));
                    if (!data.Hosts.Contains(host, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("No server at " + host + ":" + port);
                    }
                    States[key] = state = new ServerState(data);
                }
                return state;
            }
        }

        /// <summary>Calls the action for every connection to this server.</summary>
        internal void Each(Action<Server> action)
        {
            List<Server> servers;
            lock (this)
            {
                servers = _servers.ToList();
            }
            servers.ForEach(action);
        }

        internal UserData FindUser(string name)
        {
            return Data.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Attach(Server server)
        {
            var connection = new ClientConnectionClass
            {
                UserId = server.User.Name, WindowsUserName = Environment.UserName,
                ConnectionDate = DateTime.Now, Address = server.Connection.Address
            };
            lock (this)
            {
                connection.SessionID = Interlocked.Increment(ref _lastId);
                server.ClientConnection = connection;
                _servers.Add(server);
                Clients.Add(connection);
            }
            Each(s => Ev.Fire(typeof(ClientConnections), nameof(ClientConnections.ClientConnectionAddedStatic), s, connection));
        }

        internal void Detach(Server server)
        {
            lock (this)
            {
                _servers.Remove(server);
                Clients.Remove(server.ClientConnection);
            }
            Each(s => Ev.Fire(typeof(ClientConnections), nameof(ClientConnections.ClientConnectionRemovedStatic), s, server.ClientConnection));
        }

        internal void JobChanged(JobClass job)
        {
            Each(s => Ev.Fire(s, nameof(Server.JobUpdated), s, s.UserServerId, job));
        }

        internal void TaskChanged(TaskClass task)
        {
            Each(s => Ev.Fire(s, nameof(Server.TaskUpdated), s.UserServerId, task.JobId, task, task.Stats.Running));
        }

        /// <summary>Raises a process event and its static twin (name + "Static") for every connection.</summary>
        private void RaiseProcess(string name, object process)
        {
            Each(s =>
            {
                Ev.Fire(s.Processes, name, s, process);
                Ev.Fire(typeof(Processes), name + "Static", s, process);
            });
        }

        /// <summary>
        /// Starts a job process that runs the tasks in order on its own thread; returns once the
        /// process is listed and its start is raised.
        /// </summary>
        internal void Run(JobClass job, List<TaskClass> tasks, JobLoopSettingsClass loop)
        {
            var jp = new VCJobProcessClass { Id = Interlocked.Increment(ref _lastId), UniqueId = Guid.NewGuid(), JobId = job.Id, Started = DateTime.Now, ExitCodeResult = R.Running };
            lock (this)
            {
                JobProcesses.Add(jp);
                job.Stats.Running = true;
            }
            RaiseProcess(nameof(Processes.JobProcessStarted), jp);
            Each(s => Ev.Fire(s, nameof(Server.JobNotification), job.Name, jp.Started.ToString(), true));
            JobChanged(job);
            new Thread(() => RunTasks(job, jp, tasks, loop)) { IsBackground = true }.Start();
        }

        private void RunTasks(JobClass job, VCJobProcessClass jp, List<TaskClass> tasks, JobLoopSettingsClass loop)
        {
            var round = 1;
            for (var i = 0; i < tasks.Count && !jp.Stopping; i++)
            {
                var tp = RunTask(jp, tasks[i]);
                if (tp.ExitCode != 0)
                {
                    jp.ExitCode = tp.ExitCode;
                }
                if (loop != null && tasks[i].Order == loop.EndOrder && round++ < loop.Iterations)
                {
                    i = tasks.FindIndex(t => t.Order >= loop.StartOrder) - 1;
                }
            }
            EndRun(jp, JobProcesses, nameof(Processes.JobProcessEnded), () =>
            {
                JobLog.Add(new LogJobHistoryClass
                {
                    JobId = job.Id, ExecutionId = jp.UniqueId, Started = jp.Started, ExecutionTime = jp.ExecutionTime,
                    ExitCode = jp.ExitCode, ExitCodeResult = jp.ExitCodeResult
                });
                var stats = job.Stats;
                stats.DateLastExecution = jp.Started;
                stats.Result = jp.ExitCodeResult;
                stats.ExecutionTime = jp.ExecutionTime;
                stats.Running = JobProcesses.Any(p => p.JobId == job.Id);
            });
            Each(s => Ev.Fire(s, nameof(Server.JobNotification), job.Name, DateTime.Now.ToString(), false));
            JobChanged(job);
        }

        private VCTaskProcessClass RunTask(VCJobProcessClass jp, TaskClass task)
        {
            var tp = new VCTaskProcessClass
            {
                UniqueId = jp.UniqueId, JobId = jp.JobId, TaskId = task.Id, TaskPId = Interlocked.Increment(ref _lastId),
                JobPId = jp.Id, Name = task.Name, Started = DateTime.Now, ExitCodeResult = R.Running
            };
            lock (this)
            {
                TaskProcesses.Add(tp);
                task.Stats.Running = true;
            }
            RaiseProcess(nameof(Processes.TaskProcessStarted), tp);
            TaskChanged(task);
            var output = new LogTaskOutputClass();
            try
            {
                tp.ExitCode = task.TaskType == TaskClass.TaskT.Popup ? Popup(task, tp, output) : Shell(task, tp, output);
            }
            catch (Exception e)
            {
                output.StandardError = e.Message;
                tp.ExitCode = -1;
            }
            EndRun(tp, TaskProcesses, nameof(Processes.TaskProcessEnded), () =>
            {
                TaskLog.Add(new LogTaskHistoryClass
                {
                    ExecutionId = tp.UniqueId, TaskId = task.Id, TaskPId = tp.TaskPId, Started = tp.Started,
                    ExecutionTime = tp.ExecutionTime, ExitCode = tp.ExitCode, ExitCodeResult = tp.ExitCodeResult, Output = output
                });
                var stats = task.Stats;
                stats.DateLastExecution = tp.Started;
                stats.ExitCode = tp.ExitCode;
                stats.Result = tp.ExitCodeResult;
                stats.Output = output;
                stats.Running = TaskProcesses.Any(p => p.TaskId == task.Id);
            });
            TaskChanged(task);
            return tp;
        }

        /// <summary>
        /// Ends a job's or a task's run: sets its time and result, then, under the lock, takes it
        /// off the process list and has log write its history row and stats, then raises its end.
        /// </summary>
        private void EndRun<T>(T run, List<T> processes, string endEvent, Action log) where T : IRun
        {
            run.ExecutionTime = (DateTime.Now - run.Started).TotalSeconds;
            run.ExitCodeResult = run.ExitCode == 0 ? R.Success : R.Failure;
            lock (this)
            {
                processes.Remove(run);
                log();
            }
            RaiseProcess(endEvent, run);
        }

        /// <summary>Returns the command's exit code, or -1 when it was stopped before it started.</summary>
        private int Shell(TaskClass task, VCTaskProcessClass tp, LogTaskOutputClass output)
        {
            // The command travels in the environment, so no argument quoting can change it. setsid
            // gives the shell its own process group, which Stop kills as a whole.
            var info = new ProcessStartInfo("/usr/bin/setsid", "/bin/sh -c \"eval \\\"$SCHEDULER_COMMAND\\\"\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["SCHEDULER_COMMAND"] = task.Command ?? "";
            using (var p = new Process { StartInfo = info })
            {
                lock (this)
                {
                    if (tp.Wake.WaitOne(0))
                    {
                        output.StandardError = "Stopped";
                        return -1;
                    }
                    p.Start();
                    tp.Command = p;
                }
                p.StandardInput.Close();
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                p.WaitForExit();
                output.StandardOutput = stdout.Result;
                output.StandardError = stderr.Result;
                lock (this)
                {
                    tp.Command = null;
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Sends the popup to every connected client and waits for the first answer, a stop or
        /// the popup's timeout. The answer's button and input values become the task's output.
        /// </summary>
        private int Popup(TaskClass task, VCTaskProcessClass tp, LogTaskOutputClass output)
        {
            var popup = task.Popup ?? new MessageClass();
            var m = new MessageClass
            {
                MessageType = MessageClass.MType.TaskPopupRequest, Id = Guid.NewGuid().ToString(), Caption = popup.Caption ?? task.Name,
                Text = popup.Text, InputValues = popup.InputValues, Timeout = popup.Timeout
            };
            tp.PopupId = m.Id;
            Each(s => Ev.Fire(s, nameof(Server.PopupRequest), s.UserServerId, m));
            var answered = tp.Wake.WaitOne(TimeSpan.FromSeconds(m.Timeout));
            var response = tp.PopupAnswer == null ? null : tp.PopupAnswer.PopupResponse;
            if (response == null)
            {
                output.StandardError = answered ? "Stopped" : "No answer within " + m.Timeout + " s";
                return 1;
            }
            output.StandardOutput = response.DialogResult + string.Concat((response.InputValues ?? new List<TaskPopupInputValueClass>())
                .Select(v => "\n" + (v.Caption ?? v.Id) + ": " + v.Value));
            return 0;
        }

        internal void Answer(MessageClass m)
        {
            lock (this)
            {
                var tp = TaskProcesses.FirstOrDefault(p => p.PopupId != null && p.PopupId == m.Id);
                if (tp != null)
                {
                    tp.PopupAnswer = m;
                    tp.Wake.Set();
                }
            }
        }

        /// <summary>Stops a job's processes (taskId null) or one task's process of the job.</summary>
        internal void Stop(string jobId, string taskId)
        {
            lock (this)
            {
                foreach (var jp in JobProcesses.Where(p => p.JobId == jobId && taskId == null))
                {
                    jp.Stopping = true;
                }
                foreach (var tp in TaskProcesses.Where(p => p.JobId == jobId && (taskId == null || p.TaskId == taskId)))
                {
                    tp.Wake.Set();
                    if (tp.Command != null)
                    {
                        KillGroup(tp.Command.Id);
                    }
                }
            }
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// Kills the command's process group (setsid made the shell its leader), so the shell and
        /// everything it started end at once.
        /// </summary>
        private static void KillGroup(int pid)
        {
            kill(-pid, 9);
            kill(pid, 9);
        }
    }
}
