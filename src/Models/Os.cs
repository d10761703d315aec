/*
 * Operating-system description carried by a Download, each detail kept as a string.
 */
namespace DaltaDor.Models
{
    public class Os
    {
        public string Name { get; set; }

        public string Edition { get; set; }

        public string Version { get; set; }

        public string Build { get; set; }
    }
}
