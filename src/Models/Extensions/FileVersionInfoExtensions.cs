using System.Diagnostics;

namespace DaltaDor.Models.Extensions
{
    public static class FileVersionInfoExtensions
    {
        /// <summary>
        /// "major.minor.build.private" from the file version parts, or null when the file carries
        /// no version (all parts 0).
        /// </summary>
        public static string ToVersionString(this FileVersionInfo info)
        {
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0)
            {
                return null;
            }
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
        }
    }
}
