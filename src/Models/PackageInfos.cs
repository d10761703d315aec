using System.Collections.Generic;

namespace DaltaDor.Models
{
    /// <summary>
    /// The main package of a product and the version of each dependency it needs, by product code.
    /// </summary>
    public class PackageInfos
    {
        public string Name { get; set; }

        public SamVer Version { get; set; }

        public Dictionary<string, SamVer> Deps { get; set; } = [];
    }
}
