using DaltaDor.Models.Enumerations;

namespace DaltaDor.Bootstrapper.Models
{
    /// <summary>
    /// The product this bootstrapper installs, built at the start from QsConstants or AgConstants.
    /// </summary>
    public class InstallingApp
    {
        public string ProductCode { get; set; }

        public string ProductName { get; set; }

        public string ShortcutFilename { get; set; }

        public string ExeFilename { get; set; }

        public string UserProfileInstallDir { get; set; }

        public PlatformType Platform { get; set; }
    }
}
