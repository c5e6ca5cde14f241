namespace VisualCronWebClient.Data.Entity
{
    /// <summary>
    /// A saved server connection of a profile. Host and Password hold the encrypted text.
    /// </summary>
    public class ConnectionProfile
    {
        public int Id { get; set; }
        public int UserProfileId { get; set; }
        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool IsLocalConnection { get; set; }
        public bool UseCompression { get; set; }
        public bool UseAD { get; set; }
        public bool PromptPassword { get; set; }
    }
}
