/*
 * Fixed names for the QuickSupport product, copied into InstallingApp at startup and used to find
 * its files, shortcuts and registry entry.
 */
namespace DaltaDor.Bootstrapper
{
    public static class QsConstants
    {
        public const string ProductCode = "qs";
        /// <summary>
        /// Uninstaller looks up the per-user uninstall command in HKCU under this name.
        /// </summary>
        public const string ProductName = "QuickSupport";
        public const string ShortcutFilename = "DaltaDor QuickSupport.lnk";
        public const string FilenameWithoutExtension = "itrwqs";
        /// <summary>
        /// Both names derive from FilenameWithoutExtension, giving itrwqs.dll and itrwqs.exe.
        /// </summary>
        public const string DllFilename = FilenameWithoutExtension + ".dll";
        public const string ExeFilename = FilenameWithoutExtension + ".exe";
    }
}
