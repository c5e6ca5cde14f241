using System;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VisualCronWebClient.Classes.Helpers
{
    public static class GeneralHelper
    {
        /// <summary>
        /// The web client's own version, from its assembly.
        /// </summary>
        public static Version VisualCronVersion
        {
            get { return typeof(GeneralHelper).Assembly.GetName().Version; }
        }

        /// <summary>
        /// The assembly's informational version when it has one, else its version.
        /// </summary>
        public static string VisualCronVersionInfo
        {
            get
            {
                var info = typeof(GeneralHelper).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return info != null ? info.InformationalVersion : VisualCronVersion.ToString();
            }
        }

        /// <summary>
        /// Posts a form-encoded body and gives the JSON answer as a dynamic object.
        /// </summary>
        public static dynamic PostRequest(Uri url, string form)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return JObject.Parse(client.UploadString(url, form));
            }
        }

        public static dynamic GetRequest(Uri url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return JObject.Parse(client.DownloadString(url));
            }
        }
    }
}
