/*
 * A settable holder of output text and an enabled flag.
 */
namespace VisualCronWebClient.Models
{
    public class OutputModel
    {
        public string Output { get; set; }

        public bool IsEnabled { get; set; }
    }
}
