/*
 * A settable pair of an Id string and an Exist flag.
 */
namespace VisualCronWebClient.Models
{
    public class CheckModel
    {
        public string Id { get; set; }
        public bool Exist { get; set; }
    }
}
