using System;
using VisualCron;

namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>
    /// A task as the browser's tasks grid shows it. Icons, loop and last-run text are filled by
    /// GridDataSource and SignalRLogic.
    /// </summary>
    public class TaskDTO
    {
        public TaskDTO(TaskClass task, bool isRunning)
        {
            ThisTaskClass = task;
            TaskId = task.Id;
            JobId = task.JobId;
            TaskName = task.Name;
            Order = task.Order;
            // "True" or "False": the activity icon is named Activity{Active}.gif.
            Active = task.Active.ToString();
            // The TaskClass.TaskT name, which the task icon action takes.
            TaskType = task.TaskType.ToString();
            // Success, Failure, Running or NotSet: the result icon is named res_{Result}.png.
            Result = (isRunning ? ExitCodeClass.ExitCodeResultT.Running : task.Stats.Result).ToString();
            LastRun = task.Stats.DateLastExecution;
            ExitCode = task.Stats.ExitCode;
            // The grid only tells whether there is output; the text is loaded on double click.
            var output = task.Stats.Output;
            Output = output == null || string.IsNullOrEmpty(output.StandardOutput) ? "No output" : "Double click to open";
            OutputStdErr = output == null || string.IsNullOrEmpty(output.StandardError) ? "No output" : "Double click to open";
        }

        /// <summary>Kept for the server-side formatting; never sent to the browser.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Web.Script.Serialization.ScriptIgnore]
        public TaskClass ThisTaskClass { get; private set; }

        public string TaskId { get; set; }
        public string JobId { get; set; }
        public string TaskName { get; set; }
        public int Order { get; set; }
        public string Active { get; set; }
        public string TaskType { get; set; }
        public string Result { get; set; }
        public DateTime LastRun { get; set; }
        public string LastRunStr { get; set; }
        public int ExitCode { get; set; }
        public string Loop { get; set; }
        public string Output { get; set; }
        public string OutputStdErr { get; set; }
        public string ConditionsIcon { get; set; }
    }
}
