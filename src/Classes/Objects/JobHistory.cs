namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>One run of a job in the history grid; every value is display text.</summary>
    public class JobHistory
    {
        public string Id { get; set; }
        public string ServerId { get; set; }
        public string ExecutionId { get; set; }
        public string Started { get; set; }
        public string ExecutionTime { get; set; }
        public string ExitCode { get; set; }
        public string Result { get; set; }
    }
}
