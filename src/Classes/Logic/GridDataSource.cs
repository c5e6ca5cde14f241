/*
 * Builds the rows that the web grids show for a VisualCron session: jobs, tasks, running jobs,
 * server objects, client connections, and job and task history. Most grid readers go through
 * GetData, which checks that the server id is in the session, runs the supplied fetch, and turns
 * an unknown server, a null result or any exception into an empty list. Kendo's ToDataSourceResult
 * then applies the grid request to that list. Job and task DTOs are changed in place so that
 * status fields hold HTML image tags and dates hold display strings. History readers find the
 * server by UserServerId, read its log, and map each entry to a JobHistory or TaskHistory model
 * with a formatted duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.Extensions;
using VisualCron;
using VisualCronAPI;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Helpers;
using VisualCronWebClient.Classes.Objects;
using VisualCronWebClient.Models;
using VisualCronWebClient.Models.ServerObjectModels;
using Certificate = VisualCronAPI.Certificate;
using ConditionsModel = VisualCronWebClient.Models.ServerObjectModels.ConditionsModel;
using DataSourceRequest = Kendo.Mvc.UI.DataSourceRequest;
using DataSourceResult = Kendo.Mvc.UI.DataSourceResult;
using NetworkDrivesModel = VisualCronWebClient.Models.ServerObjectModels.NetworkDrivesModel;
using PGPKeyRingsModel = VisualCronWebClient.Models.ServerObjectModels.PGPKeyRingsModel;

namespace VisualCronWebClient.Classes.Logic
{
    public static class GridDataSource
    {
        /// <summary>
        /// Returns the job's tasks sorted by Order, or null when the server id is not in the
        /// session or any step throws, so callers must handle null.
        /// </summary>
        public static List<TaskDTO> GetTasks(VisualCronSession vcSession, string userServerId, string jobId)
        {
            try
            {
                if (vcSession.Servers.Exists((s) => s.UserServerId == userServerId))
                {
                    var tasks = vcSession.GetTasksDTO(userServerId, jobId);
                    // Sorts in place the list the session returned, so tasks with Order values 3,
                    // 1, 2 come back as 1, 2, 3.
                    tasks.Sort((x, y) => x.Order.CompareTo(y.Order));
                    return tasks;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Client connections for one server, with the grid request's paging, sorting and filtering
        /// applied to the list that GetData returns.
        /// </summary>
        public static DataSourceResult GetClientConnectionsData(DataSourceRequest request, string serverId)
        {
            return GetData(() => PageHelper.VisualCronSession.GetClientConnectionsDTO(serverId), serverId).ToDataSourceResult(request);
        }

        /// <summary>
        /// The view style picks which running list is read. In JobTaskTaskProcess an empty other
        /// gives the job-level list, and a non-empty other is passed to GetRunningTaskDTO. An
        /// unknown style throws InvalidOperationException here, outside GetData's catch, so the
        /// caller sees it.
        /// </summary>
        public static DataSourceResult GetRunningJobsData(DataSourceRequest request, string serverId, RunningJobsViewStyle type, string other)
        {
            switch (type)
            {
                case RunningJobsViewStyle.JobTaskTaskProcess:
                    if (string.IsNullOrEmpty(other))
                    {
                        return GetData(() => PageHelper.VisualCronSession.GetRunningJobsDTO(serverId), serverId).ToDataSourceResult(request);
                    }
                    return GetData(() => PageHelper.VisualCronSession.GetRunningTaskDTO(serverId, other), serverId).ToDataSourceResult(request);
                case RunningJobsViewStyle.JobProcessTaskProcess:
                    return GetData(() => PageHelper.VisualCronSession.GetRunningVCJobsDTO(serverId), serverId).ToDataSourceResult(request);
                case RunningJobsViewStyle.TaskProcess:
                    return GetData(() => PageHelper.VisualCronSession.GetRunningTaskProcessDTO(serverId, other), serverId).ToDataSourceResult(request);
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Handles only the seven object types listed. Any other type, PGPKeyRings and Variables
        /// included, throws InvalidOperationException; those two are read through the overload
        /// below. Only ConditionsDetail uses other.
        /// </summary>
        public static DataSourceResult GetServerObjectsData(DataSourceRequest request, ServerObjectType type, string serverId, string other)
        {
            switch (type)
            {
                case ServerObjectType.Certifiacates:
                    return GetData(() => PageHelper.VisualCronSession.GetCertificatesDTO(serverId), serverId).ToDataSourceResult(request);
                case ServerObjectType.Conditions:
                    return GetData(() => PageHelper.VisualCronSession.GetConditionsDTO(serverId), serverId).ToDataSourceResult(request);
                case ServerObjectType.ConditionsDetail:
                    return GetData(() => PageHelper.VisualCronSession.GetConditionsDetailDTO(serverId, other), serverId).ToDataSourceResult(request);
                case ServerObjectType.Connections:
                    return GetData(() => PageHelper.VisualCronSession.GetConnectionsDTO(serverId), serverId).ToDataSourceResult(request);
                case ServerObjectType.Credentials:
                    return GetData(() => PageHelper.VisualCronSession.GetCredentialsDTO(serverId), serverId).ToDataSourceResult(request);
                case ServerObjectType.NetworkDrives:
                    return GetData(() => PageHelper.VisualCronSession.GetNetworkDrivesDTO(serverId), serverId).ToDataSourceResult(request);
                case ServerObjectType.Notifications:
                    return GetData(() => PageHelper.VisualCronSession.GetNotificationsDTO(serverId), serverId).ToDataSourceResult(request);
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns the raw sequence from GetData without a grid request, so no paging or sorting is
        /// applied. It serves only PGPKeyRings and Variables and throws for any other type.
        /// </summary>
        public static IEnumerable<object> GetServerObjectsData(string serverId, ServerObjectType type)
        {
            switch (type)
            {
                case ServerObjectType.PGPKeyRings:
                    return GetData(() => PageHelper.VisualCronSession.GetPGPKeyRingsDTO(serverId), serverId);
                case ServerObjectType.Variables:
                    return GetData(() => PageHelper.VisualCronSession.GetVariablesDTO(serverId), serverId);
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gives "" when the server id is not found, and "No output" when the text is blank or
        /// GetOutputString throws ArgumentNullException. Any other exception is not caught. The
        /// full flag is passed straight to GetOutputString.
        /// </summary>
        internal static string GetOutput(VisualCronSession vcSession, string serverId, string jobId, string taskId, OutputInfoClass.OutputT type, bool full)
        {
            Server server = vcSession.Servers.FirstOrDefault(s=> s.UserServerId == serverId);
            string str = "";

            if (server != null)
            {
                try
                {
                    str = server.Jobs.Tasks.GetOutputString(type, jobId, taskId, full);
                }
                catch (ArgumentNullException)
                {
                }
                // The placeholder is set only inside the server branch, so an empty result still
                // marks an unknown server.
                if (string.IsNullOrWhiteSpace(str))
                {
                    str = "No output";
                }
            }
            return str;
        }

        /// <summary>
        /// Reads the full output again and returns true when it differs from str. If str is a
        /// shortened text, the full text differs and the result is true. For an unknown server
        /// GetOutput gives "", so the result is true unless str is also empty.
        /// </summary>
        internal static bool GetFullOutputButtonState(VisualCronSession vcSession, string serverId, string jobId, string taskId, OutputInfoClass.OutputT type, string str)
        {
            return GetOutput(vcSession, serverId, jobId, taskId, type, true) != str;
        }

        /// <summary>
        /// Guid.Parse runs before the server lookup, so a malformed guid throws FormatException
        /// even for an unknown server. Only StandardError and StandardOutput are read. Any other
        /// output type leaves str empty, and it becomes "No output" when the server exists.
        /// </summary>
        internal static string GetTaskHistoryOut(VisualCronSession vcSession, string serverId, string taskId, string guid, OutputInfoClass.OutputT type)
        {
            var server = vcSession.Servers.FirstOrDefault(s=> s.UserServerId == serverId);
            var executionGuid = Guid.Parse(guid);
            var str = "";
            if (server != null)
            {
                // The task is matched by comparing its TaskId as a string with taskId, and the
                // first entry of this execution that matches is used.
                var executionTask = server.Log.GetTaskExecutionHistory(executionGuid, 0L).FirstOrDefault(t=> t.TaskId.ToString() == taskId);
                if (executionTask != null)
                {
                    // The output is requested with both the task id and that entry's TaskPId, so
                    // it belongs to this log entry.
                    LogTaskOutputClass output = server.Log.GetTaskOutput(executionGuid, executionTask.TaskId.ToString(), executionTask.TaskPId);
                    switch (type)
                    {
                        case VisualCron.OutputInfoClass.OutputT.StandardError:
                        {
                            str = output.StandardError;
                            break;
                        }
                        case VisualCron.OutputInfoClass.OutputT.StandardOutput:
                        {
                            str = output.StandardOutput;
                            break;
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(str))
                {
                    str = "No output";
                }
            }
            return str;
        }

        /// <summary>
        /// The selector shapes each row sent to the grid, so DTO members not listed, such as
        /// ThisJobClass, are not sent to the client.
        /// </summary>
        internal static DataSourceResult GetJobsData(DataSourceRequest request, string serverId, UrlHelper url)
        {
            IEnumerable<JobDTO> jobs = GetJobsDto(serverId, url);
            return jobs.ToDataSourceResult(request, p => new
            {
                p.Active,
                p.JobName,
                p.Description,
                p.Result,
                p.NextRunStr,
                p.DateCreatedStr,
                p.CreatedByStr,
                p.ModifiedStr,
                p.ModifiedByStr,
                p.ExecutionTime,
                p.LastRunStr,
                p.Status,
                p.Id,
                p.TaskCount,
                p.ServerId,
                p.ConditionsIcon,
                p.TasksTags,
                p.TasksTypeTags,
                p.Group
            });
        }

        /// <summary>
        /// Builds the task rows from GetTasksDto. As with jobs, only the listed members reach the
        /// grid.
        /// </summary>
        internal static DataSourceResult GetTasksData(DataSourceRequest request, string serverId, string jobId, UrlHelper url)
        {
            IEnumerable<TaskDTO> tasks = GetTasksDto(serverId, jobId, url);
            return tasks.ToDataSourceResult(request, p => new
            {
                p.Order,
                p.Active,
                p.TaskType,
                p.TaskName,
                p.Result,
                p.LastRunStr,
                p.TaskId,
                p.JobId,
                p.Loop,
                p.Output,
                p.OutputStdErr,
                p.ExitCode,
                p.ConditionsIcon
            });
        }

        /// <summary>
        /// Runs the action and returns null if it throws. GetData gives an empty list in that case,
        /// so callers of this method must check for null.
        /// </summary>
        internal static DataSourceResult ReadData(Func<DataSourceResult> action)
        {
            try
            {
                return action();
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Generic form of ReadData with the same rule: any exception gives null, not an empty
        /// sequence.
        /// </summary>
        internal static IEnumerable<T> ReadData<T>(Func<IEnumerable<T>> action)
        {
            try
            {
                return action();
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Widens the range to whole days. A start at 14:30 becomes 00:00:00 of that day, and an
        /// end at 09:00 becomes 23:59:59 of its day. An unknown server gives an empty list.
        /// </summary>
        internal static IEnumerable<JobHistory> GetJobsHistoryModelsList(VisualCronSession vcSession, string serverId, string jobId, DateTime dateTimeStart, DateTime dateTimeEnd)
        {
            var list = new List<JobHistory>();
            var server = vcSession.Servers.FirstOrDefault(s => s.UserServerId == serverId);

            if (server != null)
            {
                // Each call removes the session's four process handlers and then adds them again.
                // Under standard event semantics, removing a handler that is not attached does
                // nothing, so repeated calls leave one subscription per handler.
                ResetHistoryEvents(vcSession, server);
                var logs = server.Log.GetJobLogStats(jobId);
                var jobLoggedTimeStart = new DateTime(dateTimeStart.Year, dateTimeStart.Month, dateTimeStart.Day, 00, 00, 00);
                var jobLoggedTimeEnd = new DateTime(dateTimeEnd.Year, dateTimeEnd.Month, dateTimeEnd.Day, 23, 59, 59);

                if (logs != null)
                {
                    // Returns early when the stats show no rows, or when the latest logged date is
                    // before the range start. When the stats are null, the history query still
                    // runs.
                    if (logs.MaxDate < jobLoggedTimeStart || logs.Rows == 0)
                    {
                        return list;
                    }
                }

                var jobHistories = server.Log.GetJobHistory(jobId, jobLoggedTimeStart, jobLoggedTimeEnd);


                // One JobHistory per log entry, in the order the log returns them.
                list.AddRange(jobHistories.Select(jobHistory => GetJobHistoryModel(serverId, jobId, jobHistory)));
            }

            return list;
        }

        /// <summary>
        /// Public entry point for the task history of one execution. The guid must parse as a Guid.
        /// </summary>
        internal static IEnumerable<TaskHistory> GetTaskHistoryList(VisualCronSession vcSession, string serverId, string jobId, string guid)
        {
            return GetTaskHistoryModels(vcSession, serverId, jobId, guid);
        }

        /// <summary>
        /// Sorts with string.CompareOrdinal, so the order is case-sensitive by code point: "Zeta"
        /// comes before "alpha". Gives an empty list when there is no session, the server is
        /// unknown, or the session returns null. Exceptions are not caught here.
        /// </summary>
        private static IEnumerable<JobDTO> GetJobs(string userServerId)
        {
            if (PageHelper.VisualCronSession != null)
            {
                var servers = PageHelper.VisualCronSession.Servers;
                if (servers.Exists((s) => s.UserServerId == userServerId))
                {
                    var jobs = PageHelper.VisualCronSession.GetJobsDTO(userServerId);
                    if (jobs != null)
                    {
                        jobs.Sort((x, y) => string.CompareOrdinal(x.JobName, y.JobName));
                        return jobs;
                    }
                }
            }
            return new List<JobDTO>();
        }

        /// <summary>
        /// Uses the request's session from PageHelper, so it keeps the null result of the public
        /// overload.
        /// </summary>
        private static List<TaskDTO> GetTasks(string userServerId, string jobId)
        {
            return GetTasks(PageHelper.VisualCronSession, userServerId, jobId);
        }

        /// <summary>
        /// ExecutionTime is in seconds. It is added to DateTime's zero value so it can be split
        /// into h:m:s plus tenths. The hours are counted from the ticks, so durations of a day or
        /// more keep their whole days.
        /// </summary>
        private static JobHistory GetJobHistoryModel(string serverId, string jobId, LogJobHistoryClass jobHistory)
        {
            // Example: 3725.96 s gives 01:02:05 with 960 ms.
            DateTime t = new DateTime().AddSeconds(jobHistory.ExecutionTime);
            // Milliseconds become tenths. 960 / 100 = 9.6 rounds to 10, which is the only value
            // too large for one digit.
            var m = Convert.ToInt32(Math.Round((double)t.Millisecond / 100));
            int s = t.Second;

            // Carries the rounded tenth into the seconds. In the example t becomes 01:02:06 and m
            // becomes 0. Minutes and hours are read later from the updated t, so a carry over 59
            // seconds reaches them too.
            if (m > 9)
            {
                t = t.AddSeconds(1);
                m = 0;
                s = t.Second;
            }

            // ExecutionTime uses the hours from t.Ticks. 90000 s gives "25:00:00,0", and the
            // example above gives "01:02:06,0". The ExitCode pattern prints at least one digit
            // without group separators, so 0 gives "0".
            var jhm = new JobHistory()
            {
                Id = jobId,
                ServerId = serverId,
                Started = jobHistory.Started.ToString(PageHelper.CurrentUserDateTimeFormat()),
                ExitCode = jobHistory.ExitCode.ToString("#########0", PageHelper.CurrentUserDateTimeFormat()),
                ExecutionTime = string.Format(PageHelper.CurrentUserDateTimeFormat(), "{0:00}:{1:00}:{2:00},{3:0}", t.Ticks / TimeSpan.TicksPerHour, t.Minute, s, m),
                ExecutionId = jobHistory.ExecutionId.ToString()
            };

            // Result stays unset for any ExitCodeResult other than the three listed.
            switch (jobHistory.ExitCodeResult)
            {
                case ExitCodeClass.ExitCodeResultT.Success:
                    {
                        jhm.Result = "Success";
                        break;
                    }
                case ExitCodeClass.ExitCodeResultT.Failure:
                    {
                        jhm.Result = "Failure";
                        break;
                    }
                case ExitCodeClass.ExitCodeResultT.Running:
                    {
                        jhm.Result = "Running";
                        break;
                    }
            }

            return jhm;
        }

        /// <summary>
        /// Remove must come before add. Adding alone on each history read would attach the same
        /// handlers again every time.
        /// </summary>
        private static void ResetHistoryEvents(VisualCronSession vcSession, Server server)
        {
            RemoveHistoryEvents(vcSession, server);
            AddHistoryEvents(vcSession, server);
        }

        /// <summary>
        /// The session's Job_Started, Job_Ended, Task_Started and Task_Ended handlers are attached
        /// to this server's process events.
        /// </summary>
        private static void AddHistoryEvents(VisualCronSession vcSession, Server server)
        {
            server.Processes.JobProcessStarted += vcSession.Job_Started;
            server.Processes.JobProcessEnded += vcSession.Job_Ended;
            server.Processes.TaskProcessStarted += vcSession.Task_Started;
            server.Processes.TaskProcessEnded += vcSession.Task_Ended;
        }

        /// <summary>
        /// Detaches the same four handlers that AddHistoryEvents attaches, and must stay in step
        /// with it.
        /// </summary>
        private static void RemoveHistoryEvents(VisualCronSession vcSession, Server server)
        {
            server.Processes.JobProcessStarted -= vcSession.Job_Started;
            server.Processes.JobProcessEnded -= vcSession.Job_Ended;
            server.Processes.TaskProcessStarted -= vcSession.Task_Started;
            server.Processes.TaskProcessEnded -= vcSession.Task_Ended;
        }

        /// <summary>
        /// Builds one model per task log entry of the execution. The server is looked up again
        /// inside each model, and an unknown server gives an empty list.
        /// </summary>
        private static IEnumerable<TaskHistory> GetTaskHistoryModels(VisualCronSession vcSession, string serverId, string jobId, string guid)
        {
            List<TaskHistory> list = new List<TaskHistory>();
            var server = vcSession.Servers.FirstOrDefault(s => s.UserServerId == serverId);

            if (server != null)
            {
                var guidExecutionId = Guid.Parse(guid);
                var taskHistories = server.Log.GetTaskExecutionHistory(guidExecutionId, 0L);
                list.AddRange(taskHistories.Select(task => GetTaskHistoryModel(vcSession, serverId, jobId, guidExecutionId, task)));
            }
            return list;
        }

        /// <summary>
        /// Returns an empty TaskHistory when the server is not found. A task no longer in the job
        /// gets only a conditions icon and the name "Unknown (deleted)". The icon URL is built from
        /// HttpContext.Current, so this must run during a web request.
        /// </summary>
        private static TaskHistory GetTaskHistoryModel(VisualCronSession vcSession, string serverId, string jobId, Guid guid, LogTaskHistoryClass task)
        {
            var m = new TaskHistory();
            var server = vcSession.Servers.FirstOrDefault(s => s.UserServerId == serverId);

            if (server != null)
            {
                var taskValue = server.Jobs.Get(jobId).Tasks.FirstOrDefault(t => t.Id == task.TaskId.ToString());
                if (taskValue == null)
                {
                    m.TaskType =
                        "<img alt='icon' class='k-image' src='" +
                        VirtualPathUtility.ToAbsolute("~/Content/images/icons/conditions.gif") + "'>";
                    m.Name = "Unknown (deleted)";
                    return m;
                }

                var url = new UrlHelper(HttpContext.Current.Request.RequestContext);

                m.TaskType = "<img alt='icon' class='k-image' src='" + url.Action("GetTaskIcon", "Home", new { taskType = taskValue.TaskType }) + "'>";
                m.Name = taskValue.Name;
                m.Started = task.Started.ToString(PageHelper.CurrentUserDateTimeFormat());

                // The word chosen here is used at once to build the image file name, so Success
                // gives res_Success.png.
                switch (task.ExitCodeResult)
                {
                    case ExitCodeClass.ExitCodeResultT.Success:
                        {
                            m.Result = "Success";
                            break;
                        }
                    case ExitCodeClass.ExitCodeResultT.Failure:
                        {
                            m.Result = "Failure";
                            break;
                        }
                    case ExitCodeClass.ExitCodeResultT.Running:
                        {
                            m.Result = "Running";
                            break;
                        }
                }

                // Rounded to tenths first, so 12.96 s shows as 00:00:13,0 as in job history.
                var t = new DateTime().AddSeconds(Math.Round(task.ExecutionTime, 1));
                m.Result = "<img alt='icon' class='k-image' src='" +
                           VirtualPathUtility.ToAbsolute("~/Content/images/result/res_" + m.Result + ".png") + "'>";
                m.ExitCode = task.ExitCode.ToString();
                // The time was already rounded to tenths, so the milliseconds are a multiple of
                // 100 and never round to 10. That is why no carry step is needed here, unlike in
                // GetJobHistoryModel.
                m.ExecutionTime = string.Format(PageHelper.CurrentUserDateTimeFormat(), "{0:00}:{1:00}:{2:00},{3:0}", t.Ticks / TimeSpan.TicksPerHour,
                    t.Minute, t.Second, Math.Round((double)t.Millisecond / 100));
                // The output is read only to choose the cell text. The full text can be fetched
                // with GetTaskHistoryOut using the same server, task id and execution guid.
                var output = server.Log.GetTaskOutput(guid, task.TaskId.ToString(), task.TaskPId);
                m.Output = string.IsNullOrEmpty(output.StandardOutput) ? "No output" : "Double click to open";
                m.OutputErr = string.IsNullOrEmpty(output.StandardError) ? "No output" : "Double click to open";
                m.JobId = jobId;
                m.TaskId = task.TaskId.ToString();
                m.ServerId = server.UserServerId;
                m.ExecutionId = guid.ToString();
            }
            return m;
        }

        /// <summary>
        /// Changes the job DTOs in place. Active and Result are turned into image tags whose file
        /// names come from their old values: a Result of X gives res_X.png. Dates are shifted to
        /// the server's time zone before they are formatted below.
        /// </summary>
        private static IEnumerable<JobDTO> GetJobsDto(string serverId, UrlHelper url)
        {
            var jobs =  GetJobs(serverId);
            var server = PageHelper.VisualCronSession.Servers.FirstOrDefault(s => s.UserServerId == serverId);
            foreach (var value in jobs)
            {
                if (server != null)
                {
                    value.Active = "<img alt='icon' class='k-image' src='" + url.Content("~/Content/images/Activity" + value.Active + ".gif") + "'>";
                    value.Result = "<img alt='icon' class='k-image' src='" + url.Content("~/Content/images/result/res_" + value.Result + ".png") + "'>";
                    value.NextRun = TimeAPI.GetDateAdjustedToTimeZone(server, value.ThisJobClass.Stats.DateNextExecution);
                    value.DateCreated = TimeAPI.GetDateAdjustedToTimeZone(server, value.ThisJobClass.Stats.DateCreated);
                    value.Modified = TimeAPI.GetDateAdjustedToTimeZone(server, value.ThisJobClass.Stats.DateModified);
                    // DateTime.MinValue marks a job that has never run, and it is shown as the
                    // localized word "Never".
                    value.LastRunStr = value.LastRun == DateTime.MinValue ? LangAPI.GetWord("Never") : value.LastRun.ToString(PageHelper.CurrentUserDateTimeFormat());
                    value.ModifiedByStr = server.Permissions.GetFullUserName(value.ModifiedBy);
                    value.CreatedByStr = server.Permissions.GetFullUserName(value.CreatedBy);
                    // The next run text is built from the job, whether the server is on, and the
                    // session's time zone offset.
                    value.NextRunStr = TimeAPI.NextExecution(value.ThisJobClass, server.On, PageHelper.VisualCronSession.TimeZoneOffset);
                }

                value.DateCreatedStr = value.DateCreated.ToString(PageHelper.CurrentUserDateTimeFormat());
                value.ModifiedStr = value.Modified.ToString(PageHelper.CurrentUserDateTimeFormat());
                value.ConditionsIcon = value.ThisJobClass.Conditions.Count > 0
                    ? "<img alt='icon' class='k-image' src='" +
                      url.Content("~/Content/images/icons/conditions.gif") + "'>"
                    : "";
                // Adds ", " after every name, so tasks A and B give "A, B, ". A job with no tasks
                // gives "".
                value.TasksTags = value.ThisJobClass.Tasks.Aggregate("", (current, task) => current + (task.Name + ", "));
                value.TasksTypeTags = value.ThisJobClass.Tasks.Aggregate("", (current, task) => current + (task.TaskType + ", "));
            }
            return jobs;
        }

        /// <summary>
        /// Changes the task DTOs in place in the same way as GetJobsDto. The loop icon is set only
        /// when the server is found and the job has a loop connector for the task. Otherwise Loop
        /// keeps the value it came with.
        /// </summary>
        private static IEnumerable<TaskDTO> GetTasksDto(string serverId, string jobId, UrlHelper url)
        {
            // GetTasks gives null for a server not in the session; that is an empty grid.
            var tasks = GetTasks(serverId, jobId) ?? new List<TaskDTO>();
            var server = PageHelper.VisualCronSession.Servers.FirstOrDefault(s => s.UserServerId == serverId);
            foreach (var value in tasks)
            {
                value.Active = "<img alt='icon' class='k-image' src='" + url.Content("~/Content/images/Activity" + value.Active + ".gif") + "'>";
                value.Result = "<img alt='icon' class='k-image' src='" + url.Content("~/Content/images/result/res_" + value.Result + ".png") + "'>";
                value.LastRun = TimeAPI.GetDateAdjustedToTimeZone(server, value.ThisTaskClass.Stats.DateLastExecution);
                // The task type icon is served through the GetTaskIcon action of the Home
                // controller, with the type passed as taskType.
                value.TaskType = "<img alt='icon' class='k-image' src='" + url.Action("GetTaskIcon", "Home", new { taskType = value.TaskType }) + "'>";
                value.LastRunStr = value.LastRun == DateTime.MinValue ? LangAPI.GetWord("Never") : value.LastRun.ToString(PageHelper.CurrentUserDateTimeFormat());

                if (server != null)
                {
                    var job = server.Jobs.Get(jobId);
                    // The connector name is used directly as the image file name under icons/loop.
                    var connectorName = JobLoopSettingsClass.GetLoopConnectorName(value.TaskId, job); 
                    
                    if (!string.IsNullOrEmpty(connectorName))
                    {
                        value.Loop = "<img alt='icon' class='k-image' src='" +
                              url.Content("~/Content/images/icons/loop/" + connectorName) + "'>";
                    }
                }
                // The conditions icon appears only when the task has at least one condition, and
                // the cell is empty otherwise.
                value.ConditionsIcon = value.ThisTaskClass.Conditions.Count > 0
                    ? "<img alt='icon' class='k-image' src='" +
                      url.Content("~/Content/images/icons/conditions.gif") + "'>"
                    : "";
            }
            return tasks;
        }

        /// <summary>
        /// The shared reader for most grids. The fetch runs only when the session exists and holds
        /// the server id. A null result or any exception gives a new empty list, so callers never
        /// receive null.
        /// </summary>
        private static IEnumerable<T> GetData<T>(Func<IEnumerable<T>> action, string serverId)
        {
            try
            {
                if (PageHelper.VisualCronSession != null)
                {
                    var servers = PageHelper.VisualCronSession.Servers;
                    if (servers.Exists((s) => s.UserServerId == serverId))
                    {
                        var values = action();
                        if (values != null)
                        {
                            return values;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return new List<T>();
        }
    }
}
