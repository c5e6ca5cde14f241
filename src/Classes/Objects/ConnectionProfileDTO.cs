namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>
    /// A server connection as a profile keeps it.
    /// </summary>
    public class ConnectionProfileDTO
    {
        /// <summary>
        /// The database row id; null while the connection is not saved.
        /// </summary>
        public int? Id { get; set; }
        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool IsLocalServer { get; set; }
        public bool UseCompression { get; set; }
        public bool UseAD { get; set; }
        public bool PromptPassword { get; set; }

        public ConnectionProfileDTO GetCopy()
        {
            return (ConnectionProfileDTO)MemberwiseClone();
        }

        /// <summary>
        /// Two connections are equal when they connect the same way; the Id and the runtime type
        /// do not count, so a session's connection matches the profile row it came from. A null
        /// text equals an empty one, since the database gives an empty password back for none.
        /// The host and password are compared as they are, so a connection whose fields were
        /// encrypted in place no longer matches its decrypted copy.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ConnectionProfileDTO;
            return other != null && Same(Host, other.Host) && Same(Username, other.Username) &&
                   Same(Password, other.Password) && Port == other.Port && IsLocalServer == other.IsLocalServer &&
                   UseCompression == other.UseCompression && UseAD == other.UseAD &&
                   PromptPassword == other.PromptPassword;
        }

        public override int GetHashCode()
        {
            return (Host ?? "").GetHashCode() ^ Port;
        }

        static bool Same(string a, string b)
        {
            return (a ?? "") == (b ?? "");
        }
    }
}
