namespace VisualCronWebClient.Data.Entity
{
    /// <summary>
    /// Which job notifications a user wants shown.
    /// </summary>
    public class ClientSettings
    {
        public int Id { get; set; }
        public bool ShowJobStart { get; set; }
        public bool ShowJobEnd { get; set; }
    }
}
