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
            Host = server.Connection.Address;
        }

        public string UserServerId { get; set; }
        public string ComputerName { get; set; }
        public string Host { get; set; }
    }
}
