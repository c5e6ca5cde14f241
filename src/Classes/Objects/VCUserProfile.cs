using System.Collections.Generic;

namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>
    /// A signed-in user's profile. Connections stays null until it is loaded from the database
    /// (a new profile starts with an empty list).
    /// </summary>
    public class VCUserProfile
    {
        public int Id { get; set; }
        public string UserOpenId { get; set; }
        public string FriendlyOpenId { get; set; }
        public List<ConnectionProfileDTO> Connections { get; set; }
    }
}
