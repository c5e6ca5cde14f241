/*
 * Copies only the key ring's Name for display.
 */
using VisualCron;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class PGPKeyRingsModel
    {
        public PGPKeyRingsModel(PGPKeyRingClass c)
        {            
            Name = c.Name;
        }

        public string Name { get; private set; }
    }
}
