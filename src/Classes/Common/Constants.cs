/*
 * Holds shared numeric settings and the enums used across the client; RunningJobsDataType is the
 * GridType tag that each RunningJobsModel constructor sets to mark which kind of row it built.
 */
namespace VisualCronWebClient.Classes.Common
{
    public static class Constants
    {
        public const int SERVER_SYNC_WAIT_TIMEOUT_MS = 120000; // 2 min
        public const int VC_CONNECTION_DEFAULT_PORT = 16444;
    }

    /// <summary>
    /// Members carry explicit values, so reordering them keeps each stored or compared number.
    /// </summary>
    public enum RunningJobsDataType
    {
        Job = 0,
        Task = 1,
        JobProcess = 2,
        TaskProcess = 3       
    }

    public enum RunningJobsViewStyle
    {
        JobTaskTaskProcess = 0,
        JobProcessTaskProcess = 1,
        TaskProcess = 2
    }

    public enum ServerObjectType
    {
        Certifiacates = 0,
        Conditions = 1,
        ConditionsDetail = 2,
        Connections = 3,
        Credentials = 4,
        NetworkDrives = 5,
        Notifications = 6,
        PGPKeyRings = 7,
        Variables = 8
    }
}
