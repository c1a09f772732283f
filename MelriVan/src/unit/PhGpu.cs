/*
 * Plain data holder for a name and two integer temperatures, initialized to an empty string and
 * zeros.
 */
namespace MelriVan.unit
{
    public class PhGpu
    {
        public string Name { get; set; }
        public int Temperature { get; set; }
        public int HotTemperature { get; set; }
        
        public PhGpu() {
            Name = string.Empty;
            Temperature = 0;
            HotTemperature = 0;
        }
    }
}
