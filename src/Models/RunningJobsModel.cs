/*
 * Builds one row of the running-jobs grid from one of four sources: a job process, a task process,
 * a job or a task. Each constructor sets GridType to the matching RunningJobsDataType and fills
 * only the fields that source has, leaving the rest null, so consumers must branch on GridType.
 * Process rows format their start time with the current user's culture and turn the caller's
 * elapsed ticks into an hours:minutes:seconds string.
 */
using System;
using System.Globalization;
using VisualCron;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Helpers;

namespace VisualCronWebClient.Models
{
    public class RunningJobsModel
    {
        /// <summary>
        /// ticks is the elapsed run time passed in by the caller; it is not read from jobProcess.
        /// </summary>
        public RunningJobsModel(VCJobProcessClass jobProcess, string jobName, long ticks)
        {
            if (jobProcess == null)
            {
                throw new ArgumentNullException("jobProcess");
            }

            GridType = RunningJobsDataType.JobProcess;
            Id = jobProcess.Id.ToString();
            Name = jobName;
            CultureInfo culture = PageHelper.CurrentUserDateTimeFormat();
            Started = jobProcess.Started.ToString(culture);
            RunTime = CalcRowRunTime(ticks);
            UniqueId = jobProcess.UniqueId.ToString();
            JobId = jobProcess.JobId;
        }

        public RunningJobsModel(VCTaskProcessClass taskProcess, long ticks)
        {
            if (taskProcess == null)
            {
                throw new ArgumentNullException("taskProcess");
            }

            GridType = RunningJobsDataType.TaskProcess;
            Id = taskProcess.TaskPId.ToString();
            WindowPId = taskProcess.WId.ToString();
            Name = taskProcess.Name;
            CultureInfo culture = PageHelper.CurrentUserDateTimeFormat();
            Started = taskProcess.Started.ToString(culture);
            RunTime = CalcRowRunTime(ticks);
            UniqueId = taskProcess.UniqueId.ToString();
            JobPId = taskProcess.JobPId.ToString();
        }

        /// <summary>
        /// Job and task rows get UniqueId from the caller rather than from the object; a job row
        /// leaves Id null.
        /// </summary>
        public RunningJobsModel(JobClass._JobClass job, string uniqueId)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            GridType = RunningJobsDataType.Job;
            Name = job.Name;
            Description = job.Description;
            UniqueId = uniqueId;
        }

        public RunningJobsModel(TaskClass task, string uniqueId)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            GridType = RunningJobsDataType.Task;

            Id = task.Id;
            Name = task.Name;
            TaskIcon = task.TaskType.ToString();
            UniqueId = uniqueId;
        }

        /// <summary>
        /// Ticks of 5,000,000 (half a second) pass the check below but still print "00:00:00",
        /// because each field is truncated.
        /// </summary>
        private static string CalcRowRunTime(long ticks)
        {
            TimeSpan runTime = new TimeSpan(ticks);
            // Zero or negative spans return early, so negative ticks never print negative fields.
            if (runTime.TotalSeconds <= 0)
            {
                return "00:00:00";
            }
            // Floor of TotalHours keeps whole days in the hour count: 90061 seconds (1 day, 1 h, 1
            // min, 1 s) gives "25:01:01".
            double hours = Math.Floor(runTime.TotalHours);
            // The "00" format pads to two digits but never truncates, so 123 hours print as "123".
            return string.Format("{0}:{1}:{2}", hours.ToString("00"), runTime.Minutes.ToString("00"), runTime.Seconds.ToString("00"));
        }

        public string Id { get; private set; }

        /// <summary>
        /// JobPId and WindowPId are set only by the task-process constructor.
        /// </summary>
        public string JobPId { get; private set; }

        public string WindowPId { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }
      
        public string Started { get; private set; }

        public string RunTime { get; private set; }

        public string TaskIcon { get; private set; }

        public string UniqueId { get; private set; }

        /// <summary>
        /// JobId is set only by the job-process constructor.
        /// </summary>
        public string JobId { get; private set; }

        public RunningJobsDataType GridType { get; private set; }
    }
}
