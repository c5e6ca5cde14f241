namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>
    /// A grid row the browser asks about. The lower-case names are those of the browser's JSON;
    /// they are properties so that the MVC model binder fills them too.
    /// </summary>
    public class JobsData
    {
        public string serverId { get; set; }
        public string jobId { get; set; }
        /// <summary>The execution id of a history row.</summary>
        public string guid { get; set; }
        /// <summary>The row's position, echoed back so answers can be matched to rows.</summary>
        public int position { get; set; }
    }
}
