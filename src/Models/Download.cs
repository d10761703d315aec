using System;
using DaltaDor.Models.Enumerations;

namespace DaltaDor.Models
{
    /// <summary>
    /// A package asked of the software API. The server fills Uri and Format (the file extension
    /// without dot: msi, exe, zip or ps1) when it locates the package.
    /// </summary>
    public class Download
    {
        public string ProductCode { get; set; }

        public string Version { get; set; }

        public Architecture Architecture { get; set; }

        public PlatformType Platform { get; set; }

        public string Language { get; set; }

        public Os Os { get; set; }

        public bool AvoidInstaller { get; set; }

        public Uri Uri { get; set; }

        public string Format { get; set; }

        public override string ToString()
        {
            var located = Uri == null ? string.Empty : $" located at {Uri} ({Format})";
            return $"{ProductCode} >= {Version} for {Platform} {Architecture} {Language}, avoid installer: {AvoidInstaller}{located}";
        }
    }
}
