namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>One task run of a job run in the history grid; every value is display text.</summary>
    public class TaskHistory
    {
        public string ServerId { get; set; }
        public string JobId { get; set; }
        public string TaskId { get; set; }
        public string TaskPid { get; set; }
        public string ExecutionId { get; set; }
        public string Name { get; set; }
        public string TaskType { get; set; }
        public string Started { get; set; }
        public string ExecutionTime { get; set; }
        public string ExitCode { get; set; }
        public string Result { get; set; }
        public string Output { get; set; }
        public string OutputErr { get; set; }
    }
}
