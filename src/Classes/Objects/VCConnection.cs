using System;
using VisualCronWebClient.Classes.Common;

namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>
    /// A connection of a browser session, with the state of its server once connected.
    /// </summary>
    public class VCConnection : ConnectionProfileDTO
    {
        public VCConnection(string host, string userName, string password, int? port, bool isLocalServer,
                            bool useCompression, bool useAD, bool promptPassword)
        {
            Host = host;
            Username = userName;
            Password = password;
            Port = port ?? Constants.VC_CONNECTION_DEFAULT_PORT;
            IsLocalServer = isLocalServer;
            UseCompression = useCompression;
            UseAD = useAD;
            PromptPassword = promptPassword;
        }

        public VCConnection(ConnectionProfileDTO connection)
            : this(connection.Host, connection.Username, connection.Password, connection.Port,
                   connection.IsLocalServer, connection.UseCompression, connection.UseAD, connection.PromptPassword)
        {
            Id = connection.Id;
        }

        /// <summary>
        /// Names the connection to the browser; new for each session object.
        /// </summary>
        public Guid ConnectionId { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PortStr { get; set; }
        public string ComputerName { get; set; }
        public string Version { get; set; }
        public string UserServerId { get; set; }
        public bool Connected { get; set; }
    }
}
