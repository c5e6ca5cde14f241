/*
 * Builds a network-drive row; the credential's description is looked up through the Credentials of
 * the Server that is passed in.
 */
using VisualCron;
using VisualCronAPI;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class NetworkDrivesModel
    {
        public NetworkDrivesModel(NetworkDriveClass c, Server server)
        {
            // A status of zero selects the connected icon file name; any other value selects the
            // disconnected one.
            Status = c.Status == 0 ? "connected.ico" : "disconnected.ico";
            Drive = c.Drive;
            Path = c.Path;
            Credential = server.Credentials.GetDescription(c.Credential);
            Controlled = c.Controlled.ToString();
        }

        public string Status { get; private set; }

        public string Drive { get; private set; }

        public string Path { get; private set; }

        public string Credential { get; private set; }

        public string Controlled { get; private set; }
    }
}
