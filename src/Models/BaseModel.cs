/*
 * Carries the view data that the client's pages and partials share: title, session id, the
 * selected server's details, the connection list and sign-in state. Version information and the
 * default port are exposed as static pass-throughs to GeneralHelper and Constants.
 */
using System.Collections.Generic;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Helpers;
using VisualCronWebClient.Classes.Objects;
using System.ComponentModel.DataAnnotations;

namespace VisualCronWebClient.Models
{
    public class BaseModel
    {

        public string Title { get; set; }

        public string Session { get; set; }

        public string ServerName { get; set; }

        public string ServerUserName { get; set; }

        /// <summary>
        /// Text rather than a number, because it holds "IPC" for a local server and the port
        /// otherwise.
        /// </summary>
        public string ServerPort { get; set; }

        public string ComputerName { get; set; }

        public string ServerVersion { get; set; }


        public static string VisualCronVersionInfo
        {
            get { return GeneralHelper.VisualCronVersionInfo; }
        }

        public static string VisualCronVersion
        {
            get { return GeneralHelper.VisualCronVersion.ToString(); }
        }

        public IEnumerable<VCConnection> ConnectionsList { get; set; }

        /// <summary>
        /// Set by UpdateLoginInfo from the session profile; the Login views pass false.
        /// </summary>
        public bool IsAuthorization { get; set; }

        public string UserName { get; set; }

        public static int VC_CONNECTION_DEFAULT_PORT
        {
            get { return Constants.VC_CONNECTION_DEFAULT_PORT; }
        }

        public string ServerId { get; set; }
    }

    public class ClientSettingsModel
    {
        public bool ShowJobStart { get; set; }
        public bool ShowJobEnd { get; set; }
    }
}
