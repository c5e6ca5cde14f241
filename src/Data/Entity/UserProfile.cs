using System.Collections.Generic;

namespace VisualCronWebClient.Data.Entity
{
    /// <summary>
    /// A signed-in user. The navigation properties are virtual so that they load lazily: the
    /// callers read them after a plain query, without Include.
    /// </summary>
    public class UserProfile
    {
        public int Id { get; set; }
        public string UserOpenId { get; set; }
        public virtual ClientSettings ClientSettings { get; set; }
        public virtual ICollection<ServerGridSetting> ServerGridSetting { get; set; }
    }
}
