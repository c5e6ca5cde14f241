using VisualCronAPI;

namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>A connected server as the browser's server tree shows it.</summary>
    public class ServerDTO
    {
        public ServerDTO(Server server)
        {
            UserServerId = server.UserServerId;
            ComputerName = server.ComputerName;
            Version = server.Version;
            On = server.On;
            Host = server.Connection.Address;
            Port = server.Connection.Port;
            UserName = server.Connection.UserName;
        }

        public string UserServerId { get; set; }
        public string ComputerName { get; set; }
        public string Version { get; set; }
        public bool On { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
    }
}
