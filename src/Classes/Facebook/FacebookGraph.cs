using System.IO;
using Newtonsoft.Json;

namespace VisualCronWebClient.Classes.Facebook
{
    /// <summary>
    /// The fields of Facebook's /me answer that sign-in uses.
    /// </summary>
    public class FacebookGraph
    {
        /// <summary>
        /// Facebook sends the user id as a JSON string, and ids outgrow int, so it is kept as text.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        public static FacebookGraph Deserialize(Stream jsonStream)
        {
            using (var reader = new StreamReader(jsonStream))
            {
                return JsonConvert.DeserializeObject<FacebookGraph>(reader.ReadToEnd());
            }
        }
    }
}
