using System;
using VisualCron;

namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>
    /// A job as the browser's jobs grid shows it. The constructor fills the plain values; the
    /// display strings (the *Str fields, icons, tags) are filled by GridDataSource and SignalRLogic.
    /// </summary>
    public class JobDTO
    {
        public JobDTO(string serverId, JobClass job)
        {
            ThisJobClass = job;
            ServerId = serverId;
            Id = job.Id;
            JobName = job.Name;
            Description = job.Description;
            Group = job.Group;
            // "True" or "False": the activity icon is named Activity{Active}.gif.
            Active = job.Active.ToString();
            Status = job.Stats.Running ? "Running" : "Waiting";
            // Success, Failure, Running or NotSet: the result icon is named res_{Result}.png.
            Result = (job.Stats.Running ? ExitCodeClass.ExitCodeResultT.Running : job.Stats.Result).ToString();
            TaskCount = job.Tasks.Count;
            ExecutionTime = TimeSpan.FromSeconds(job.Stats.ExecutionTime).ToString(@"hh\:mm\:ss\,f");
            LastRun = job.Stats.DateLastExecution;
            NextRun = job.Stats.DateNextExecution;
            DateCreated = job.Stats.DateCreated;
            Modified = job.Stats.DateModified;
            CreatedBy = job.Stats.CreatedBy;
            ModifiedBy = job.Stats.ModifiedBy;
        }

        /// <summary>Kept for the server-side formatting; never sent to the browser.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Web.Script.Serialization.ScriptIgnore]
        public JobClass ThisJobClass { get; private set; }

        public string ServerId { get; set; }
        public string Id { get; set; }
        public string JobName { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string Active { get; set; }
        public string Status { get; set; }
        public string Result { get; set; }
        public int TaskCount { get; set; }
        public string ExecutionTime { get; set; }
        public DateTime LastRun { get; set; }
        public string LastRunStr { get; set; }
        public DateTime NextRun { get; set; }
        public string NextRunStr { get; set; }
        public DateTime DateCreated { get; set; }
        public string DateCreatedStr { get; set; }
        public DateTime Modified { get; set; }
        public string ModifiedStr { get; set; }
        /// <summary>User ids; the *Str fields hold the full names.</summary>
        public string CreatedBy { get; set; }
        public string CreatedByStr { get; set; }
        public string ModifiedBy { get; set; }
        public string ModifiedByStr { get; set; }
        public string ConditionsIcon { get; set; }
        public string TasksTags { get; set; }
        public string TasksTypeTags { get; set; }
    }
}
